namespace WelraVex.VCS
{
    /// <summary>
    /// Git commit author kept with a connection, and where it came from.
    /// </summary>
    public class Author
    {
        public enum AuthorSource_Type
        {
            /// <summary>Taken from the OAuth sign-in.</summary>
            Auto_OAuth,
            /// <summary>Entered in the connection settings.</summary>
            Manual,
        }

        public string Name { get; set; }
        public string Email { get; set; }
        public AuthorSource_Type Source { get; set; }

        /// <summary>
        /// Both a name and an e-mail address are needed to sign a commit.
        /// </summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Email) && Email.Contains("@");
    }
}
