/*
 * Hooks two AssemblyResolve handlers into the current AppDomain, then reorders that event's
 * private delegate list so handlers from a fixed set of name prefixes come first. The first
 * handler reuses an assembly already loaded under the exact name. For requests from WelraVex
 * assemblies it maps listed host dependencies onto whatever version is loaded; otherwise it loads
 * the DLL from Common.AppRoot when that file's version is equal or newer. The second handler loads
 * a few libraries from the executing assembly's folder when both the requester and the requested
 * name are on its list. Both handlers return null to let other handlers try.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using WelraVex.Properties;

namespace WelraVex.Utils
{
    static class AssemblyResolver
    {
        public static void RegisterAssemblyResolver()
        {
            // Removing before adding keeps each handler registered once, even if this method runs
            // more than once.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve1;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve1;

            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Both handlers were just appended at the end of the list, so the reordering is what
            // moves them ahead of handlers other code added earlier.
            EnsureHandlerPrecedence(AppDomain.CurrentDomain);
        }

        // Reorder any handlers from other assemblies to our front
        // If any handlers are added to AppDomain.CurrentDomain.AssemblyResolve after
        // our initialization, this may need to be called again.
        private static void EnsureHandlerPrecedence(AppDomain domain)
        {
            // Reads the private _AssemblyResolve field through reflection; if no field has that
            // name, the method returns without changing anything.
            var assemblyResolveField = domain.GetType().GetField("_AssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic);
            var assemblyResolve = assemblyResolveField?.GetValue(domain) as MulticastDelegate;
            if (assemblyResolve == null)
            {
                return;
            }

            var handlers = assemblyResolve.GetInvocationList()?.ToList();

            var _ = handlers?.Count;

            // Preferred handlers keep their relative order in this list.
            var preferredHandlers = handlers.Where(x => IsLikelyCodeOwnedByApp(x?.Method)).ToList();

            // If any non-known handlers are in the first few entries, then reorder them
            if (!handlers.Take(preferredHandlers.Count).Any(h => !preferredHandlers.Contains(h)))
            {
                return;
            }

            var newHandlers = preferredHandlers.Concat(handlers.Except(preferredHandlers)).ToList();

            // Delegate.Combine builds one multicast delegate in the new order, and that delegate
            // replaces the event's field value.
            assemblyResolveField.SetValue(domain, Delegate.Combine(newHandlers.ToArray()));
        }

        static Assembly CurrentDomain_AssemblyResolve1(object sender, ResolveEventArgs args)
        {
            bool IsNewerVersion(string nameOld, string nameNew)
            {
                if (!nameOld.Contains(",") || !nameNew.Contains(","))
                {
                    return false;
                }

                if (nameOld.Split(',')[0] != nameNew.Split(',')[0])
                {
                    return false;
                }

                if (!Version.TryParse(nameOld.Split(',')[1].Split('=')[1], out var versionOld)
                    || !Version.TryParse(nameNew.Split(',')[1].Split('=')[1], out var versionNew))
                {
                    return false;
                }

                return versionNew >= versionOld;
            }

            try
            {
                // Some object being serialized (as part of an interface proxy target?) can have a dynamic type, but backed by an anonymous assembly which may or may not have a null name
                if (args?.Name == null || args.Name.Contains("XmlSerializers"))
                {
                    return null;
                }

                // An exact full-name match among already loaded assemblies wins before any other
                // rule.
                var existing =
                        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);
                if (existing != default)
                {
                    return existing;
                }

                // If this is one of SSMS's dependencies, then always assume the one already loaded for the same assembly name is good
                if (args.RequestingAssembly?.FullName?.StartsWith("WelraVex") == true)
                {
                    // Entries match on the simple name followed by ", Version=". A request for any
                    // version of these names therefore takes the first loaded assembly with that
                    // name, and a warning records the requested and the loaded full names.
                    var matchingSsmsDependencyName = new[]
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
                            "Microsoft.VisualStudio.Threading",
                        }.FirstOrDefault(x => args.Name?.StartsWith(x + ", Version=", StringComparison.OrdinalIgnoreCase) == true);
                    if (matchingSsmsDependencyName != null)
                    {
                        var existingLoaded =
                        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a?.FullName?.StartsWith(matchingSsmsDependencyName + ", Version=", StringComparison.OrdinalIgnoreCase) == true);
                        if (existingLoaded != default)
                        {
                            ExceptionHandler.Warn(new Exception($"Different version from {args.Name}"), "assembly-resolve-mismatched-version", existingLoaded.FullName);
                            return existingLoaded;
                        }
                    }
                }

                // The simple name comes from the requested display name, and the file looked for
                // is that name plus .dll in Common.AppRoot; if no such file exists, the result is
                // null.
                var appPath = Path.Combine(Common.AppRoot, new AssemblyName(args.Name).Name) + ".dll";
                if (!File.Exists(appPath))
                {
                    return null;
                }
                var requestedAppLib = Assembly.LoadFile(appPath);

                // The file's own full name decides the result: either an exact match, or the same
                // simple name with an equal or higher version.
                if (requestedAppLib.FullName == args.Name)
                {
                    return requestedAppLib;
                }
                // The loaded assembly is still acceptable if it's a newer version
                else if (IsNewerVersion(args.Name, requestedAppLib.FullName))
                {
                    return requestedAppLib;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, nameof(RegisterAssemblyResolver));
            }

            return null;
        }

        /// <summary>
        /// Loads a listed library from the executing assembly's folder when a listed assembly
        /// requests it. The same list is used twice: the requester's full name must start with an
        /// entry, and the requested simple name must equal one. Example: System.Memory requested by
        /// an assembly whose name starts with WelraVex loads System.Memory.dll from that folder;
        /// the same request from any other assembly returns null.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string requestedLib = args?.Name?.Split(',')?.FirstOrDefault();
                string requestedBy = args?.RequestingAssembly?.FullName;

                string[] wellBehavedRequestifiers = { "WelraVex", "Microsoft.AppCenter", "SQLitePCLRaw.batteries_v2", "SQLitePCLRaw.core", "SQLitePCLRaw.provider.dynamic_cdecl", "System.Memory", "System.Buffers", "System.Numerics.Vectors", "System.Runtime.CompilerServices.Unsafe", "Microsoft.SqlServer.Dac.Extensions" };

                if (args != null && requestedLib != null && requestedBy != null &&
                    wellBehavedRequestifiers.Any(x => requestedBy.StartsWith(x)) &&
                    wellBehavedRequestifiers.Any(x => requestedLib == x) &&
                    !requestedLib.EndsWith("XmlSerializers"))
                {
                    var exe = Assembly.GetExecutingAssembly()?.Location;
                    // Location is empty for an assembly loaded from bytes, so there is then no
                    // folder to look in.
                    if (string.IsNullOrWhiteSpace(exe))
                    {
                        return null;
                    }

                    // LoadFile throws when the file is missing; the catch below handles it and
                    // null is returned.
                    var requested = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(exe), requestedLib + ".dll"));
                    return requested;
                }
            }
            catch (Exception ex)
            {
                // The failure goes to both the full and the minimal logger, and neither alerts the
                // user.
                ExceptionHandler.Log(ex, nameof(CurrentDomain_AssemblyResolve), null, false);
                ExceptionHandler_Minimal.LogSafely(
                    ex,
                    nameof(CurrentDomain_AssemblyResolve),
                    alertUser: false
                    );
            }

            return null;
        }

        /// <summary>
        /// True when the declaring type's namespace or its assembly's full name starts with the
        /// prefix; a null method or type gives false.
        /// </summary>
        internal static bool IsLikelyCodeOwnedByApp(MethodInfo method, string startsWith)
        {
            return method?.DeclaringType?.Namespace?.StartsWith(startsWith) == true || method?.DeclaringType?.Assembly?.FullName?.StartsWith(startsWith) == true;
        }

        /// <summary>
        /// These prefixes decide which resolve handlers are moved to the front; any code starting
        /// with Microsoft counts as well.
        /// </summary>
        internal static bool IsLikelyCodeOwnedByApp(MethodInfo method)
        {
            return IsLikelyCodeOwnedByApp(method, "Microsoft")
                || IsLikelyCodeOwnedByApp(method, "WelraVex")
                || IsLikelyCodeOwnedByApp(method, "SqlShades")
                || IsLikelyCodeOwnedByApp(method, "Wrism")
                || IsLikelyCodeOwnedByApp(method, "MonoMod");
        }
    }
}
