// Stand-in for Ookii.Dialogs.WinForms' TaskDialog (not served on NuGet here; the real one wraps the Windows-only
// comctl32 TaskDialogIndirect). A small WinForms dialog with the same members the add-in uses: main instruction,
// content, hyperlinks, common/custom buttons or command links, expandable information, footer, timer events.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    /// <summary>
    /// This stub has only four button types, while Ookii's ButtonType also has Ok, Yes and No.
    /// </summary>
    public enum ButtonType { Custom, Cancel, Retry, Close }
    public enum TaskDialogButtonStyle { Standard, CommandLinks, CommandLinksNoIcon }
    /// <summary>
    /// This stub has only two icons, while Ookii's TaskDialogIcon also has Custom, Warning, Error
    /// and Shield.
    /// </summary>
    public enum TaskDialogIcon { None, Information }

    public class TaskDialogItem
    {
        public string Text { get; set; }
        internal TaskDialog Owner { get; set; }
        /// <summary>Clicks the item as the user would, while its dialog is shown.</summary>
        public void Click() => Owner?.ClickItem(this);
    }

    public class TaskDialogButton : TaskDialogItem
    {
        public TaskDialogButton() { }
        public TaskDialogButton(ButtonType type) { ButtonType = type; }
        public ButtonType ButtonType { get; set; }
        public bool Default { get; set; }
        public string CommandLinkNote { get; set; }
    }

    /// <summary>Item list of a dialog; an item added while the dialog is shown redraws its buttons.</summary>
    public class TaskDialogItemCollection<T> : Collection<T> where T : TaskDialogItem
    {
        private readonly TaskDialog _owner;
        private readonly Action _changed;
        internal TaskDialogItemCollection(TaskDialog owner, Action changed) { _owner = owner; _changed = changed; }
        protected override void InsertItem(int index, T item) { item.Owner = _owner; base.InsertItem(index, item); _changed(); }
    }

    public class TaskDialogItemClickedEventArgs : CancelEventArgs
    {
        public TaskDialogItemClickedEventArgs(TaskDialogItem item) { Item = item; }
        public TaskDialogItem Item { get; }
    }
    public class HyperlinkClickedEventArgs : EventArgs
    {
        public HyperlinkClickedEventArgs(string href) { Href = href; }
        public string Href { get; }
    }
    public class ExpandButtonClickedEventArgs : EventArgs
    {
        public ExpandButtonClickedEventArgs(bool expanded) { Expanded = expanded; }
        public bool Expanded { get; }
    }
    /// <summary>
    /// These arguments carry nothing in this stub, unlike Ookii's TimerEventArgs, which reports a
    /// tick count and lets a handler reset it.
    /// </summary>
    public class TimerEventArgs : EventArgs { }

    /// <summary>
    /// This stub is a WinForms form and has only the members shown, unlike Ookii's TaskDialog,
    /// which also offers radio buttons, a verification check box, a progress bar and a main icon.
    /// </summary>
    public class TaskDialog : Component
    {
        private Form _form;
        private LinkLabel _content;
        private Panel _all;
        private string _contentText;
        private TaskDialogButtonStyle _buttonStyle;
        private TaskDialogButton _result;
        private bool _expanded;

        public TaskDialog() { Buttons = new TaskDialogItemCollection<TaskDialogButton>(this, () => OnUi(Build)); }

        /// <summary>The WinForms dialog works wherever WinForms does.</summary>
        public static bool OSSupportsTaskDialogs => true;

        public TaskDialogItemCollection<TaskDialogButton> Buttons { get; }
        public string WindowTitle { get; set; }
        public string MainInstruction { get; set; }
        public string Content
        {
            get => _contentText;
            set { _contentText = value; OnUi(() => { SetLinkText(_content, value); Fit(); }); }
        }
        public TaskDialogButtonStyle ButtonStyle
        {
            get => _buttonStyle;
            set { _buttonStyle = value; OnUi(Build); }
        }
        public bool EnableHyperlinks { get; set; }
        public string ExpandedInformation { get; set; }
        public string ExpandedControlText { get; set; }
        public string CollapsedControlText { get; set; }
        public bool ExpandedByDefault { get; set; }
        /// <summary>Shows the expanded information under the footer instead of under the content.</summary>
        public bool ExpandFooterArea { get; set; }
        public string Footer { get; set; }
        public TaskDialogIcon FooterIcon { get; set; }
        public bool RaiseTimerEvent { get; set; }
        public object Tag { get; set; }

        public event EventHandler<TaskDialogItemClickedEventArgs> ButtonClicked;
        public event EventHandler<HyperlinkClickedEventArgs> HyperlinkClicked;
        public event EventHandler<ExpandButtonClickedEventArgs> ExpandButtonClicked;
        public event EventHandler<TimerEventArgs> Timer;
        public event EventHandler HelpRequested;

        /// <summary>Shows the dialog modally; returns the button that closed it (closing the window counts as the
        /// Cancel button, and is only offered when there is one).</summary>
        public TaskDialogButton ShowDialog(IWin32Window owner = null)
        {
            _result = null;
            _expanded = ExpandedByDefault;
            using (_form = new Form
            {
                Text = WindowTitle ?? "", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = owner == null, StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                KeyPreview = true, BackColor = SystemColors.Window,
            })
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) => { if (RaiseTimerEvent) Timer?.Invoke(this, new TimerEventArgs()); };
                _form.KeyDown += (s, e) => { if (e.KeyCode == Keys.F1) HelpRequested?.Invoke(this, EventArgs.Empty); };
                _form.FormClosing += (s, e) =>
                {
                    var cancel = Buttons.FirstOrDefault(b => b.ButtonType == ButtonType.Cancel);
                    if (_result == null && e.CloseReason == CloseReason.UserClosing && (cancel == null || !Click(cancel))) e.Cancel = true;
                };
                Build();
                timer.Start();
                _form.ShowDialog(owner);
                timer.Stop();
            }
            _form = null;
            _all = null;
            return _result;
        }

        /// <summary>Raises ButtonClicked; unless a handler cancels, the button becomes the result. True when it closes.</summary>
        private bool Click(TaskDialogButton button)
        {
            var e = new TaskDialogItemClickedEventArgs(button);
            ButtonClicked?.Invoke(this, e);
            if (e.Cancel) return false;
            _result = button;
            return true;
        }

        internal void ClickItem(TaskDialogItem item) => OnUi(() => { if (item is TaskDialogButton b && Click(b)) _form.Close(); });

        private void OnUi(Action action)
        {
            var f = _form;
            if (f == null || !f.IsHandleCreated) return;
            if (f.InvokeRequired) f.BeginInvoke((Action)(() => { if (_form == f) action(); })); else action();
        }

        /// <summary>Lays the dialog out from the current properties.</summary>
        private void Build()
        {
            const int width = 460;
            var f = _form;
            f.SuspendLayout();
            f.Controls.Clear();
            var full = new Size(width + 24, 0);
            var main = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12), MinimumSize = full, Margin = Padding.Empty };
            Label Text(string text, Font font = null, Color? color = null)
            {
                var l = new LinkLabel { AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(0, 0, 0, 10), LinkBehavior = LinkBehavior.HoverUnderline };
                if (font != null) l.Font = font;
                if (color != null) l.ForeColor = color.Value;
                SetLinkText(l, text);
                l.LinkClicked += (s, e) => HyperlinkClicked?.Invoke(this, new HyperlinkClickedEventArgs((string)e.Link.LinkData));
                return l;
            }
            if (!string.IsNullOrEmpty(MainInstruction)) main.Controls.Add(Text(MainInstruction, new Font(f.Font.FontFamily, 12f), Color.FromArgb(0, 51, 153)));
            main.Controls.Add(_content = (LinkLabel)Text(Content ?? ""));
            var expanded = string.IsNullOrEmpty(ExpandedInformation) ? null : Text(ExpandedInformation);
            if (expanded != null) expanded.Visible = _expanded;
            if (expanded != null && !ExpandFooterArea) main.Controls.Add(expanded);

            bool links = ButtonStyle != TaskDialogButtonStyle.Standard;
            Button Make(TaskDialogButton b)
            {
                bool link = links && b.ButtonType == ButtonType.Custom;
                // A common button gets its enum name as an English caption here, such as "Cancel"
                // or "Retry", unlike the real task dialog, whose common buttons carry the system's
                // own localized labels.
                var text = b.ButtonType == ButtonType.Custom ? b.Text : b.ButtonType.ToString();
                var btn = new Button { Text = text, AutoSize = true, MinimumSize = new Size(75, 25), UseVisualStyleBackColor = true };
                if (link)
                {
                    // A command link is a flat, left-aligned button here, with a text arrow
                    // standing in for the arrow icon that the real command links draw; the note
                    // goes on a second line.
                    btn.Text = (ButtonStyle == TaskDialogButtonStyle.CommandLinks ? "➜  " : "") + text + (string.IsNullOrEmpty(b.CommandLinkNote) ? "" : "\n" + b.CommandLinkNote);
                    btn.TextAlign = ContentAlignment.MiddleLeft;
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.FlatAppearance.BorderSize = 0;
                    btn.ForeColor = Color.FromArgb(0, 51, 153);
                    btn.MaximumSize = new Size(width, 0);
                    btn.MinimumSize = new Size(width, 40);
                    btn.Padding = new Padding(4);
                }
                btn.Click += (s, e) => ClickItem(b);
                if (b.Default) f.Load += (s, e) => btn.Select();
                if (b.Default) f.AcceptButton = btn;
                if (b.ButtonType == ButtonType.Cancel) f.CancelButton = btn;
                return btn;
            }
            foreach (var b in Buttons.Where(b => links && b.ButtonType == ButtonType.Custom)) main.Controls.Add(Make(b));

            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false, MinimumSize = full, Padding = new Padding(12, 6, 12, 6), BackColor = SystemColors.Control, Margin = Padding.Empty };
            foreach (var b in Buttons.Where(b => !(links && b.ButtonType == ButtonType.Custom)).Reverse()) row.Controls.Add(Make(b));
            if (expanded != null)
            {
                var toggle = new CheckBox { Appearance = Appearance.Button, AutoSize = true, Checked = _expanded, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 3, 40, 3) };
                void Caption() => toggle.Text = (_expanded ? "▲ " : "▼ ") + ((_expanded ? ExpandedControlText : CollapsedControlText) ?? ExpandedControlText ?? "Details");
                Caption();
                toggle.FlatAppearance.BorderSize = 0;
                toggle.CheckedChanged += (s, e) =>
                {
                    _expanded = toggle.Checked;
                    expanded.Visible = _expanded;
                    Caption();
                    Fit();
                    ExpandButtonClicked?.Invoke(this, new ExpandButtonClickedEventArgs(_expanded));
                };
                row.Controls.Add(toggle);
            }
            // In this stub, the close box appears only when a Cancel button exists, and there is
            // no AllowDialogCancellation setting as Ookii has.
            f.ControlBox = Buttons.Any(b => b.ButtonType == ButtonType.Cancel);

            var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, MinimumSize = full, Padding = new Padding(12, 6, 12, 6), BackColor = SystemColors.Control, Margin = Padding.Empty };
            if (!string.IsNullOrEmpty(Footer))
            {
                var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                if (FooterIcon == TaskDialogIcon.Information) line.Controls.Add(new PictureBox { Image = new Bitmap(SystemIcons.Information.ToBitmap(), 16, 16), Size = new Size(16, 16), Margin = new Padding(0, 0, 4, 0) });
                line.Controls.Add(Text(Footer));
                footer.Controls.Add(line);
            }
            if (expanded != null && ExpandFooterArea) footer.Controls.Add(expanded);

            var all = _all = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            all.Controls.AddRange(new Control[] { main, row });
            if (footer.Controls.Count > 0) all.Controls.Add(footer);
            f.Controls.Add(all);
            f.ResumeLayout(true);
            Fit();
        }

        /// <summary>Sizes the dialog to its content (done here: Mono does not autosize a rebuilt dialog).</summary>
        private void Fit()
        {
            if (_all == null) return;
            _all.Size = _all.GetPreferredSize(Size.Empty);
            _all.PerformLayout();
            _form.ClientSize = _all.Size;
        }

        /// <summary>Shows text with its &lt;a href="..."&gt; hyperlinks (when enabled) as links that carry the href.</summary>
        private void SetLinkText(LinkLabel label, string text)
        {
            if (label == null) return;
            label.Text = text ?? "";
            label.Links.Clear();
            if (!EnableHyperlinks) return;
            var sb = new System.Text.StringBuilder();
            var links = new System.Collections.Generic.List<LinkLabel.Link>();
            int last = 0;
            foreach (Match m in Regex.Matches(text ?? "", "<a\\s+href=\"([^\"]*)\"\\s*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                sb.Append(text, last, m.Index - last);
                links.Add(new LinkLabel.Link(sb.Length, m.Groups[2].Length, m.Groups[1].Value));
                sb.Append(m.Groups[2].Value);
                last = m.Index + m.Length;
            }
            label.Text = sb.Append((text ?? "").Substring(last)).ToString();
            label.Links.Clear();
            foreach (var l in links) label.Links.Add(l);
        }
    }
}
