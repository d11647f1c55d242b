/*
 * Runs an external diff/merge program over a repository script and a database script and returns
 * the merged text. A fixed list of presets supplies command-line templates and candidate install
 * paths. AutoDetectInstalled stores the first preset found in the settings. IsConfigured and
 * IsFound check the stored path and can prompt the user to open settings. MergeAsync writes both
 * scripts to temporary .sql files, fills in the template, waits for the program to exit, reads the
 * result and deletes the temporary files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Telemetry;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// See: http://vsdiffmerge.codeplex.com and http://www.sourcegear.com/diffmerge/help/diffmerge_external_tools.html
    /// </summary>
    internal static class MergeTool
    {
        /// <summary>
        /// Order matters: auto-detection takes the first preset with an existing file. In the
        /// templates, %1 is the repository temp file, %2 the database temp file, %name1/%name2 the
        /// pane titles and %out the merged output file. %pf% is expanded by ToolPreset. A template
        /// without %out makes MergeAsync read the result back from the %2 file, so the tool must
        /// save into it.
        /// </summary>
        public static readonly System.Collections.Generic.List<ToolPreset> presets = new System.Collections.Generic.List<ToolPreset>
        {
            new ToolPreset(
              name: "WinMerge",
              args: "/u /e /dl \"%name1\" /dr \"%name2 (merged)\" /wl \"%1\" \"%2\" /o \"%out\" /fr",
              searchPath: @"%pf%\WinMerge\WinMergeU.exe"),
            new ToolPreset(
              name: "KDiff3",
              args: " --cs \"EscapeKeyQuits=1\" --L1 \"%name1\" --L2 \"%name2\" \"%1\" \"%2\" -o \"%out\"",
              searchPath: @"%pf%\kdiff3\kdiff3.exe"),
            new ToolPreset(
              name: "Beyond Compare",
              args: "\"%1\" \"%2\" /lefttitle=\"%name1\" /righttitle=\"%name2\" /mergeoutput=\"%out\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%pf%\Beyond Compare 4\bcomp.exe",
                                                                        @"%pf%\bcompare3\bcomp.exe",
                                                                        @"%pf%\Beyond Compare 3\bcomp.exe",
                                                                        @"%pf%\Beyond Compare 2\bcomp.exe",
                                                                        @"%pf%\Beyond Compare\bcomp.exe" }),
            new ToolPreset(
              name: "Meld",
              args: "--label \"%name1\" \"%1\" --label \"%name2\" \"%2\" --output \"%out\"",
              searchPath: @"%pf%\meld\meld.exe"),
            new ToolPreset(
              name: "Araxis Merge",
              args: "/wait /title1:\"%name1\" /title2:\"%name2\" \"%1\" \"%2\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%LocalAppData%\Apps\Araxis\Araxis Merge\compare.exe",
                                                                        @"%pf%\Araxis\Araxis Merge\compare.exe" }),
            new ToolPreset(
              name: "Code Compare",
              args: "/TT=\"%name1\" /MT=\"%name2\" /TF \"%1\" /MF \"%2\" /RF \"%out\" /2",
              searchPath: @"%pf%\Devart\Code Compare\codemerge.exe"),
            new ToolPreset(
              name: "DiffMerge",
              args: "-t1=\"%name1\" -t2=\"%name2\" \"%1\" \"%2\"",
              searchPath: @"%pf%\SourceGear\Common\DiffMerge\sgdm.exe"),
            // No output file possible, when using the /diff switch
            // See https://docs.microsoft.com/en-us/visualstudio/ide/reference/diff-merge-dialog-box?view=vs-2019
            new ToolPreset(
              name: "Visual Studio",
              args: "/m \"%1\" \"%2\" \"%2\" \"%out\" \"%name1\" \"%name2\" \"Base\" \"Merged\"",
              searchPaths: new System.Collections.Generic.List<string>
              {
                @"%pf%\Microsoft Visual Studio\2019\Enterprise\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                @"%pf%\Microsoft Visual Studio\2019\Professional\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                @"%pf%\Microsoft Visual Studio\2019\Community\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                @"%pf%\Microsoft Visual Studio\2017\Enterprise\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                @"%pf%\Microsoft Visual Studio\2017\Professional\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
                @"%pf%\Microsoft Visual Studio\2017\Community\Common7\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\vsDiffMerge.exe",
              }),
        };
        /// <summary>
        /// Default pane titles, used when a caller passes no leftName or rightName to MergeAsync.
        /// </summary>
        private const string LeftName = "Repository";
        private const string RightName = "Database";
        /// <summary>
        /// This template contains %out, so a merge using it reads its result from the separate
        /// output file.
        /// </summary>
        public const string DEFAULT_ARGS = "\"%1\" \"%2\" -o \"%out\"";

        /// <summary>
        /// Returns false both when nothing is found and when probing throws. The exception is
        /// logged rather than rethrown.
        /// </summary>
        public static bool AutoDetectInstalled()
        {
            try
            {
                var (preset, path) = ToolPreset.FirstFoundPath(presets);
                if (path == null)
                    return false;
                // The path and the arguments are replaced together, so the stored template always
                // matches the stored executable.
                Settings.CurrentSettings.MergeToolPath = path;
                Settings.CurrentSettings.MergeToolArgs = preset.Args;
                Settings.Save();
                return true;
            }
            catch (Exception ex)
            {
                ex.Log($"{nameof(MergeTool)}.{nameof(AutoDetectInstalled)}");
                return false;
            }
        }

        /// <summary>
        /// The inner IsConfigured() call uses the defaults, so it never prompts again. The return
        /// value is read after the dialog, so a path entered in the settings form counts. A path of
        /// "*" counts as not configured.
        /// </summary>
        public static bool IsConfigured(bool prompt = false, IWin32Window parentWindow = null)
        {
            if (prompt && !IsConfigured())
                if (MessageBox.Show("No merge tool configured in settings.  Go there now?", "Merge Tool Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeToolPromptYes);
                    new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeToolPromptNo);
                }
            return !string.IsNullOrWhiteSpace(Settings.CurrentSettings.MergeToolPath) && Settings.CurrentSettings.MergeToolPath != "*";
        }

        public static bool IsFound(bool prompt = false, IWin32Window parentWindow = null)
        {
            // The prompt appears only when a path is configured but missing on disk. IsConfigured
            // with prompt may already have shown its own dialog.
            if (prompt && IsConfigured(prompt, parentWindow) && !IsFound())
            {
                if (MessageBox.Show("Merge tool file not found.  Check settings now?", "Merge Tool Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeToolPromptYes);
                else
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.MergeToolPromptNo);
                new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
            }
            return File.Exists(Settings.CurrentSettings.MergeToolPath);
        }

        private enum MergeMode { OutputFileWrite, DatabaseFileOverwrite }

        public static async Task<string> MergeAsync(
          string scriptInRepo,
          string scriptInDB,
          IWin32Window parentWindow,
          CancellationToken cancellationToken,
          IProgress<ProgressLog> progress = null,
          string leftName = LeftName,
          string rightName = RightName)
        {
            // A null repository script means there is nothing to merge against.
            if (scriptInRepo == null)
                throw new Exception("Object is not present in repository. Has it been committed?");

            // Detection probes the file system on a worker thread. Its result is not checked here,
            // because IsFound below decides.
            if (!IsConfigured())
            {
                progress?.Preparing("Autodetecting merge tool...");
                await Task.Run(() => AutoDetectInstalled());
            }

            // A missing tool ends the merge as a cancellation, even after the user was prompted.
            if (!IsFound(prompt: true, parentWindow: parentWindow))
                throw new OperationCanceledException();

            // Each call reserves a distinct empty .sql file. The merged file is reserved even in
            // overwrite mode and is deleted with the others.
            var tempFileRepo = GetTempFileName("sql");
            var tempFileDB = GetTempFileName("sql");
            var tempFileMerged = GetTempFileName("sql");
            var mergeMode = MergeMode.DatabaseFileOverwrite;
            // Example: "\"%1\" \"%2\" -o \"%out\"" becomes "\"...\\a.sql\" \"...\\b.sql\" -o
            // \"%out\"" here, and %out is filled in below only when the template asks for it.
            var args = Settings.CurrentSettings.MergeToolArgs.Replace("%1", tempFileRepo).Replace("%2", tempFileDB).Replace("%name1", leftName).Replace("%name2", rightName);
            // The mode is decided on the raw setting, so a title substituted into args cannot
            // switch it.
            if (Settings.CurrentSettings.MergeToolArgs.Contains("%out"))
            {
                mergeMode = MergeMode.OutputFileWrite;
                args = args.Replace("%out", tempFileMerged);
            }
            // Both inputs must be on disk before the process starts.
            await scriptInRepo.WriteAllTextAsync(tempFileRepo);
            await scriptInDB.WriteAllTextAsync(tempFileDB);

            return await Task.Run(() =>
            {
                progress?.Report("Launching merge tool", MessageType.Sending);
                using (var mergeToolProcess = Process.Start(new ProcessStartInfo(Settings.CurrentSettings.MergeToolPath, args)))
                {
                    progress?.Info("Waiting for merge tool to be closed");
                    // This blocks a pool thread until the user closes the tool. Cancellation is
                    // checked only after that.
                    mergeToolProcess.WaitForExit();
                }

                cancellationToken.ThrowIfCancellationRequested();

                progress.Report("Loading merge tool output", MessageType.Reading);
                // With %out the result is the separate output file. Otherwise it is whatever the
                // tool saved back over the database copy.
                string mergedScript = mergeMode switch
                {
                    MergeMode.OutputFileWrite => File.ReadAllText(tempFileMerged),
                    MergeMode.DatabaseFileOverwrite => File.ReadAllText(tempFileDB),
                    _ => throw new NotImplementedException($"Merge mode {mergeMode} not implemented"),
                };
                File.Delete(tempFileRepo);
                File.Delete(tempFileDB);
                File.Delete(tempFileMerged);

                // Both checks set Data["IsWarning"] so callers can treat these outcomes as
                // warnings rather than failures.
                if (mergeMode == MergeMode.OutputFileWrite && string.IsNullOrEmpty(mergedScript))
                    throw new Exception("Merge output file is empty. Did you save before closing the merge tool?") { Data = { { "IsWarning", true } } };

                // In overwrite mode, an unchanged database file means the user saved nothing.
                if (mergeMode == MergeMode.DatabaseFileOverwrite && mergedScript == scriptInDB)
                    throw new Exception("Merged database script is unchanged") { Data = { { "IsWarning", true } } };

                return mergedScript;
            }, cancellationToken).AbortOnCancellation(cancellationToken);
        }

        /// <summary>
        /// Takes a unique .tmp name, deletes it and reserves the same name with the wanted
        /// extension through CreateNew, which fails if that file already exists. The filter counts
        /// each IOException: the first nine are retried and the tenth is wrapped and thrown, so at
        /// most ten attempts are made.
        /// </summary>
        public static string GetTempFileName(string extension)
        {
            var tryCount = 0;
            const int MaxTryCount = 10;
            while (true)
                try
                {
                    // Slightly based on http://stackoverflow.com/a/3375842
                    var path = System.IO.Path.GetTempFileName();
                    File.Delete(path);
                    var appendedExtensionPath = System.IO.Path.ChangeExtension(path, extension); // Tool needs proper extension to recognize file.
                    // Disposing the stream at once leaves an empty file that holds the name for
                    // the caller.
                    using (new FileStream(appendedExtensionPath, FileMode.CreateNew))
                        return appendedExtensionPath;
                }
                catch (System.IO.IOException ex) when (++tryCount < MaxTryCount) // Allow: File already exists (since it checks the .tmp and not the .sql file above)
                {
                    continue;
                }
                catch (System.IO.IOException ex)
                {
                    throw new System.IO.IOException("No unique temporary file name is available.", ex);
                }
        }
        /// <summary>
        /// Generates the database script only when it is missing and smo is supplied. It then
        /// merges with the repository script on the left and the database script on the right,
        /// under the default titles.
        /// </summary>
        public static async Task<string> MergeAsync(
          VCSFile vcsFile,
          CancellationToken cancellationToken,
          SMOOperations smo = null,
          IProgress<ProgressLog> progress = null,
          IWin32Window parentWindow = null)
        {
            if (vcsFile.ThrowIfNull(nameof(vcsFile)).Data.Script == null && smo != null)
            {
                progress?.Preparing("Generating script");
                vcsFile.Data.GenerateScript(smo);
            }
            return await MergeAsync(await vcsFile.GetRepoScriptAsync(), vcsFile.Data.Script, parentWindow, cancellationToken, progress);
        }
    }
}
