/*
 * Property sets attached to telemetry events, each turning its fields into a string-to-string
 * dictionary. Every class adds its own entries with BuildDictionary and merges in the entries of
 * its base class, CommonProperties or TimedProperties, through CombineWith. Values are captured in
 * the constructors, except in GenerateScriptProperties, which is filled while scripting runs and
 * read when it is logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelraVex.Extensions;
using OCMG = Framework.ObjectContextMenuGroup;

namespace WelraVex.Telemetry
{
    interface IProperties
    {
        /// <summary>
        /// Telemetry.Log sends the returned entries as event properties, after copying them and
        /// adding the licence version.
        /// </summary>
        IDictionary<string, string> ToDictionary();
    }

    class WarningProperties : CommonProperties
    {
        private readonly string Id, Message;
        public WarningProperties(string id, string message) : base(null) { Id = id; Message = message; }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("Id", Id), ("Message", Message)).CombineWith(base.ToDictionary());
    }

    class PerformanceProperties : TimedProperties
    {
        private readonly string Flow, Segment;
        private readonly int? Count;
        public PerformanceProperties(TimeSpan elapsed, string flowName, string segmentName, int? itemCount) : base(elapsed)
        {
            Flow = flowName;
            Segment = segmentName;
            Count = itemCount;
        }

        /// <summary>
        /// The Count value is null when no item count was given, rather than "0".
        /// </summary>
        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("Flow", Flow), ("Segment", Segment), ("Count", Count?.ToString())).CombineWith(base.ToDictionary());
    }

    class ExclusionProperties : CommonProperties
    {
        private readonly int Exclusions;
        public ExclusionProperties(int exclusions) : base(null) { Exclusions = exclusions; }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("Exclusions", Exclusions.ToString())).CombineWith(base.ToDictionary());
    }

    class CommitProperties : TimedProperties
    {
        private readonly int Files, Deleted;
        private readonly string Types;
        /// <summary>
        /// Counts only; no object names are sent. Types reads like "Table:3,View:1".
        /// </summary>
        public CommitProperties(List<VCS.VCSFile> files, TimeSpan elapsed) : base(elapsed)
        {
            // A null list gives Files and Deleted of 0 and Types of null. Deleted counts files
            // whose IsInDB is false, so three files with one of them false give Files 3 and
            // Deleted 1.
            Files = files?.Count ?? 0;
            Deleted = files?.Count(x => !x.IsInDB) ?? 0;
            // Groups in order of first appearance; a table, a view and another table give
            // "Table:2,View:1".
            Types = files == null ? null : string.Join(",", files.GroupBy(x => x.Data.DataObjectType).Select(g => $"{g.Key}:{g.Count()}"));
        }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("Files", Files.ToString()), ("Deleted", Deleted.ToString()), ("Types", Types)).CombineWith(base.ToDictionary());
    }

    class OAuthProperties : CommonProperties
    {
        private readonly string Url;
        /// <summary>
        /// Only the anonymized form of the address is kept; a null Uri passes null to AnonymizeURL,
        /// which returns it unchanged.
        /// </summary>
        public OAuthProperties(Uri uri) : base(null) { Url = Telemetry.AnonymizeURL(uri?.ToString()); }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("Url", Url)).CombineWith(base.ToDictionary());
    }

    /// <summary>
    /// Filled from parallel scripting threads: per object type, how many scripts completed and the
    /// time from the type's first start to its last completion.
    /// </summary>
    class GenerateScriptProperties : CommonProperties
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly ConcurrentDictionary<OCMG, (int Count, TimeSpan First, TimeSpan Last)> _types = new();
        public GenerateScriptProperties() : base(null) { }

        /// <summary>
        /// Only the first start of a type sets First; later starts find the existing entry and
        /// change nothing.
        /// </summary>
        public void RecordStart(OCMG type) => _types.GetOrAdd(type, _ => (0, _sw.Elapsed, _sw.Elapsed));
        /// <summary>
        /// A completion with no prior start adds the type with its own time as both First and Last.
        /// Example: a start at 2 s and completions at 5 s and 9 s leave (2, 2 s, 9 s).
        /// </summary>
        public void RecordCompletion(OCMG type) =>
            _types.AddOrUpdate(type, _ => (1, _sw.Elapsed, _sw.Elapsed), (_, v) => (v.Count + 1, v.First, _sw.Elapsed));

        /// <summary>
        /// One entry per type, keyed by its name and valued like "2 in 00:00:07", plus Total, the
        /// time since this object was made.
        /// </summary>
        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(_types.Select(x => (x.Key.ToString(), $"{x.Value.Count} in {x.Value.Last - x.Value.First}"))
                .Append(("Total", _sw.Elapsed.ToString())).ToArray()).CombineWith(base.ToDictionary());
    }

    class ConnectionSetupProperties : TimedProperties
    {
        private readonly OperationStartProperties _start;
        public ConnectionSetupProperties(TimeSpan elapsed, VCS.VersionControlSystem.VCS_Type type, Database.DatabaseContext dbCtx) : base(elapsed)
        {
            _start = new OperationStartProperties(type, dbCtx);
        }

        /// <summary>
        /// Reports the same connection details as an operation start, plus the elapsed time.
        /// </summary>
        public override IDictionary<string, string> ToDictionary() => _start.ToDictionary().CombineWith(base.ToDictionary());
    }

    class ConnHelperProperties : TimedProperties
    {
        private readonly string VcsType, Path, Result;
        private readonly bool PathChanged;
        public ConnHelperProperties(VCS.VersionControlSystem.VCS_Type type, TimeSpan elapsed, string originalPath, string result, bool pathChanged) : base(elapsed)
        {
            VcsType = type.ToShortNameString();
            Path = Telemetry.AnonymizeURL(originalPath);
            Result = result;
            PathChanged = pathChanged;
        }

        /// <summary>
        /// PathChanged is sent as "1" or "0", and Path was anonymized like a URL.
        /// </summary>
        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("VcsType", VcsType), ("Path", Path), ("Result", Result), ("PathChanged", PathChanged ? "1" : "0")).CombineWith(base.ToDictionary());
    }

    class LicenseProperties : TimedProperties
    {
        private readonly string License;
        /// <summary>
        /// Reports the licence that is in force when the properties are made.
        /// </summary>
        public LicenseProperties(TimeSpan elapsed) : base(elapsed)
        {
            // Any failure while reading the licence leaves License null instead of stopping the
            // event.
            try { License = Licensing.LicenseModel.Instance?.TelemetryDescription; }
            catch (Exception) { }
        }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(("License", License)).CombineWith(base.ToDictionary());
    }
}
