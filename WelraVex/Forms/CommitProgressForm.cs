using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;

namespace WelraVex.Forms
{
    /// <summary>
    /// Modeless window that every long operation reports to. It owns the operation's cancellation
    /// token (Cancel, or closing the window, cancels it), shows the reported lines and, on Done, the
    /// final state. Reports may come from any thread; they are moved onto the window's thread.
    /// </summary>
    public partial class CommitProgressForm : Form
    {
        /// <summary>
        /// How long the final state stays readable before the window closes by itself.
        /// </summary>
        private const int AUTO_CLOSE_DELAY_MS = 1500;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Lines reported with an id, so a later report with the same id updates the line in place.
        /// </summary>
        private readonly Dictionary<string, ListViewItem> _linesById = new Dictionary<string, ListViewItem>();
        private bool _isDone;

        /// <summary>
        /// Keeps the window open after Done even when the settings ask for it to close on that result.
        /// </summary>
        public bool PreventAutoClose { get; set; }

        public CommitProgressForm(string title, out CancellationToken cancellationToken)
        {
            InitializeComponent();
            Text = title;
            this.ApplyTheme();
            cancellationToken = _cancellationTokenSource.Token;
        }

        public enum MessageType
        {
            Connecting,
            Preparing,
            Reading,
            Writing,
            Sending,
            Progress,
            Info,
            Warning,
            Error,
            Cancel,
            Complete,
        }

        /// <summary>
        /// One line of the log.
        /// </summary>
        public class ProgressLog
        {
            public ProgressLog(MessageType messageType, string message, string id = null)
            {
                MessageType = messageType;
                Message = message;
                Id = id;
            }

            public MessageType MessageType { get; }
            public string Message { get; }
            /// <summary>
            /// Lines sharing an id replace each other (counters, transfer progress); null always adds a line.
            /// </summary>
            public string Id { get; }

            public static ProgressLog Complete(string message) => new ProgressLog(MessageType.Complete, message);
            public static ProgressLog Cancel(string message) => new ProgressLog(MessageType.Cancel, message);
            public static ProgressLog Error(string message) => new ProgressLog(MessageType.Error, message);
            public static ProgressLog Warn(string message) => new ProgressLog(MessageType.Warning, message);
            public static ProgressLog Info(string message) => new ProgressLog(MessageType.Info, message);

            public override string ToString() => $"[{MessageType}] {Message}";
        }

        public void LogMessage(ProgressLog log)
        {
            if (log != null)
                OnUiThread(() => AddLine(log), false);
        }

        public Task Done(ProgressLog finalMessage) => Finish(finalMessage.MessageType, finalMessage);

        /// <summary>
        /// Shows the final state and turns Cancel into Close. The window then closes by itself after a
        /// short delay if Settings.AutoCloseOnResult holds this result, unless PreventAutoClose is set.
        /// </summary>
        public Task Done(MessageType finalType) => Finish(finalType, null);

        private async Task Finish(MessageType finalType, ProgressLog finalMessage)
        {
            var close = new TaskCompletionSource<bool>();
            // A window closed before or while this runs never runs the action below.
            Disposed += (s, e) => close.TrySetResult(false);
            if (IsDisposed)
                close.TrySetResult(false);
            // Queued behind the reports already on their way, so the final line comes last.
            OnUiThread(() =>
            {
                if (finalMessage != null)
                    AddLine(finalMessage);
                close.TrySetResult(SetFinalState(finalType));
            }, true);
            if (!await close.Task)
                return;
            await Task.Delay(AUTO_CLOSE_DELAY_MS);
            OnUiThread(Close, true);
        }

        private void AddLine(ProgressLog log)
        {
            var isNew = log.Id == null || !_linesById.ContainsKey(log.Id);
            var item = isNew ? lstLog.Items.Add("") : _linesById[log.Id];
            if (isNew && log.Id != null)
                _linesById[log.Id] = item;
            item.Text = log.Message ?? "";
            item.ForeColor = GetColor(log.MessageType).ApplyTheme();
            FitColumn();
            if (isNew)
                item.EnsureVisible();
        }

