// Stand-in for the WinRT toast surface (Windows.UI.Notifications, Windows.Foundation): Windows-only, so not there
// under Mono. A ToastNotification here is shown as a small WinForms window (ToastWindow.cs) and raises the same
// Activated / Dismissed / Failed events the Windows one does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    /// <summary>The values of a toast's inputs, by input id.</summary>
    public sealed class ValueSet : Dictionary<string, object> { }
}

namespace Windows.UI.Notifications
{
    public enum ToastDismissalReason { UserCanceled, ApplicationHidden, TimedOut }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason) { Reason = reason; }
        public ToastDismissalReason Reason { get; }
    }

    public sealed class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception error) { ErrorCode = error; }
        public Exception ErrorCode { get; }
    }

    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments, ValueSet userInput) { Arguments = arguments; UserInput = userInput; }
        public string Arguments { get; }
        public ValueSet UserInput { get; }
    }

    public sealed class ToastNotification
    {
        internal readonly ToastContentBuilder Content;
        internal ToastWindow Window;

        internal ToastNotification(ToastContentBuilder content) { Content = content; }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        // Like Windows, the events come on a background thread.
        internal void RaiseActivated(string arguments, ValueSet input) => Task.Run(() => Activated?.Invoke(this, new ToastActivatedEventArgs(arguments, input)));
        internal void RaiseDismissed(ToastDismissalReason reason) => Task.Run(() => Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason)));
        internal void RaiseFailed(Exception error) => Task.Run(() => Failed?.Invoke(this, new ToastFailedEventArgs(error)));
    }
}
