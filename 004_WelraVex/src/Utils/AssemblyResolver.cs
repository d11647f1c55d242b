/*
 * Registers two AssemblyResolve handlers on the current AppDomain and then reorders that domain's
 * handler chain through reflection. The first handler tries three sources in turn. It returns an
 * already loaded assembly with the exact requested name. For WelraVex requesters it returns any
 * loaded version of a listed neighbor assembly. Otherwise it loads a DLL from Common.AppRoot whose
 * version is equal or newer. The second handler loads a fixed set of libraries from the executing
 * assembly's directory. Each handler logs and swallows its own exceptions and returns null when it
 * cannot resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WelraVex.Tools;

namespace WelraVex.Utils
{
    internal static class AssemblyResolver
    {
        /// <summary>
        /// Removing before adding keeps repeated calls from registering a handler twice, since
        /// removing an unregistered handler does nothing.
        /// </summary>
        public static void RegisterAssemblyResolver()
        {
            // sometimes VS has already registered their resolver ahead of ours, which breaks future resolution for our neighbor assemblies
            // Remove our handlers then re-add so they' on the top of the stack. Our handler will first check to see if the assembly is loaded then under the current directory before returning null
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve1);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve1);
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler (CurrentDomain_AssemblyResolve);
            EnsureHandlerPrecedence(AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Reads the private "_AssemblyResolve" delegate of the AppDomain and returns without
        /// changes when the field or the delegate is missing.
        /// </summary>
        static void EnsureHandlerPrecedence(AppDomain domain)
        {
            var resolverFieldInfo = domain.GetType().GetField("_AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance);
            if (resolverFieldInfo == null) return;
            var list = resolverFieldInfo.GetValue(domain) as MulticastDelegate;
            if (list == null) return;
            System.Collections.Generic.List<Delegate> list2 = list.GetInvocationList()?.ToList();
            if (list2 is object) { 
                list2.Count();
            };
            // tx matches on the handler method's declaring namespace or assembly name.
            IEnumerable<Delegate> microsoft = from x in list2 where tx(x?.Method, "Microsoft") select x;
            IEnumerable<Delegate> v = from x in list2 where tx(x?.Method, "WelraVex") select x;
            // Puts "Microsoft" handlers first, then "WelraVex" handlers, then the rest in their
            // earlier order, e.g. [Other, WelraVexH, MicrosoftH] becomes [MicrosoftH, WelraVexH,
            // Other]; writing the combined delegate back sets the order in which handlers are
            // invoked.
            list2 = microsoft.Concat(v).Concat(list2.Except(microsoft).Except(v)).ToList();
            resolverFieldInfo.SetValue(domain, Delegate.Combine(list2.ToArray()));
        }

        /// <summary>
        /// Resolves by exact loaded match, then by version-tolerant neighbor match, then from the
        /// application root folder.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve1(object sender, ResolveEventArgs args)
        {
            bool IsNewerVersion(string nameOld, string nameNew)
            {
                if (!nameOld.Contains(",") || !nameNew.Contains(",")) return false;
                var splitNameOld = nameOld.Split(',');
                var splitNameNew = nameNew.Split(',');
                if (splitNameOld[0] != splitNameNew[0]) return false;

                if (!Version.TryParse(splitNameOld[1].Split('=')[1], out Version versionOld)) return false;
                if (!Version.TryParse(splitNameNew[1].Split('=')[1], out Version versionNew)) return false;

                return versionNew >= versionOld;
            }
            try
            {
                // Serializer assembly requests are never resolved here.
                if (args?.Name == null || args.Name.Contains("XmlSerializers")) return null;
                var loadedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
                if (loadedAssembly != null) return loadedAssembly;

                // The neighbor fallback applies only when the requester's full name starts with
                // WelraVex.
                if (args.RequestingAssembly?.FullName?.StartsWith("WelraVex") is true)
                {
                    string[] neighborAssemblyNames =
                    {
                        "SqlPackageBase",
                        "SqlWorkbench.Interfaces",
                        "Microsoft.Data.SqlClient",
                        "Microsoft.SqlServer.ConnectionInfo",
                        "Microsoft.SqlServer.Management.Sdk.Sfc",
                        "Microsoft.SqlServer.Management.Sdk.SqlStudio",
                        "Microsoft.SqlServer.Management.SqlStudio.Explorer",
                        "Microsoft.SqlServer.RegSvrEnum",
                        "Microsoft.SqlServer.Smo",
                        "Microsoft.SqlServer.SmoExtended",
                        "Microsoft.SqlServer.SqlEnum",
                        "Microsoft.SqlServer.TransactSql.ScriptDom",
                        "Microsoft.VisualStudio.CommandBars",
                        "Microsoft.VisualStudio.OLE.Interop",
                        "Microsoft.VisualStudio.Shell.15.0",
                        "Microsoft.VisualStudio.Threading"
                    };
                    // Matching on "Name, Version=" keeps "Microsoft.SqlServer.Smo" from matching a
                    // request for "Microsoft.SqlServer.SmoExtended, Version=…".
                    var matchingSsmsDependencyName = neighborAssemblyNames.FirstOrDefault(x => args.Name?.StartsWith($"{x}, Version=", StringComparison.OrdinalIgnoreCase) is true);
                    if (matchingSsmsDependencyName is not null)
                    {
                        // Any loaded version of that assembly is accepted, and a warning records
                        // the requested and the loaded full names.
                        var loadedSsmsDependency = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a?.FullName?.StartsWith($"{matchingSsmsDependencyName}, Version=", StringComparison.OrdinalIgnoreCase) is true);
                        if (loadedSsmsDependency != null)
                        {
                            ExceptionHandler.Warn(new Exception($"Different version from {args.Name}"), "assembly-resolve-mismatched-version", loadedSsmsDependency.FullName);
                            return loadedSsmsDependency;
                        }
                    }
                }

                var dllPath = Path.Combine(Common.AppRoot, new AssemblyName(args.Name).Name) + ".dll";
                if (!File.Exists(dllPath)) return null;
                var assembly = Assembly.LoadFile(dllPath);
                // LoadFile has already loaded the file, but it is returned only for an exact name
                // or an equal or newer version; an older file falls through to null.
                if (assembly.FullName == args.Name) return assembly;
                if (IsNewerVersion(args.Name, assembly.FullName)) return assembly;
            }
            catch (Exception ex)
            {
                // Returning null after logging lets resolution fall through to whatever runs next.
                ExceptionHandler.Log(ex, null, "RegisterAssemblyResolver", null, true, true, true);
            }
            return null;
        }

        /// <summary>
        /// Loads listed libraries next to the executing assembly, logging each request and outcome
        /// to telemetry.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "CurrentDomain_AssemblyResolve requested for " + args?.Name?.Split(',').FirstOrDefault() + " by " + args?.RequestingAssembly?.FullName?.Split(',').FirstOrDefault());

                var requestedLib = args?.Name?.Split(',').FirstOrDefault();
                var requestedBy = args?.RequestingAssembly?.FullName;
                var prefixList = new []{
                    "WelraVex",
                    "Microsoft.AppCenter",
                    "SQLitePCLRaw.batteries_v2",
                    "SQLitePCLRaw.core",
                    "SQLitePCLRaw.provider.dynamic_cdecl",
                    "System.Memory",
                    "System.Buffers",
                    "System.Numerics.Vectors",
                    "System.Runtime.CompilerServices.Unsafe",
                    "Microsoft.SqlServer.Dac.Extensions"
                };
                // The requester only has to start with a listed prefix, but the requested simple
                // name must equal one exactly; XmlSerializers requests are skipped.
                if (args?.Name is not null && requestedLib is not null && requestedBy is not null && prefixList.Any(x => requestedBy.StartsWith(x)) && prefixList.Any(x => requestedLib == x) && !requestedLib.EndsWith("XmlSerializers"))
                {
                    var executing = Assembly.GetExecutingAssembly();
                    var dllRootPath = executing?.Location;
                    // Location is empty for an assembly loaded from bytes, in which case no
                    // directory can be derived.
                    if (string.IsNullOrWhiteSpace(dllRootPath)) { Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "CurrentDomain_AssemblyResolve could not build dllRootPath.  Executing assembly name: " + (executing?.FullName ?? "null")); return null; }
                    var rootDirectory = Path.GetDirectoryName(dllRootPath);
                    var filePath = Path.Combine(rootDirectory, requestedLib + ".dll");
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentSuccess, "CurrentDomain_AssemblyResolve loading from " + rootDirectory);
                    // File existence is not checked first, so a missing DLL throws and is handled
                    // by the catch below.
                    var assembly = Assembly.LoadFile(filePath);
                    return assembly;
                }
            }
            catch (Exception ex)
            {
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentFail, "CurrentDomain_AssemblyResolve threw an exception: " + ex.Message);
                ExceptionHandler.Log(ex, null, "CurrentDomain_AssemblyResolve", null, false, true, true);
                ExceptionHandler_Minimal.LogSafely(ex, "CurrentDomain_AssemblyResolve");
            }
            // Reached both when the request is not in scope and after a caught exception.
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.ExperimentInfo, "CurrentDomain_AssemblyResolve returning null");
            return null;
        }

        /// <summary>
        /// True when the method's declaring type namespace or assembly full name starts with the
        /// prefix; a null method or type gives false.
        /// </summary>
        internal static bool tx(MethodInfo method, string startsWith)
        {
            return method?.DeclaringType?.Namespace?.StartsWith(startsWith) is true || method?.DeclaringType?.Assembly?.FullName?.StartsWith(startsWith) is true;
        }
    }
}
