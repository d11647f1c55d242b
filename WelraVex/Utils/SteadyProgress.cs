using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// Keeps a progress window steady under a flood of reports: counters and throbbers update one line
    /// each, and lines reported with an id are passed on at most once per tick (the latest wins), so a
    /// loop over thousands of files costs the window a few updates a second. A null target is allowed
    /// and reports nothing. Safe to use from several threads at once.
    /// </summary>
    internal sealed class SteadyProgress : IProgress<ProgressLog>, IDisposable
    {
        private const int TICK_MS = 250;
        private static readonly string[] SPINNER = { "|", "/", "-", "\\" };

        private readonly IProgress<ProgressLog> _progress;
        private readonly CancellationToken _cancellationToken;
        private readonly object _lock = new object();
        /// <summary>
        /// Latest unsent line per id, in the order the ids first came.
        /// </summary>
        private readonly Dictionary<string, ProgressLog> _pending = new Dictionary<string, ProgressLog>();
        private readonly List<string> _pendingOrder = new List<string>();
        private readonly List<Counter> _counters = new List<Counter>();
        private readonly Timer _timer;
        private int _tick;
        private bool _disposed;

        public SteadyProgress(IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            _progress = progress;
            _cancellationToken = cancellationToken;
            _timer = new Timer(_ => Tick(), null, TICK_MS, TICK_MS);
        }

        /// <summary>
        /// Something that moves a line forward; disposing it writes the line's final state.
        /// </summary>
        public interface ICounter : IDisposable
        {
            void Increment();
        }

        /// <summary>
        /// "{0}" in the template's message shows "done/total", e.g. "Writing files... 12/340".
        /// </summary>
        public ICounter GetCounter(ProgressLog template, int total) => AddCounter(new Counter(this, template, total, false));

        /// <summary>
        /// "{0}" shows how many items have gone by, for work whose total is unknown.
        /// </summary>
        public ICounter GetThrobber(ProgressLog template) => AddCounter(new Counter(this, template, null, false));

        /// <summary>
        /// "{0}" turns by itself while the work runs and shows the time taken at the end, for one long
        /// step that reports nothing on its way.
        /// </summary>
        public ICounter GetConstantThrobber(ProgressLog template) => AddCounter(new Counter(this, template, null, true));

        /// <summary>
        /// Lines without an id go out at once (after any held lines, to keep the order); lines with an
        /// id are held until the next tick.
        /// </summary>
        public void Report(ProgressLog value)
        {
            if (value == null)
                return;
            if (value.Id == null)
            {
                lock (_lock)
                {
                    SendPending();
                    _progress?.Report(value);
                }
                return;
            }
            lock (_lock)
            {
                if (!_pending.ContainsKey(value.Id))
                    _pendingOrder.Add(value.Id);
                _pending[value.Id] = value;
            }
        }

        public void Report(string message, MessageType type, string id = null) => Report(new ProgressLog(type, message, id));

        /// <summary>
        /// A transfer status line; all reports with the same id share one line.
        /// </summary>
        public void Progress(string message, string id) => Report(message, MessageType.Progress, id);

        public void Dispose()
        {
            List<Counter> counters;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                counters = _counters.ToList();
            }
            _timer.Dispose();
            counters.ForEach(x => x.Dispose());
            lock (_lock)
                SendPending();
        }

        private Counter AddCounter(Counter counter)
        {
            lock (_lock)
            {
                _counters.Add(counter);
                Report(counter.Render(_tick, false));
            }
            return counter;
        }

        private void Tick()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                _tick++;
                foreach (var counter in _counters)
                    Report(counter.Render(_tick, false));
                SendPending();
            }
        }

        /// <summary>
        /// Called with the lock held.
        /// </summary>
        private void SendPending()
        {
            foreach (var id in _pendingOrder)
                _progress?.Report(_pending[id]);
            _pending.Clear();
            _pendingOrder.Clear();
        }

        private void Finish(Counter counter)
        {
            lock (_lock)
            {
                _counters.Remove(counter);
                Report(counter.Render(_tick, true));
                SendPending();
            }
        }

        private sealed class Counter : ICounter
        {
            private readonly SteadyProgress _owner;
            private readonly ProgressLog _template;
            private readonly int? _total;
            private readonly bool _constant;
            private readonly string _id = Guid.NewGuid().ToString();
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private int _count;
            private int _disposed;
            private string _lastMessage;

            public Counter(SteadyProgress owner, ProgressLog template, int? total, bool constant)
            {
                _owner = owner;
                _template = template;
                _total = total;
                _constant = constant;
            }

            public void Increment() => Interlocked.Increment(ref _count);

            /// <summary>
            /// Null when the line has not changed since it was last rendered (the final state always renders).
            /// </summary>
            public ProgressLog Render(int tick, bool final)
            {
                string value;
                if (_constant)
                    value = !final ? SPINNER[tick % SPINNER.Length]
                        : _owner._cancellationToken.IsCancellationRequested ? "canceled"
                        : $"({_stopwatch.Elapsed.TotalSeconds:0.0} s)";
                else
                    value = _total.HasValue ? $"{_count}/{_total}" : _count.ToString();
                // A template without "{0}" is shown as it is.
                var message = (_template.Message ?? "").Replace("{0}", value);
                if (!final && message == _lastMessage)
                    return null;
                _lastMessage = message;
                return new ProgressLog(_template.MessageType, message, _id);
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    _owner.Finish(this);
            }
        }
    }
}