        private bool SetFinalState(MessageType finalType)
        {
            _isDone = true;
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = progressBar.Maximum;
            btnCancel.Text = "&Close";
            btnCancel.Enabled = true;

            var result = finalType switch
            {
                MessageType.Complete => Settings.OperationResult_Type.Success,
                MessageType.Warning => Settings.OperationResult_Type.Warning,
                MessageType.Error => Settings.OperationResult_Type.Error,
                MessageType.Cancel => Settings.OperationResult_Type.Cancel,
                _ => Settings.OperationResult_Type.Info,
            };
            SetWatermark(result switch
            {
                Settings.OperationResult_Type.Success => ListViewExtensions.BackgroundImageType.Success,
                Settings.OperationResult_Type.Warning => ListViewExtensions.BackgroundImageType.Warning,
                Settings.OperationResult_Type.Error => ListViewExtensions.BackgroundImageType.Error,
                Settings.OperationResult_Type.Info => ListViewExtensions.BackgroundImageType.Info,
                _ => ListViewExtensions.BackgroundImageType.None,
            });
            return !PreventAutoClose && (Settings.CurrentSettings?.AutoCloseOnResult?.Contains(result) ?? false);
        }

        /// <summary>
        /// Runs the action on the window's thread, or drops it once the window is gone. With queue set
        /// the action waits, even on the window's own thread, behind the reports already queued (as
        /// Progress&lt;T&gt; queues them), so it comes after them.
        /// </summary>
        private void OnUiThread(Action action, bool queue)
        {
            if (IsDisposed)
                return;
            if (!IsHandleCreated || (!queue && !InvokeRequired))
            {
                action();
                return;
            }
            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (!IsDisposed)
                        action();
                }));
            }
            catch (InvalidOperationException)
            {
                // The window closed between the check and the call.
            }
        }

        private void RequestCancel()
        {
            if (_cancellationTokenSource.IsCancellationRequested)
                return;
            btnCancel.Enabled = false;
            LogMessage(new ProgressLog(MessageType.Cancel, "Canceling..."));
            try
            {
                _cancellationTokenSource.Cancel();
            }
            catch (AggregateException ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.Cancel", null, false);
            }
        }

        /// <summary>
        /// The watermark needs the native list view; where there is none it is left out.
        /// </summary>
        private void SetWatermark(ListViewExtensions.BackgroundImageType type)
        {
            try
            {
                lstLog.SetBackgroundImage(type);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// The single column is as wide as the longest line, and at least as wide as the list.
        /// </summary>
        private void FitColumn()
        {
            colMessage.Width = -1;
            colMessage.Width = Math.Max(colMessage.Width, lstLog.ClientSize.Width);
        }

        private static Color GetColor(MessageType type) => type switch
        {
            MessageType.Error => Color.Red,
            MessageType.Warning => Color.DarkGoldenrod,
            MessageType.Complete => Color.Green,
            MessageType.Info => Color.Blue,
            MessageType.Cancel => Color.Gray,
            MessageType.Connecting => Color.Purple,
            MessageType.Sending => Color.Purple,
            _ => Color.Black,
        };

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                if (_isDone)
                    Close();
                else
                    RequestCancel();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.btnCancel_Click");
            }
        }

        private void CommitProgressForm_Load(object sender, EventArgs e)
        {
            try
            {
                SetWatermark(ListViewExtensions.BackgroundImageType.None);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm_Load", null, false);
            }
        }

        private void CommitProgressForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Closing a running operation's window cancels the operation.
                if (!_isDone)
                    RequestCancel();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm_FormClosing", null, false);
            }
        }

        private void lstLog_Resize(object sender, EventArgs e)
        {
            try
            {
                FitColumn();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitProgressForm.lstLog_Resize", null, false);
            }
        }
    }
}
