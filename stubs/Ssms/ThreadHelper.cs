// Stand-in for Microsoft.VisualStudio.Shell.ThreadHelper (Microsoft.VisualStudio.Shell.15.0 dies under Mono on
// ole32.dll): the UI-thread helpers the add-in calls, over a real JoinableTaskContext the host makes on its UI thread.
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
	public static class ThreadHelper
	{
		/// <summary>Set by the host on its UI thread before add-ins load.</summary>
		public static JoinableTaskContext JoinableTaskContext { get; set; }

		public static JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext.Factory;

		public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
		{
			if (!JoinableTaskContext.IsOnMainThread)
				throw new InvalidOperationException($"{callerMemberName} must be called on the UI thread.");
		}
	}
}
