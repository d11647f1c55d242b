// Stand-in for Microsoft.Toolkit.Uwp.Notifications (the toast builder): the package cannot be restored for net48
// here (it needs Microsoft.Windows.SDK.Contracts) and its toasts are Windows-only. Same builder calls the add-in
// makes; Show() puts the toast on screen as a small WinForms window (ToastWindow.cs), and a button raises
// ToastNotificationManagerCompat.OnActivated with the button's arguments and the inputs' values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    /// <summary>Ordered key/value arguments, written as "key=value;key2=value2" with %, ; and = escaped.</summary>
    public sealed class ToastArguments : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> _pairs = new List<KeyValuePair<string, string>>();

        public string this[string key]
        {
            get => _pairs.FirstOrDefault(p => p.Key == key) is var p && p.Key != null ? p.Value : throw new KeyNotFoundException(key);
            set => Add(key, value);
        }

        /// <summary>Sets the key's value (replacing an earlier one).</summary>
        public ToastArguments Add(string key, string value)
        {
            int i = _pairs.FindIndex(p => p.Key == key);
            if (i >= 0) _pairs[i] = new KeyValuePair<string, string>(key, value); else _pairs.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }
        public bool Contains(string key) => _pairs.Any(p => p.Key == key);
        public T GetEnum<T>(string key) where T : struct => (T)Enum.Parse(typeof(T), this[key]);

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var args = new ToastArguments();
            foreach (var part in (toastArgumentsStr ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                args.Add(Unescape(eq < 0 ? part : part.Substring(0, eq)), eq < 0 ? null : Unescape(part.Substring(eq + 1)));
            }
            return args;
        }
        public override string ToString() => string.Join(";", _pairs.Select(p => Escape(p.Key) + (p.Value == null ? "" : "=" + Escape(p.Value))));
        private static string Escape(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        private static string Unescape(string s) => s.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IToastButton { }
    public interface IToastInput { }
    public interface IToastBindingGenericChild { }
    public interface IAdaptiveSubgroupChild { }

    public sealed class ToastButton : IToastButton
    {
        internal string Content;
        internal Uri ProtocolUri;
        internal readonly ToastArguments Arguments = new ToastArguments();

        public ToastButton SetContent(string content) { Content = content; return this; }
        public ToastButton AddArgument(string key, string value) { Arguments.Add(key, value); return this; }
        public ToastButton AddArgument(string key, Enum value) { Arguments.Add(key, value.ToString()); return this; }
        /// <summary>Would place the button beside that text box; no call adds a text box here, so it stays in the button row.</summary>
        public ToastButton SetTextBoxId(string textBoxId) => this;
        /// <summary>A click opens the address instead of activating the program.</summary>
        public ToastButton SetProtocolActivation(Uri protocol) { ProtocolUri = protocol; return this; }
    }

    /// <summary>Closes the toast.</summary>
    public sealed class ToastButtonDismiss : IToastButton
    {
        internal readonly string Content;
        public ToastButtonDismiss() : this("Dismiss") { }
        public ToastButtonDismiss(string customContent) { Content = customContent; }
    }

    /// <summary>Hides the toast and shows it again after the minutes picked in the selection box SelectionBoxId.</summary>
    public sealed class ToastButtonSnooze : IToastButton
    {
        public string SelectionBoxId { get; set; }
    }

    public sealed class ToastSelectionBox : IToastInput
    {
        public ToastSelectionBox(string id) { Id = id; }
        public string Id { get; }
        public string Title { get; set; }
        public string DefaultSelectionBoxItemId { get; set; }
        public IList<ToastSelectionBoxItem> Items { get; } = new List<ToastSelectionBoxItem>();
    }

    public sealed class ToastSelectionBoxItem
    {
        public ToastSelectionBoxItem(string id, string content) { Id = id; Content = content; }
        public string Id { get; }
        public string Content { get; }
        public override string ToString() => Content;
    }

    public sealed class BindableString
    {
        private readonly string _value;
        private BindableString(string value) { _value = value; }
        public static implicit operator BindableString(string value) => new BindableString(value);
        public override string ToString() => _value;
    }

    public enum AdaptiveTextStyle { Default, BaseSubtle, CaptionSubtle }
    public enum AdaptiveTextAlign { Left }
    public enum ToastScenario { Default, Alarm, Reminder }

    public sealed class AdaptiveText : IAdaptiveSubgroupChild
    {
        public BindableString Text { get; set; }
        public AdaptiveTextStyle HintStyle { get; set; }
        public AdaptiveTextAlign HintAlign { get; set; }
        public bool? HintWrap { get; set; }
    }

    public sealed class AdaptiveSubgroup
    {
        public IList<IAdaptiveSubgroupChild> Children { get; } = new List<IAdaptiveSubgroupChild>();
    }

    public sealed class AdaptiveGroup : IToastBindingGenericChild
    {
        public IList<AdaptiveSubgroup> Children { get; } = new List<AdaptiveSubgroup>();
    }

    public sealed class ToastContent
    {
        /// <summary>The arguments a click on the toast's body brings.</summary>
        public string Launch { get; set; }
    }

    public class ToastContentBuilder
    {
        internal readonly ToastArguments Arguments = new ToastArguments();
        internal readonly List<object> Visuals = new List<object>();   // (string Text, int? MaxLines), Uri image, AdaptiveGroup
        internal readonly List<IToastInput> Inputs = new List<IToastInput>();
        internal readonly List<IToastButton> Buttons = new List<IToastButton>();
        internal (string Id, string Title, ToastArguments Arguments)? Header;
        internal string Attribution;
        internal ToastScenario Scenario;

        public ToastContent Content => new ToastContent { Launch = Arguments.ToString() };

        /// <summary>Goes with a click on the body and with every button that does not set the key itself.</summary>
        public ToastContentBuilder AddArgument(string key, string value) { Arguments.Add(key, value); return this; }
        public ToastContentBuilder SetToastScenario(ToastScenario scenario) { Scenario = scenario; return this; }
        public ToastContentBuilder AddHeader(string id, string title, ToastArguments arguments) { Header = (id, title, arguments); return this; }
        public ToastContentBuilder AddText(string text, int? hintMaxLines = null) { Visuals.Add((text, hintMaxLines)); return this; }
        public ToastContentBuilder AddInlineImage(Uri uri) { Visuals.Add(uri); return this; }
        public ToastContentBuilder AddVisualChild(IToastBindingGenericChild child) { Visuals.Add(child); return this; }
        public ToastContentBuilder AddAttributionText(string text) { Attribution = text; return this; }
        public ToastContentBuilder AddButton(IToastButton button) { Buttons.Add(button); return this; }
        public ToastContentBuilder AddToastInput(IToastInput input) { Inputs.Add(input); return this; }
        public ToastContentBuilder AddComboBox(string id, string title, string defaultSelectionBoxItemId, params (string comboBoxItemId, string comboBoxItemContent)[] choices)
        {
            var box = new ToastSelectionBox(id) { Title = title, DefaultSelectionBoxItemId = defaultSelectionBoxItemId };
            foreach (var (itemId, content) in choices) box.Items.Add(new ToastSelectionBoxItem(itemId, content));
            return AddToastInput(box);
        }

        /// <summary>Puts the toast on screen (from any thread) and into ToastNotificationManagerCompat.History.</summary>
        public void Show() => ToastWindow.Show(new ToastNotification(this));
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument, ValueSet userInput) { Argument = argument; UserInput = userInput; }
        public string Argument { get; }
        public ValueSet UserInput { get; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    /// <summary>The toasts now on screen, oldest first.</summary>
    public sealed class ToastNotificationHistoryCompat
    {
        internal readonly List<ToastNotification> Shown = new List<ToastNotification>();

        public IReadOnlyList<ToastNotification> GetHistory() { lock (Shown) return Shown.ToList(); }
        /// <summary>Takes every toast off the screen (their Dismissed event says ApplicationHidden).</summary>
        public void Clear()
        {
            foreach (var toast in GetHistory()) ToastWindow.Close(toast, ToastDismissalReason.ApplicationHidden);
        }
    }

    public static class ToastNotificationManagerCompat
    {
        /// <summary>A button or body click; raised on a background thread, as the Windows activator does.</summary>
        public static event OnActivated OnActivated;
        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();
        /// <summary>The program is leaving: its toasts go.</summary>
        public static void Uninstall() => History.Clear();

        internal static void RaiseActivated(string argument, ValueSet input) =>
            Task.Run(() => OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(argument, input)));
    }
}
