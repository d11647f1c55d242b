/*
 * Compares a repository script with a database script, either in the built-in viewer or in an
 * external tool chosen in settings. DiffAsync first auto-detects a tool from the preset list if
 * nothing is configured, then runs the IsConfigured and IsFound checks, which may prompt the user
 * and open settings. For an external tool it writes both scripts to temp files, fills the tool's
 * argument template, and runs the process on a background task that deletes the files after exit.
 * All state is shared through Settings.CurrentSettings: UseInternalDiffViewer, DiffViewerPath and
 * DiffViewerArgs. The VCSFile overload prepares the database script and then calls the string
 * overload.
 */
using System;
using System.Diagnostics;
using System.IO;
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
    /// Apart from the preset list, nothing is stored here; every call reads
    /// Settings.CurrentSettings again, so changes made in the settings form apply to the next check
    /// or launch.
    /// </summary>
    internal static class DiffViewer
    {
        /// <summary>
        /// Diff-only presets take no %out argument, and the tool's exit is awaited only so its temp
        /// files can be deleted.
        /// </summary>
        public static readonly System.Collections.Generic.List<ToolPreset> presets = new System.Collections.Generic.List<ToolPreset>
        {
            new ToolPreset(
              name: "WinMerge",
              args: "/u /e /dl \"%name1\" /dr \"%name2\" /wl /wr \"%1\" \"%2\"",
              searchPath: @"%pf%\WinMerge\WinMergeU.exe"),
            new ToolPreset(
              name: "KDiff3",
              args: " --cs \"EscapeKeyQuits=1\" --L1 \"%name1\" --L2 \"%name2\" \"%1\" \"%2\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%pf%\kdiff3\kdiff3.exe", // NSIS Installer
                                                                        @"%pf%\kdiff3\bin\kdiff3.exe" }), // Zip Archive
            new ToolPreset(
              name: "Beyond Compare",
              args: "\"%1\" \"%2\" /lefttitle=\"%name1\" /righttitle=\"%name2\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%pf%\Beyond Compare 4\bcomp.exe",
                                                                        @"%pf%\Beyond Compare 3\bcomp.exe",
                                                                        @"%pf%\bcompare3\bcomp.exe",
                                                                        @"%pf%\Beyond Compare 2\bcomp.exe",
                                                                        @"%pf%\Beyond Compare\bcomp.exe" }),
            new ToolPreset(
              name: "Meld",
              args: "--label \"%name1\" \"%1\" --label \"%name2\" \"%2\"",
              searchPath: @"%pf%\meld\meld.exe"),
            new ToolPreset(
              name: "Araxis Merge",
              args: "/2 /title1:\"%name1\" /title2:\"%name2\" \"%1\" \"%2\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%LocalAppData%\Apps\Araxis\Araxis Merge\compare.exe",
                                                                        @"%pf%\Araxis\Araxis Merge\compare.exe" }),
            new ToolPreset(
              name: "Code Compare",
              args: "/T1=\"%name1\" /T2=\"%name2\" \"%1\" \"%2\"",
              searchPath: @"%pf%\Devart\Code Compare\codecompare.exe"),
            new ToolPreset(
              name: "DiffMerge",
              args: "-t1=\"%name1\" -t2=\"%name2\" -ro2 \"%1\" \"%2\"",
              searchPath: @"%pf%\SourceGear\Common\DiffMerge\sgdm.exe"),
            new ToolPreset(
              name: "Visual Studio Code",
              args: "--diff --wait \"%1\" \"%2\"",
              searchPaths: new System.Collections.Generic.List<string>{ @"%LocalAppData%\Programs\Microsoft VS Code\code.exe",
                                                                        @"%pf%\Microsoft VS Code\code.exe" }),
            new ToolPreset(
              name: "Visual Studio",
              args: "\"%1\" \"%2\" \"%name1\" \"%name2\" /t",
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
        /// Template for a viewer without a preset; %1 and %2 are the repository and database temp
        /// files.
        /// </summary>
        public const string DEFAULT_ARGS = "\"%1\" \"%2\"";

        /// <summary>
        /// When no external viewer is found, detection switches to the built-in viewer and still
        /// reports success.
        /// </summary>
        public static bool AutoDetectInstalled()
        {
            try
            {
                // The presets are passed in their listed order; a null path in the returned pair
                // means no preset's executable was found.
                var (preset, path) = ToolPreset.FirstFoundPath(presets);
                if (path == null)
                {
                    Settings.CurrentSettings.UseInternalDiffViewer = true;
                    Settings.Save();
                    return true;
                }
                Settings.CurrentSettings.DiffViewerPath = path;
                // The preset's argument template is saved together with its path, so the %1, %2,
                // %name1 and %name2 tokens use the syntax that tool expects.
                Settings.CurrentSettings.DiffViewerArgs = preset.Args;
                Settings.Save();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, for example from Settings.Save, is logged and returned as false.
                // DiffAsync ignores that result and relies on the IsFound check that follows.
                ex.Log($"{nameof(DiffViewer)}.{nameof(AutoDetectInstalled)}");
                return false;
            }
        }

        public static bool IsConfigured(bool prompt = false, IWin32Window parentWindow = null)
        {
            // IsConfigured() is called without prompt here, so it does not recurse into the
            // dialog. The else belongs to the inner if, so it logs only a No answer. The return
            // below reads the settings again after the dialog, so a path chosen there counts. A
            // path of "*" is treated as not configured.
            if (prompt && !IsConfigured())
                if (MessageBox.Show("No diff viewer configured in settings.  Go there now?", "Diff Viewer Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffToolPromptYes);
                    // The settings form is modal, so the method only continues after the user
                    // closes it.
                    new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
                }
                else
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffToolPromptNo);
                }
            // Choosing the built-in viewer counts as configured, even without a path.
            return Settings.CurrentSettings.UseInternalDiffViewer || (!string.IsNullOrWhiteSpace(Settings.CurrentSettings.DiffViewerPath) && Settings.CurrentSettings.DiffViewerPath != "*");
        }

        /// <summary>
        /// With prompt set, IsConfigured runs first and may show its own dialog. The not-found
        /// dialog appears only when a viewer is configured but its file is missing. Without prompt,
        /// neither check nor dialog runs.
        /// </summary>
        public static bool IsFound(bool prompt = false, IWin32Window parentWindow = null)
        {
            // Unlike MergeTool.IsFound, this opens settings only when the user answers Yes.
            if (prompt && IsConfigured(prompt, parentWindow) && !IsFound())
            {
                if (MessageBox.Show("Diff viewer file not found.  Check settings now?", "Diff Viewer Configuration Needed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffToolPromptYes);
                    new GlobalSettingsForm(2).ShowDialogWithinSsms(parentWindow);
                }
                else
                    Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.DiffToolPromptNo);
            }
            // File.Exists returns false for a null or empty path, so an unset path reads as not
            // found.
            return Settings.CurrentSettings.UseInternalDiffViewer || File.Exists(Settings.CurrentSettings.DiffViewerPath);
        }

        /// <summary>
        /// Returns as soon as the external viewer is launched; it does not wait for the viewer to
        /// close.
        /// </summary>
        public static async Task DiffAsync(
          string scriptInRepo,
          string script,
          IWin32Window parentWindow = null,
          IProgress<ProgressLog> progress = null,
          string leftName = "Repository",
          string rightName = "Database")
        {
            // Auto-detection runs only when nothing is configured. A configured path that no
            // longer exists is not detected again; the IsFound prompt handles that case.
            if (!IsConfigured())
            {
                progress?.Preparing("Autodetecting diff viewer...");
                // Probing install paths and saving settings run off the calling thread. The
                // success flag is discarded.
                await Task.Run(() => AutoDetectInstalled());
            }

            // Cancellation rather than an error signals that no viewer is available, for example
            // when the user answers No to a prompt.
            if (!IsFound(prompt: true, parentWindow: parentWindow))
                throw new OperationCanceledException();

            // Both temp files are reserved even when the built-in viewer is used. In that case
            // they are never written or deleted.
            var tempFileOld = MergeTool.GetTempFileName("sql");
            var tempFileNew = MergeTool.GetTempFileName("sql");

            // This is read after the prompts above, so a switch to the built-in viewer made in
            // settings takes effect at once.
            if (Settings.CurrentSettings.UseInternalDiffViewer)
            {
                // The built-in viewer takes the scripts directly and is modal to parentWindow.
                new InternalDiffViewer(leftName, scriptInRepo, rightName, script).ShowDialog(parentWindow);
                // ShowDialog blocks until the viewer closes, so in this branch the method returns
                // only after the user is done, unlike the external branch.
                return;
            }

            // Both files are written before the process starts, so the tool opens complete files.
            // Write failures reach the caller, because this part is still awaited.
            await scriptInRepo.WriteAllTextAsync(tempFileOld);
            await script.WriteAllTextAsync(tempFileNew);

            // Runs detached so the caller is not blocked while the viewer is open; the temp files
            // are deleted only after the viewer process exits.
            Task.Run(() =>
            {
                // Same token order as in MergeAsync: %1 and %2 are replaced before the %name
                // tokens.
                var args = Settings.CurrentSettings.DiffViewerArgs.Replace("%1", tempFileOld).Replace("%2", tempFileNew).Replace("%name1", leftName).Replace("%name2", rightName);
                // No quoting is added here; the template supplies it, as DEFAULT_ARGS does with
                // "\"%1\" \"%2\"", so paths with spaces stay one argument.
                var startInfo = new ProcessStartInfo(Settings.CurrentSettings.DiffViewerPath, args);
                progress?.Report("Launching diff tool", MessageType.Sending);
                using (var mergeToolProcess = Process.Start(startInfo))
                    mergeToolProcess.WaitForExit();

                // The files are removed only once the process ends. This is why the Visual Studio
                // Code preset passes --wait, which keeps its process alive until the diff is
                // closed.
                File.Delete(tempFileOld);
                File.Delete(tempFileNew);

            }).FireAndForget();
        }
        /// <summary>
        /// Generates the database script through SMO only when it is missing and smo is given.
        /// </summary>
        public static async Task DiffAsync(
          VCSFile vcsFile,
          SMOOperations smo = null,
          IProgress<ProgressLog> progress = null,
          IWin32Window parentWindow = null)
        {
            // If there is no script and no smo is given, a null script is passed on as the
            // database side.
            if (vcsFile.ThrowIfNull(nameof(vcsFile)).Data.Script == null && smo != null)
            {
                progress?.Preparing("Generating script");
                // Generation runs synchronously on the caller's thread before anything is awaited.
                vcsFile.Data.GenerateScript(smo);
            }
            // The repository script is loaded first. The default side names "Repository" and
            // "Database" apply, because none are passed.
            await DiffAsync(await vcsFile.GetRepoScriptAsync(), vcsFile.Data.Script, parentWindow, progress);
        }
    }
}
