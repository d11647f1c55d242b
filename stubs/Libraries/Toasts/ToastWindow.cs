// Part of the toast stand-in (see Toolkit.cs): the WinForms window that shows a toast in the bottom-right corner of
// the screen, top-most and without taking the focus, with its texts, images, inputs and buttons. Windows are made on
// a WinForms UI thread whatever thread Show() is called from.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    /// <summary>
    /// Shows each toast as a borderless, top-most WinForms window stacked in the bottom-right
    /// corner of the primary screen, where the real toolkit hands the toast to Windows to show in
    /// its own notification UI. Show and Close keep History.Shown in step with the windows on
    /// screen, and all window work is done on a WinForms UI thread.
    /// </summary>
    internal sealed class ToastWindow : Form
    {
        private const int ContentWidth = 340;
        private static readonly Color Back = Color.FromArgb(43, 43, 43), Subtle = Color.FromArgb(170, 170, 170);
        private static SynchronizationContext _ui;
        private readonly ToastNotification _toast;
        private readonly ValueSet _input = new ValueSet();
        private readonly System.Collections.Generic.List<Action> _readInputs = new System.Collections.Generic.List<Action>();

        private static ToastNotificationHistoryCompat History => ToastNotificationManagerCompat.History;

        /// <summary>Runs the action on a WinForms UI thread: this one if it is one (remembered for later calls), else
        /// the one remembered, else the thread of an open form, else a new background UI thread for toasts.</summary>
        private static void OnUi(Action action)
        {
            if (SynchronizationContext.Current is WindowsFormsSynchronizationContext current) { _ui = current; action(); }
            else if (_ui != null) _ui.Post(_ => action(), null);
            else if (Application.OpenForms.Count > 0) Application.OpenForms[0].BeginInvoke(action);
            else
            {
                var thread = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(_ui = new WindowsFormsSynchronizationContext());
                    action();
                    Application.Run();
                }) { IsBackground = true, Name = "Toasts" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        internal static void Show(ToastNotification toast)
        {
            lock (History.Shown) History.Shown.Add(toast);
            OnUi(() =>
            {
                try
                {
                    if (!History.GetHistory().Contains(toast)) return;   // taken away before it got on screen
                    toast.Window = new ToastWindow(toast);
                    toast.Window.Show();
                    Restack();
                }
                catch (Exception ex)
                {
                    lock (History.Shown) History.Shown.Remove(toast);
                    toast.RaiseFailed(ex);
                }
            });
        }

        /// <summary>Takes the toast off the screen; with a reason, raises its Dismissed event.</summary>
        internal static void Close(ToastNotification toast, ToastDismissalReason? reason)
        {
            bool wasShown;
            lock (History.Shown) wasShown = History.Shown.Remove(toast);
            if (!wasShown) return;
            OnUi(() =>
            {
                toast.Window?.Close();
                toast.Window = null;
                Restack();
            });
            if (reason != null) toast.RaiseDismissed(reason.Value);
        }

        /// <summary>Stacks the toasts up from the bottom-right corner, newest at the bottom.</summary>
        private static void Restack()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            int bottom = area.Bottom - 12;
            foreach (var w in History.GetHistory().Reverse<ToastNotification>().Select(t => t.Window).Where(w => w != null))
            {
                w.Location = new Point(area.Right - w.Width - 12, bottom - w.Height);
                bottom -= w.Height + 8;
            }
        }

        private ToastWindow(ToastNotification toast)
        {
            _toast = toast;
            var content = toast.Content;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Back;
            ForeColor = Color.White;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(1);
            Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f);

            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12, 8, 12, 12) };
            Label Text(string text, Color color, FontStyle style = FontStyle.Regular, int? maxLines = null, string activation = null)
            {
                var l = new Label { Text = text ?? "", ForeColor = color, AutoSize = true, Margin = new Padding(0, 2, 0, 2), Font = new Font(Font, style) };
                l.MaximumSize = new Size(ContentWidth, maxLines == null ? 0 : l.Font.Height * maxLines.Value + 2);
                l.AutoEllipsis = maxLines != null;
                l.Click += (s, e) => Activate(activation ?? content.Arguments.ToString(), true);
                return l;
            }

            // Top line: header title (or the program's name) and a close button.
            var top = new Panel { Size = new Size(ContentWidth, 24), Margin = new Padding(0, 0, 0, 6) };
            var close = new Label { Text = "×", Font = new Font(Font.FontFamily, 12f), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(ContentWidth - 24, 0, 24, 22), ForeColor = Subtle, Cursor = Cursors.Hand };
            close.Click += (s, e) => Close(_toast, ToastDismissalReason.UserCanceled);
            top.Controls.Add(close);
            // A click on the header brings the header's arguments.
            top.Controls.Add(Text(content.Header?.Title ?? Application.ProductName, Subtle, activation: content.Header?.Arguments?.ToString()));
            panel.Controls.Add(top);

            bool first = true;
            foreach (var visual in content.Visuals)
            {
                switch (visual)
                {
                    case ValueTuple<string, int?> text:
                        panel.Controls.Add(Text(text.Item1, first ? Color.White : Color.FromArgb(225, 225, 225), first ? FontStyle.Bold : FontStyle.Regular, text.Item2));
                        first = false;
                        break;
                    case Uri image when image.IsFile && File.Exists(image.LocalPath):
                        var bitmap = new Bitmap(new MemoryStream(File.ReadAllBytes(image.LocalPath)));
                        var picture = new PictureBox { Image = bitmap, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 4, 0, 4),
                            Size = new Size(ContentWidth, Math.Min(ContentWidth * bitmap.Height / Math.Max(1, bitmap.Width), 240)) };
                        picture.Click += (s, e) => Activate(content.Arguments.ToString(), true);
                        panel.Controls.Add(picture);
                        break;
                    case AdaptiveGroup group:
                        foreach (var t in group.Children.SelectMany(g => g.Children).OfType<AdaptiveText>())
                            panel.Controls.Add(Text(t.Text?.ToString(), Subtle, t.HintStyle == AdaptiveTextStyle.BaseSubtle ? FontStyle.Bold : FontStyle.Regular, t.HintWrap == true ? (int?)null : 1));
                        break;
                }
            }

            Button MakeButton(IToastButton b, int width)
            {
                var text = b is ToastButton t ? t.Content : b is ToastButtonDismiss d ? d.Content : "Snooze";
                var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(70, 70, 70), ForeColor = Color.White, Size = new Size(width, 30), Margin = new Padding(0, 0, 4, 0) };
                button.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
                button.Click += (s, e) => Press(b);
                return button;
            }

            foreach (var sb in content.Inputs.OfType<ToastSelectionBox>())
            {
                if (sb.Title != null) panel.Controls.Add(Text(sb.Title, Subtle));
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = ContentWidth, Margin = new Padding(0, 2, 0, 4), BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.White };
                combo.Items.AddRange(sb.Items.ToArray<object>());
                combo.SelectedItem = sb.Items.FirstOrDefault(i => i.Id == sb.DefaultSelectionBoxItemId);
                panel.Controls.Add(combo);
                _readInputs.Add(() => _input[sb.Id] = (combo.SelectedItem as ToastSelectionBoxItem)?.Id);
            }

            var buttons = content.Buttons;
            if (buttons.Count > 0)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
                foreach (var b in buttons) row.Controls.Add(MakeButton(b, (ContentWidth + 4) / buttons.Count - 4));
                panel.Controls.Add(row);
            }
            if (content.Attribution != null) panel.Controls.Add(Text(content.Attribution, Subtle, FontStyle.Italic));
            panel.Click += (s, e) => Activate(content.Arguments.ToString(), true);
            Controls.Add(panel);

            // Without the Reminder or Alarm scenario a toast goes away by itself after a while.
            if (content.Scenario == ToastScenario.Default)
            {
                var timer = new System.Windows.Forms.Timer { Interval = 7000 };
                // A timed-out toast here leaves both the screen and History, unlike Windows, which
                // keeps it in the notification center and in its history.
                timer.Tick += (s, e) => { timer.Dispose(); Close(_toast, ToastDismissalReason.TimedOut); };
                timer.Start();
            }
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawRectangle(Pens.DimGray, 0, 0, Width - 1, Height - 1);
        }

        private ValueSet ReadInputs()
        {
            foreach (var read in _readInputs) read();
            var copy = new ValueSet();
            foreach (var kv in _input) copy[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>A click that activates the program: both the toast's Activated and OnActivated get the arguments.</summary>
        private void Activate(string arguments, bool toProgram)
        {
            var input = ReadInputs();
            _toast.RaiseActivated(arguments, input);
            if (toProgram) ToastNotificationManagerCompat.RaiseActivated(arguments, input);
            Close(_toast, null);
        }

        private void Press(IToastButton button)
        {
            switch (button)
            {
                case ToastButtonDismiss _:
                    Activate("dismiss", false);
                    break;
                case ToastButtonSnooze snooze:
                    var minutes = snooze.SelectionBoxId != null && ReadInputs().TryGetValue(snooze.SelectionBoxId, out var value) && int.TryParse(value as string, out var m) ? m : 5;
                    Activate("snooze", false);
                    // The snooze is a delay inside this process, so the toast comes back only
                    // while the process is still running; Windows keeps a snoozed toast itself and
                    // shows it again even after the program has exited.
                    Task.Delay(TimeSpan.FromMinutes(minutes)).ContinueWith(_ => Show(_toast));
                    break;
                case ToastButton link when link.ProtocolUri != null:
                    try
                    {
                        // Mono's Process.Start(uri) finds xdg-open but fails to start it: on Unix it is started directly.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            Process.Start(new ProcessStartInfo("xdg-open", "\"" + link.ProtocolUri.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
                        else
                            Process.Start(link.ProtocolUri.ToString());
                    }
                    catch (Exception ex) { _toast.RaiseFailed(ex); }
                    Activate(link.ProtocolUri.ToString(), false);
                    break;
                case ToastButton b:
                    // The toast's own arguments go along unless the button sets the same key.
                    var args = new ToastArguments();
                    foreach (var kv in _toast.Content.Arguments.Where(kv => !b.Arguments.Contains(kv.Key))) args.Add(kv.Key, kv.Value);
                    foreach (var kv in b.Arguments) args.Add(kv.Key, kv.Value);
                    Activate(args.ToString(), true);
                    break;
            }
        }
    }
}
