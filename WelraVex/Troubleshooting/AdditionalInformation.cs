/*
 * Carries optional context for troubleshooting: git auth, database context, version-control
 * location, and the content, buttons and labels of a troubleshooting window. The lists are created
 * per instance and filled through AddButton and Add, which return the same instance so calls can
 * be chained.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelraVex.Troubleshooting
{
    record AdditionalInformation
    {
        public record VcsInfo(
            VCS.VersionControlSystem.VCS_Type Type,
            string Path)
        {
            public VcsInfo(VCS.ConnectionInfo conn) : this(conn.Type, conn.VersionControlUrl) { }
            public Uri Uri
            {
                get
                {
                    // A null or unparseable Path makes TryCreate fail, so Uri returns null instead
                    // of throwing.
                    if (!Uri.TryCreate(Path, UriKind.RelativeOrAbsolute, out Uri result)) return null;
                    return result;
                }
            }
        }

        public VCS.GitAuth GitAuth { get; init; } = null;
        public Database.DatabaseContext Database { get; init; } = null;
        public VcsInfo VCS { get; init; } = null;

        public AdditionalInformation() { }
        /// <summary>
        /// Content for a troubleshooting window; buttons and labels are added to it fluently.
        /// </summary>
        public AdditionalInformation(string windowContent) { WindowContent = windowContent; }

        public string WindowContent { get; init; }
        /// <summary>
        /// A with-expression copies these references shallowly, so a copy and its source share the
        /// same lists.
        /// </summary>
        public List<TroubleshootingResolution.Option> Buttons { get; } = new();
        public List<Label> Labels { get; } = new();

        public AdditionalInformation AddButton(TroubleshootingResolution.Option button) { Buttons.Add(button); return this; }
        public AdditionalInformation Add(Label label) { Labels.Add(label); return this; }

        /// <summary>
        /// A clickable image with text, placed at a position in the troubleshooting window.
        /// </summary>
        public record Label(string Image, int X, int Y, int Width, int Height, string Text, ContentAlignment Alignment, Action OnClick, string Id);
    }
}
