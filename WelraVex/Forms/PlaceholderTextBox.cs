using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /// <summary>
    /// A text box that shows a grey hint (e.g. "e.g. main") while it is empty.
    /// </summary>
    public class PlaceholderTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string _placeholder = "";
        private Color _placeholderColor = SystemColors.GrayText;
        private bool _showPlaceholderWhileFocused;

        [DefaultValue("")]
        public string Placeholder
        {
            get => _placeholder;
            set { _placeholder = value ?? ""; Invalidate(); }
        }

        public Color PlaceholderColor
        {
            get => _placeholderColor;
            set { _placeholderColor = value; Invalidate(); }
        }

        /// <summary>
        /// False hides the hint while the caret is in the box.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowPlaceholderWhileFocused
        {
            get => _showPlaceholderWhileFocused;
            set { _showPlaceholderWhileFocused = value; Invalidate(); }
        }

        /// <summary>
        /// The box paints itself first; the hint is drawn over the empty box afterwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && _placeholder.Length > 0 && (_showPlaceholderWhileFocused || !Focused))
            {
                using (var g = CreateGraphics())
                    TextRenderer.DrawText(g, _placeholder, Font, ClientRectangle, _placeholderColor, BackColor, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
