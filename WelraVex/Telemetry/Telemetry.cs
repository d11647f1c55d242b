/*
 * Builds string-keyed property sets for telemetry events and times named flows. Each properties
 * class extends CommonProperties and overrides ToDictionary, usually building its own pairs
 * through BuildDictionary and merging them with the base pairs via CombineWith, so Info is carried
 * by every subclass except DictionaryProperties. Performance starts a stopwatch when it is
 * constructed. It sends a Performance event through Telemetry.Log on each LogSegment call and once
 * more on Dispose, so it fits a using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelraVex.Extensions;

namespace WelraVex.Telemetry
{
    class Performance : IDisposable
    {
        private readonly string _flowName;
        private readonly Stopwatch _sw;
        private readonly int? _flowItemCount = null;
        public Performance(string flowName, int? flowItemCount = null)
        {
            _flowName = flowName;
            _sw = Stopwatch.StartNew();
            _flowItemCount = flowItemCount;
        }
        /// <summary>
        /// With no argument the compiler fills flowName with the calling member's name.
        /// </summary>
        public Performance([System.Runtime.CompilerServices.CallerMemberName] string flowName = null) : this(flowName, null) { }

        /// <summary>
        /// Dispose reports the time since the last LogSegment, not since construction, because
        /// LogSegment restarts the stopwatch: a segment logged at 2 s followed by Dispose at 5 s
        /// logs 2 s for the segment and 3 s as Complete.
        /// </summary>
        public void Dispose() => Telemetry.Log(Telemetry.Type.Performance, new PerformanceProperties(_sw.Elapsed, _flowName, "Complete", _flowItemCount));
        public void LogSegment(string segmentName, int? segmentItemCount = null)
        {
            Telemetry.Log(Telemetry.Type.Performance, new PerformanceProperties(_sw.Elapsed, _flowName, segmentName, segmentItemCount));
            _sw.Restart();
        }
    }

    class CommonProperties : IProperties
    {
        public CommonProperties(string info = null) { Info = info; }

        public string Info { get; set; }
        public virtual IDictionary<string, string> ToDictionary() { return BuildDictionary(("Info", Info?.ToString())); }

        /// <summary>
        /// Pairs whose value is null are dropped, so an unset Info produces no Info key; every
        /// remaining value goes through Truncate, and a key repeated within one call makes
        /// ToDictionary throw.
        /// </summary>
        protected IDictionary<string, string> BuildDictionary(params (string, string)[] param) =>
            param.Where(x => x.Item2 != null).ToDictionary(k => k.Item1, v => v.Item2.Truncate());

    }

    class ToastProperties : CommonProperties
    {
        private readonly string Name;
        private readonly string Action;
        public ToastProperties(string name, Utils.Toasts.ButtonHelper.Action_Type userAction) : this(name, userAction.ToString()) { }
        public ToastProperties(string name, string action = null) : base(null)
        {
            this.Name = name;
            this.Action = action;
        }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(
                ("Name", Name),
                ("Action", Action)
            ).CombineWith(base.ToDictionary());
    }

    class DictionaryProperties : CommonProperties
    {
        private readonly IDictionary<string, string> _dict;
        public DictionaryProperties(IDictionary<string, string> dict) : base(null) { _dict = dict; }
        /// <summary>
        /// Returns the stored dictionary itself, untruncated and without Info, so changes to the
        /// result change this object.
        /// </summary>
        public override IDictionary<string, string> ToDictionary() => _dict;
    }

    class TimedProperties : CommonProperties
    {
        private protected TimeSpan ExecTime;
        public TimedProperties(TimeSpan executionTime, string info = null) : base(info) { ExecTime = executionTime; }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(
                ("ExecTime", ExecTime.ToString()),
                ("ExecTimeRounded", ExecTime.RoundToOrderOfMagnitude().ToString())
            ).CombineWith(base.ToDictionary());
    }

    class OperationStartProperties : CommonProperties
    {
        private readonly string DBEdition, DBVersion, Server, DB;
        private readonly bool IsLocalDB;
        private readonly VCS.VersionControlSystem.VCS_Type VcsType;

        public OperationStartProperties(VCS.VersionControlSystem.VCS_Type vcsType, Database.DatabaseContext dbCtx) : base(null)
        {
            // Any failure while reading the context is swallowed: fields read before it keep their
            // values, the rest stay null and are left out of the dictionary, while IsLocalDB still
            // reports 0.
            try
            {
                DBEdition = dbCtx.ServerEdition;
                IsLocalDB = dbCtx.IsLocalDb;
                DBVersion = dbCtx.ServerVersion;
                Server = dbCtx.BaseComponentName.GetHashCode().ToString("x"); // Since not hashed by MS, do so here
                DB = dbCtx.DatabaseName.GetHashCode().ToString("x");          // Since not hashed by MS, do so here
            }
            catch (Exception) { }

            VcsType = vcsType;
        }

        public override IDictionary<string, string> ToDictionary() =>
            BuildDictionary(
                ("DBEdition", DBEdition),
                ("IsLocalDB", IsLocalDB ? "1" : "0"),
                ("DBVersion", DBVersion),
                ("Server", Server),
                ("DB", DB),
                ("VcsType", VcsType.ToShortNameString())
            ).CombineWith(base.ToDictionary());
    }
}
