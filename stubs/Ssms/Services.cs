// Stand-in for the SSMS SDK's editor and service types (SqlWorkbench.Interfaces / SqlPackageBase, shipped only with
// SSMS): what the add-in calls to open a query window and to reach the shell. The host sets ServiceCache.
using System;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
	public enum ScriptType
	{
		Sql
	}
}

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
	using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;

	public interface IScriptFactory
	{
		/// <summary>Opens an empty query window, makes it the active document and returns it.</summary>
		object CreateNewBlankScript(ScriptType scriptType);
	}

	public interface IExtensibilityModel
	{
		/// <summary>The shell's automation object (an EnvDTE DTE).</summary>
		object Application { get; }
	}

	public interface IServiceProviderWithGuid
	{
		/// <summary>The service registered under the guid, or null.</summary>
		object GetService(Guid serviceGuid);
	}

	/// <summary>The shell's services; the host sets them before it loads add-ins.</summary>
	public static class ServiceCache
	{
		public static IServiceProviderWithGuid ServiceProvider { get; set; }

		public static IScriptFactory ScriptFactory { get; set; }

		public static IExtensibilityModel ExtensibilityModel { get; set; }
	}
}

namespace Microsoft.SqlServer.Management
{
	using System.Collections.Generic;

	/// <summary>Something with a current context: Object Explorer's selection ("ssms:ConnectionInfo", "ssms:UrnPath", ...).</summary>
	public interface IContextProvider
	{
		IDictionary<string, object> CurrentContext { get; }
	}
}
