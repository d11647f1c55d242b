using System;

namespace WelraVex.Troubleshooting
{
    record AdditionalInformation
    {
        public record VcsInfo(
            VCS.VersionControlSystem.VCS_Type Type,
            string Path)
        {
            public VcsInfo(VCS.ConnectionInfo conn) : this(conn.Type, conn.VersionControlUrl) { }
            /// <summary>
            /// Null when Path cannot be parsed as a relative or absolute URI; callers must handle
            /// that instead of expecting an exception.
            /// </summary>
            public Uri Uri
            {
                get
                {
                    if (!Uri.TryCreate(Path, UriKind.RelativeOrAbsolute, out Uri result)) return null;
                    return result;
                }
            }
        }

        /// <summary>
        /// All members are optional and default to null, so each troubleshooter must check the
        /// piece it needs.
        /// </summary>
        public VCS.GitAuth GitAuth { get; init; } = null;
        public Database.DatabaseContext Database { get; init; } = null;
        public VcsInfo VCS { get; init; } = null;
    }
}
