using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelraVex.Forms
{
    /// <summary>
    /// A combo box that shows a grey hint while it is empty and not being typed in. The hint is a
    /// label laid over the edit area, because the edit area paints over anything the combo box draws.
    /// </summary>
    public class PlaceholderComboBox : ComboBox
    {
        private readonly Label _hint = new Label { AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft, Visible = false };
        private bool _isEntered;

        public PlaceholderComboBox()
        {
            Controls.Add(_hint);
            _hint.Click += (s, e) => Focus();
        }

        /// <summary>
        /// Bound to the connection type's example in the settings dialog, so it changes while shown.
        /// </summary>
        [DefaultValue("")]
        public string Placeholder
        {
            get => _hint.Text;
            set { _hint.Text = value ?? ""; UpdateHint(); }
        }

        public Color PlaceholderColor
        {
            get => _hint.ForeColor;
            set => _hint.ForeColor = value;
        }

        private void UpdateHint()
        {
            _hint.BackColor = BackColor;
            _hint.Font = Font;
            // Covers the edit area, leaving the border and the drop-down button uncovered.
            _hint.SetBounds(3, 3, Math.Max(ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6, 0), Math.Max(ClientSize.Height - 6, 0));
            _hint.Visible = Text.Length == 0 && _hint.Text.Length > 0 && !_isEntered;
            if (_hint.Visible)
                _hint.BringToFront();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            UpdateHint();
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            _isEntered = true;
            UpdateHint();
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            _isEntered = false;
            UpdateHint();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateHint();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            UpdateHint();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateHint();
        }
    }
}
