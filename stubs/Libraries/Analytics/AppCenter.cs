// Stand-in for the Microsoft App Center SDK (Microsoft.AppCenter, .Analytics, .Crashes), where the add-in's telemetry
// went (AssemblyResolver whitelists Microsoft.AppCenter); not served here, nor is its ingestion service. Keeps the
// calls Telemetry makes: Start, SetLogUrl, Analytics.TrackEvent, Crashes.TrackError. Instead of sending, each event
// or error is appended as one line to telemetry.log in the folder that the log URL (a file:// URL) names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<Type> _services = new HashSet<Type>();
        private static string _logFolder;

        /// <summary>Where logs go; only a file:// URL (a folder) is accepted here.</summary>
        public static void SetLogUrl(string logUrl)
        {
            var uri = new Uri(logUrl);
            if (!uri.IsFile)
                throw new NotSupportedException("Only file:// log URLs are supported: " + logUrl);
            _logFolder = uri.LocalPath;
        }

        /// <summary>Starts the given services; calls to a service that was not started are dropped, as by the SDK.</summary>
        public static void Start(string appSecret, params Type[] services)
        {
            lock (_lock)
                _services.UnionWith(services);
        }

        internal static void Write(Type service, string kind, string name, IDictionary<string, string> properties)
        {
            lock (_lock)
            {
                if (_logFolder == null || !_services.Contains(service))
                    return;
                var props = string.Join("; ", properties.Select(p => p.Key + "=" + OneLine(p.Value)));
                Directory.CreateDirectory(_logFolder);
                File.AppendAllText(Path.Combine(_logFolder, "telemetry.log"),
                    $"{DateTime.UtcNow:o}\t{kind}\t{OneLine(name)}\t{props}{Environment.NewLine}");
            }
        }

        private static string OneLine(string s) => s?.Replace("\r", "").Replace("\n", "\\n");
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties) =>
            AppCenter.Write(typeof(Analytics), "event", name, properties);
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties) =>
            AppCenter.Write(typeof(Crashes), "error", exception.GetType().FullName, new Dictionary<string, string>(properties) { ["Exception"] = exception.ToString() });
    }
}
