using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /// <summary>
    /// A panel laid over other controls (e.g. a "loading" cover) whose BackColor may be
    /// semi-transparent: the controls beneath stay faintly visible through it.
    /// </summary>
    public class TransparentPanel : Panel
    {
        private const int WS_EX_TRANSPARENT = 0x20;

        public TransparentPanel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        /// <summary>
        /// Lets the windows beneath paint first, so this panel's colour is laid on top of them.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TRANSPARENT;
                return cp;
            }
        }

        /// <summary>
        /// Only Windows paints the controls beneath first; elsewhere the colour is laid over the
        /// parent's background, as a plain panel does.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                base.OnPaintBackground(e);
                return;
            }
            using (var brush = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
