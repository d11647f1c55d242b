using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Forms;
using WelraVex.Utils;
using WelraVex.VCS;
using ObjectContextMenuGroup = Framework.ObjectContextMenuGroup;
using ProgressLog = WelraVex.Forms.CommitProgressForm.ProgressLog;
using MessageType = WelraVex.Forms.CommitProgressForm.MessageType;

namespace WelraVex.Extensions
{
    internal static class Extensions
    {
        #region Objects and exceptions

        public static T ThrowIfNull<T>(this T value, string name = null) => value ?? throw new ArgumentNullException(name);

        /// <summary>
        /// The exception followed by its inner exceptions, depth first; every inner exception of an
        /// AggregateException is visited. Without includeAggregates the aggregates themselves are
        /// left out, but not what they contain.
        /// </summary>
        public static IEnumerable<Exception> GetAllExceptions(this Exception ex, bool includeAggregates = true)
        {
            if (ex == null) yield break;
            if (includeAggregates || ex is not AggregateException) yield return ex;
            var inner = ex is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { ex.InnerException };
            foreach (var child in inner.Where(x => x != null).SelectMany(x => x.GetAllExceptions(includeAggregates)))
                yield return child;
        }

        /// <summary>
        /// The deepest inner exception; an AggregateException is followed through its first inner
        /// exception.
        /// </summary>
        public static Exception GetInnermostException(this Exception ex)
        {
            while (((ex as AggregateException)?.InnerExceptions.FirstOrDefault() ?? ex?.InnerException) is { } inner)
                ex = inner;
            return ex;
        }

        public static bool IsCancellation(this Exception ex) => ex.GetAllExceptions().Any(x => x is OperationCanceledException);

        /// <summary>
        /// Cancellations, aborts and user refusals are part of normal use: they are not logged or
        /// offered to the troubleshooter.
        /// </summary>
        public static bool IsRoutine(this Exception ex) => ex.GetAllExceptions().Any(x =>
            x is OperationCanceledException || x is OperationAbortedException || x is CertificateRejectedException || x is LibGit2Sharp.UserCancelledException);

        #endregion

        #region Strings and URLs

        /// <summary>
        /// Marks a link to the vendor's site with where in the add-in it was followed from. Links
        /// that are not http(s), or already marked, come back unchanged; a fragment stays at the
        /// end.
        /// </summary>
        public static string AppendGaTracking(this string url, string source, string content)
        {
            if (url == null || !Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase) || url.Contains("utm_source=")) return url;
            var hash = url.IndexOf('#');
            var fragment = hash >= 0 ? url.Substring(hash) : "";
            var baseUrl = hash >= 0 ? url.Substring(0, hash) : url;
            return baseUrl + (baseUrl.Contains("?") ? "&" : "?") +
                $"utm_source=WelraVex&utm_medium={Uri.EscapeDataString(source ?? "")}&utm_campaign={Uri.EscapeDataString(content ?? "")}" + fragment;
        }

        public static Uri AppendGaTracking(this Uri url, string source, string content) => new Uri(url.AbsoluteUri.AppendGaTracking(source, content));

        public static string RegexReplace(this string input, string pattern, string replacement) => Regex.Replace(input, pattern, replacement);

