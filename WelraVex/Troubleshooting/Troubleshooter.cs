/*
 * Runs a fixed sequence of troubleshooting modules against a State and collects their outcomes.
 * Troubleshoot builds fresh module instances for the state, skips those whose IsSupported is
 * false, and awaits Execute on the rest in order. It logs a telemetry event per module plus one
 * for the whole run. A Success ends the run at once, Suggestion results are gathered, and any
 * other resolution is only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Telemetry;

namespace WelraVex.Troubleshooting
{
    record TroubleshootingResolution(
        Resolution Resolution,
        string Message = null,
        List<TroubleshootingResolution.Option> Options = null)
    {
        public record Option(
            string Title,
            string Description,
            Func<Task<DialogResult>> Operation)
        {
            public Option(string Title, Func<Task<DialogResult>> Operation) : this(Title, null, Operation) { }
            public Option(string Title, Func<DialogResult> Operation) : this(Title, null, Operation) { }
            /// <summary>
            /// The synchronous delegate runs only when Operation is invoked, and because the
            /// wrapper is not async, an exception from it is thrown directly rather than returned
            /// as a faulted task.
            /// </summary>
            public Option(string Title, string Description, Func<DialogResult> Operation) : this(Title, Description, () => Task.FromResult(Operation())) { }
        }
    }

    static class TroubleshootingExtensions
    {
        public static TroubleshootingResolution Report(this Resolution resolution, TroubleshootingResolution.Option option, string message = null) =>
            new(resolution, message, new List<TroubleshootingResolution.Option> { option });
        public static TroubleshootingResolution Report(this Resolution resolution, string message = null, List<TroubleshootingResolution.Option> options = null) =>
            new(resolution, message, options);
    }

    static class Troubleshooter
    {
        /// <summary>
        /// Order matters: modules run in this sequence, so an earlier Success prevents later
        /// modules from running.
        /// </summary>
        private static List<IModule<State, TroubleshootingResolution>> TroubleshootingModules(State state) => new()
        {
            new GitHubTroubleshooter(),
            new GitBranchMissingTroubleshooter(),
            new KbSearchTroubleshooter(state),
            new UpdateCheckTroubleshooter(),
            new ContactSupportTroubleshooter(),
        };

        public static async Task<List<TroubleshootingResolution>> Troubleshoot(this State state, System.Threading.CancellationToken cancellationToken)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsStart, state.ErrorMessage);

            List<TroubleshootingResolution> suggestions = new List<TroubleshootingResolution>();

            foreach (var troubleshooter in TroubleshootingModules(state))
            {
                // A throwing module, including one returning null, is logged under its type name
                // and the loop moves on to the next one.
                try
                {
                    if (!troubleshooter.IsSupported(state)) continue;

                    Stopwatch swTs = Stopwatch.StartNew();
                    // ConfigureAwait(false) lets the rest of the loop and the returned list
                    // continue on a thread-pool thread instead of the caller's context; the time
                    // logged for the module covers only Execute, not IsSupported.
                    TroubleshootingResolution result = await troubleshooter.Execute(state, cancellationToken).ConfigureAwait(false);

                    switch (result.Resolution)
                    {
                        default:
                            Telemetry.Telemetry.Log
                                (Telemetry.Telemetry.Type.TsModuleUnresolved, new TimedProperties(swTs.Elapsed, troubleshooter.GetType().Name));
                            break;

                        case Resolution.Suggestion:
                            Telemetry.Telemetry.Log
                                (Telemetry.Telemetry.Type.TsModuleSuggested, new TimedProperties(swTs.Elapsed, troubleshooter.GetType().Name));
                            suggestions.Add(result);
                            break;

                        // Earlier suggestions are discarded: the caller receives a list holding
                        // only this result.
                        case Resolution.Success:
                            Telemetry.Telemetry.Log
                                (Telemetry.Telemetry.Type.TsModuleResolved, new TimedProperties(swTs.Elapsed, troubleshooter.GetType().Name));
                            Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsSuccess, new TimedProperties(sw.Elapsed));
                            return new() { result };
                    }
                }
                catch (Exception ex) { ExceptionHandler.Log(ex, $"Troubleshooter.Troubleshoot.{troubleshooter.GetType().Name}"); }
            }

            // The token is only passed to modules, not checked between them, so here it just
            // chooses the telemetry event: with three suggestions and no cancellation,
            // TsCompletedWithSuggestions is logged with Info 3.
            if (cancellationToken.IsCancellationRequested)
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsCancel, new TimedProperties(sw.Elapsed));
            else if (suggestions.Count > 0)
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsCompletedWithSuggestions, new TimedProperties(sw.Elapsed, suggestions.Count.ToString()));
            else
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.TsFail, new TimedProperties(sw.Elapsed));

            return suggestions;
        }
    }
}
