/*
 * Helpers around SharpSvn: binding its UI to a parent window, recognizing an operation cancelled
 * by the user, and deleting cached username/password entries for a server.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using SharpSvn;
using SharpSvn.Remote;
using SharpSvn.UI;
using WelraVex.Forms;

namespace WelraVex.Extensions;

internal static class SharpSvnExtensions
{
    public static void BindSvnUI(this SvnRemoteSession session, IWin32Window parentWindow)
    {
        // The first delegate binds to the given form; the second binds with no parent window.
        Extensions.InvokeIfRequired(parentWindow,
            delegate(Form w) { SvnUI.Bind(session, w); },
            delegate { SvnUI.Bind(session, (IWin32Window)null); }
        );
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsSvnOperationCancelled(this Exception ex) =>
        ex is SvnOperationCanceledException { SvnErrorCode: SvnErrorCode.SVN_ERR_CANCELLED };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ClearSvnCredentialsFor(this Uri uri)
    {
        using var client = new SvnClient();
        foreach (var cacheItem in client.Authentication.GetCachedItems(SharpSvn.Security.SvnAuthenticationCacheType.UserNamePassword))
        {
            // Entries match when host and port agree, ignoring case, scheme and path, so clearing
            // one repository URL clears every cached realm on that server.
            if (!(Uri.Compare(cacheItem.RealmUri, uri, UriComponents.HostAndPort, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0))
                continue;
            cacheItem.Delete();
        }
    }
}