        public static string RemoveWhitespace(this string input) => new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());

        /// <summary>
        /// 125 characters is the longest property value the telemetry service keeps.
        /// </summary>
        public static string Truncate(this string value, int maxLength = 125) => value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);

        public static Stream ToStream(this string text) => new MemoryStream(Encoding.UTF8.GetBytes(text ?? ""));

        public static SecureString ToSecureString(this string text)
        {
            if (text == null) return null;
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(this SecureString secure)
        {
            if (secure == null) return null;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// Writes the object's name in the CREATE/ALTER statement as [schema].[name] (or [name]
        /// for unschemed types), so scripts that differ only in quoting compare equal. Only the
        /// first statement for the object's kind is touched.
        /// </summary>
        public static string EnsureBrackets(this string script, string schema, string name, ObjectContextMenuGroup type)
        {
            var keyword = type switch
            {
                ObjectContextMenuGroup.Table => "TABLE",
                ObjectContextMenuGroup.View => "VIEW",
                ObjectContextMenuGroup.StoredProcedure => "PROC(?:EDURE)?",
                ObjectContextMenuGroup.UDF or ObjectContextMenuGroup.ScalarFunction or ObjectContextMenuGroup.TableFunction => "FUNCTION",
                ObjectContextMenuGroup.AggregateFunction => "AGGREGATE",
                ObjectContextMenuGroup.DDLTrigger or ObjectContextMenuGroup.Trigger => "TRIGGER",
                ObjectContextMenuGroup.DataType or ObjectContextMenuGroup.TableType => "TYPE",
                ObjectContextMenuGroup.Sequence => "SEQUENCE",
                ObjectContextMenuGroup.Synonym => "SYNONYM",
                ObjectContextMenuGroup.Assembly => "ASSEMBLY",
                _ => null,
            };
            if (script == null || keyword == null || string.IsNullOrEmpty(name)) return script;

            const string part = @"(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[\w@#$]+)";
            var statement = new Regex($@"\b((?:CREATE|ALTER)(?:\s+OR\s+ALTER)?\s+{keyword}\s+)({part}(?:\s*\.\s*{part})?)", RegexOptions.IgnoreCase);
            var bracketed = (string.IsNullOrEmpty(schema) ? "" : $"[{schema.Replace("]", "]]")}].") + $"[{name.Replace("]", "]]")}]";
            var match = statement.Match(script);
            return match.Success ? script.Substring(0, match.Groups[2].Index) + bracketed + script.Substring(match.Groups[2].Index + match.Groups[2].Length) : script;
        }

        /// <summary>
        /// The pieces are put in front as they are, so they carry their own line breaks.
        /// </summary>
        public static string Prepend(this string text, string[] pieces) => string.Concat(pieces) + text;

        public static Uri EnsureTrailingSlash(this Uri uri) => uri.AbsoluteUri.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");

        /// <summary>
        /// Appends a relative path (either slash) below the URI, escaping each part so names with
        /// '#', '%' or '?' stay path segments.
        /// </summary>
        public static Uri AppendSubfolderSafely(this Uri uri, string subfolder)
        {
            var parts = (subfolder ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
            return new Uri(uri.EnsureTrailingSlash(), string.Join("/", parts));
        }

        /// <summary>
        /// The user name and password written into a URI (https://user:pass@host/), or null.
        /// </summary>
        public static void GetUsernamePassword(this Uri uri, out string username, out string password)
        {
            var userInfo = uri?.UserInfo ?? "";
            var colon = userInfo.IndexOf(':');
            username = userInfo.Length == 0 ? null : Uri.UnescapeDataString(colon >= 0 ? userInfo.Substring(0, colon) : userInfo);
            password = colon >= 0 ? Uri.UnescapeDataString(userInfo.Substring(colon + 1)) : null;
        }

        public static string GetDescription(this Enum value) =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        public static string ToShortNameString(this VersionControlSystem.VCS_Type type) => type switch
        {
            VersionControlSystem.VCS_Type.Subversion => "svn",
            VersionControlSystem.VCS_Type.Git => "git",
            VersionControlSystem.VCS_Type.Mercurial => "hg",
            VersionControlSystem.VCS_Type.TFS => "tfs",
            VersionControlSystem.VCS_Type.Folder => "folder",
            _ => "unknown",
        };

        #endregion

        #region Numbers, time and collections

        public static int WithMaximumOf(this int value, int maximum) => Math.Min(value, maximum);

        /// <summary>
        /// Rounds to the nearest power of ten milliseconds on a log scale, e.g. 2.5 s gives 1 s
        /// and 4 s gives 10 s, so similar timings fall in the same bucket.
        /// </summary>
        public static TimeSpan RoundToOrderOfMagnitude(this TimeSpan time) =>
            time.TotalMilliseconds < 1 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Pow(10, Math.Round(Math.Log10(time.TotalMilliseconds))));

        /// <summary>
        /// A new dictionary with every entry of both; on a shared key the first one's value wins.
        /// </summary>
        public static IDictionary<string, string> CombineWith(this IDictionary<string, string> first, IDictionary<string, string> second)
        {
            var result = new Dictionary<string, string>(first ?? new Dictionary<string, string>());
            foreach (var entry in second ?? new Dictionary<string, string>())
                if (!result.ContainsKey(entry.Key)) result.Add(entry.Key, entry.Value);
            return result;
        }

        /// <summary>
        /// Adds all items, then raises a single reset instead of one event per item.
        /// </summary>
        public static void AddRange<T>(this BindingList<T> list, IEnumerable<T> items)
        {
            var raise = list.RaiseListChangedEvents;
            list.RaiseListChangedEvents = false;
            try
            {
                foreach (var item in items) list.Add(item);
            }
            finally
            {
                list.RaiseListChangedEvents = raise;
            }
            if (raise) list.ResetBindings();
        }

        #endregion

        #region Tasks

        /// <summary>
        /// Completes with the task, or throws OperationCanceledException as soon as the token is
        /// cancelled, without waiting for the task (which keeps running).
        /// </summary>
        public static async Task AbortOnCancellation(this Task task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task) != task)
                    throw new OperationCanceledException(cancellationToken);
            }
            await task;
        }

        public static async Task<T> AbortOnCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            await ((Task)task).AbortOnCancellation(cancellationToken);
            return await task;
        }

        /// <summary>
        /// Lets a task run unobserved. A failure other than a cancellation is logged under the
        /// context (the calling member when none is given): sent to telemetry if logExceptions,
        /// shown to the user if alertUser, written to the error log if writeToLog.
        /// </summary>
        public static void FireAndForget(this Task task, [CallerMemberName] string context = null, bool logExceptions = true, bool alertUser = false, bool writeToLog = true)
        {
            task.ContinueWith(t =>
            {
                if (t.Exception.IsCancellation()) return;
                var ex = t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception;
                ExceptionHandler.Log(ex, context, null, alertUser, logExceptions, writeToLog);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// Waits for the task on a thread-pool thread instead of the caller's context.
        /// </summary>
        public static Task RunOnBackgroundThread(this Task task) => Task.Run(() => task);

        #endregion

        #region Progress

        /// <summary>
        /// Lines with the same id replace each other in the progress window.
        /// </summary>
        public static void Report(this IProgress<ProgressLog> progress, string message, MessageType type, string id = null) => progress.Report(new ProgressLog(type, message, id));

        public static void Info(this IProgress<ProgressLog> progress, string message) => progress.Report(message, MessageType.Info);

        public static void Warn(this IProgress<ProgressLog> progress, string message) => progress.Report(message, MessageType.Warning);

        public static void Error(this IProgress<ProgressLog> progress, string message) => progress.Report(message, MessageType.Error);

        public static void Preparing(this IProgress<ProgressLog> progress, string message) => progress.Report(message, MessageType.Preparing);

        /// <summary>
        /// Counts each item as it is enumerated.
        /// </summary>
        public static IEnumerable<T> WithProgressReporting<T>(this IEnumerable<T> items, SteadyProgress.ICounter counter)
        {
            foreach (var item in items)
            {
                counter.Increment();
                yield return item;
            }
        }

        #endregion

        #region Windows Forms

        public static IEnumerable<T> Descendants<T>(this Control control) where T : Control
        {
            foreach (Control child in control.Controls)
            {
                if (child is T match) yield return match;
                foreach (var descendant in child.Descendants<T>())
                    yield return descendant;
            }
        }

        public static T GetParentOfType<T>(this Control control) where T : Control
        {
            for (var parent = control?.Parent; parent != null; parent = parent.Parent)
                if (parent is T match) return match;
            return null;
        }

        /// <summary>
        /// Shows the dialog owned by the given window, or by the SSMS main window when none is
        /// given, on the UI thread (a background caller, such as a clone's sign-in, waits for it).
        /// </summary>
        public static DialogResult ShowDialogWithinSsms(this Form form, IWin32Window owner = null)
        {
            if (Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskContext is { IsOnMainThread: false } context)
                return context.Factory.Run(async () =>
                {
                    await context.Factory.SwitchToMainThreadAsync();
                    return form.ShowDialogWithinSsms(owner);
                });
            owner ??= Common.SsmsWindowHandle;
            return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
        }

        /// <summary>
        /// Runs ifForm on the form's own thread when the window is a Form, otherwise runs
        /// otherwise on the calling thread.
        /// </summary>
        public static void InvokeIfRequired(this IWin32Window window, Action<Form> ifForm, Action otherwise)
        {
            if (window is Form form)
            {
                if (form.InvokeRequired)
                    form.Invoke(ifForm, form);
                else
                    ifForm(form);
            }
            else
            {
                otherwise();
            }
        }

        /// <summary>
        /// Makes the first web address in the label's text its only link. The address, marked
        /// with where it was shown, is the link's LinkData for the label's LinkClicked handler.
        /// </summary>
        public static void GenerateLink(this LinkLabel label, string source, string content)
        {
            label.Links.Clear();
            var match = Regex.Match(label.Text ?? "", @"https?://\S+[^\s.,;:!?)]");
            if (match.Success)
                label.Links.Add(match.Index, match.Length, match.Value.AppendGaTracking(source, content));
        }

        #endregion
    }

    /// <summary>
    /// A named argument set offered in the preset drop-downs.
    /// </summary>
    public interface IPreset
    {
        string Name { get; init; }
        string Args { get; init; }
    }
}
