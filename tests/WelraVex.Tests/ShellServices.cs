using System;
using Microsoft.SqlServer.Management.UI.VSIntegration;

namespace WelraVex.Tests
{
	/// <summary>
	/// As SSMS (and the stand-in host) does before it loads add-ins: a shell service provider, so code that asks the
	/// shell for a service (the theme of a form the tests open) gets "none" instead of failing with an error dialog.
	/// </summary>
	internal sealed class ShellServices : IServiceProviderWithGuid
	{
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Init() => ServiceCache.ServiceProvider ??= new ShellServices();

		public object GetService(Guid serviceGuid) => null;
	}
}
