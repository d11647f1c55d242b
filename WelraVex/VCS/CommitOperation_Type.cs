namespace WelraVex.VCS
{
    /// <summary>
    /// What a commit does to one file.
    /// </summary>
    public enum CommitOperation_Type
    {
        Add,
        Modify,
        Delete
    }
}
