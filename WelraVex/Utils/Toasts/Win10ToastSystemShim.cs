/*
 * Wraps the toast history calls so that systems without them produce a warning instead of an
 * exception. Each public method calls a non-inlined inner method. A MissingMethodException raised
 * when that inner method is compiled therefore surfaces at the call inside the public method's try
 * block.
 */
#nullable enable
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.UI.Notifications;

namespace WelraVex.Utils.Toasts
{
    static class Win10ToastSystemShim
    {
        public static void HideToasts()
        {
            // This can fail on older versions of Win10 which don't have this function
            try
            {
                HideToasts_Inner();
            }
            catch (MissingMethodException ex)
            {
                ex.Warn("toast-history-clear-missing");
            }
        }
        /// <summary>
        /// Keeping the history call in its own method makes its absence throw at this call site,
        /// where the caller catches it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HideToasts_Inner()
        {
            ToastNotificationManagerCompat.History.Clear();
        }

        /// <summary>
        /// Returns null when the history call is unavailable, and Notify then attaches no handlers.
        /// </summary>
        public static ToastNotification? GetLatestToast()
        {
            // This can fail on older versions of Win10 which don't have this function
            try
            {
                return GetLatestToast_Inner();
            }
            catch (MissingMethodException ex)
            {
                ex.Warn("toast-history-get-missing");
            }

            return null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Windows.UI.Notifications.ToastNotification? GetLatestToast_Inner()
        {
            // LastOrDefault returns null for an empty history. Otherwise the last entry is taken
            // as the most recently shown toast.
            return ToastNotificationManagerCompat.History.GetHistory().LastOrDefault();
        }
    }
}
