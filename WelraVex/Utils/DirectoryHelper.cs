namespace WelraVex.Utils
{
    using Directory = Alphaleonis.Win32.Filesystem.Directory;
    using File = Alphaleonis.Win32.Filesystem.File;
    using Path = Alphaleonis.Win32.Filesystem.Path;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    ///     http://stackoverflow.com/questions/8219174/why-is-directory-delete-recursive-not-working
    /// </summary>
    internal static class DirectoryHelper
    {
        /// <summary>
        /// Only these exception types, and types derived from them, are retried when deleting;
        /// anything else is rethrown at once.
        /// </summary>
        private static readonly Type[] whitelist =
        {
          typeof(IOException),
          typeof(UnauthorizedAccessException)
        };

        /// <summary>
        /// A missing directory is logged and ignored. An existing one must pass the guard below
        /// before anything is touched.
        /// </summary>
        public static void DeleteDirectory(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                ("Directory '" + directoryPath + "' is missing and can't be removed.").LogDebug();
                return;
            }

            // Just to be safe
            if (directoryPath.Length < 20
              || !directoryPath.Contains("WelraVex"))
                throw new ArgumentException("Target directory safeguard tripped. Fix target directory and try again.");

            // Remove any read-only attributes from files
            NormalizeAttributes(directoryPath);

            // Try to delete the directory (5 attempts, 16ms increasing exponentially)
            DeleteDirectory(directoryPath, 5, 16, 2);
        }

        /// <summary>
        ///     Resets the attribute to Normal on all files within the given folder and its subfolders.
        ///     Fixes "UnauthorizedAccessException: Access to the path ... is denied"
        ///     won't be able to delete files with read-only set
        /// </summary>
        /// <param name="directoryPath"></param>
        private static void NormalizeAttributes(string directoryPath)
        {
            // Both lists are read before any attributes change; the subfolders are then walked
            // depth-first.
            var filePaths = Directory.GetFiles(directoryPath);
            var subdirectoryPaths = Directory.GetDirectories(directoryPath);

            foreach (var filePath in filePaths)
                try
                {
                    // Per-file failures of the whitelisted types are only logged, so one locked
                    // file does not stop normalisation of the rest.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                }
                catch (Exception ex) { DeleteDirectoryHandleException(ex); }

            foreach (var subdirectoryPath in subdirectoryPaths)
                NormalizeAttributes(subdirectoryPath);

            try
            {
                // The folder's own read-only flag is cleared last, after its contents.
                File.SetAttributes(directoryPath, FileAttributes.Normal);
            }
            catch (Exception ex) { DeleteDirectoryHandleException(ex); }
        }

        /// <summary>
        ///     https://mirror.codeplex.com/downloads/get/891715#file2891715
        /// </summary>
        /// <param name="directoryPath"></param>
        private static void DeleteDirectory(string directoryPath, int maxAttempts, int initialTimeout, int timeoutFactor)
        {
            // Waits between failed attempts are 16, 32, 64 and 128 ms for the defaults of 5
            // attempts, 16 ms and factor 2. There is no wait after the last attempt.
            for (var attempts = 1; attempts <= maxAttempts; attempts++)
                try
                {
                    Directory.Delete(directoryPath, true);
                    break;
                }
                catch (Exception ex)
                {
                    var caughtExceptionType = ex.GetType();

                    // If this exception is not white-listed as recoverable, let it go.
                    if (!whitelist.Any(knownExceptionType => knownExceptionType.GetTypeInfo().IsAssignableFrom(caughtExceptionType)))
                        // EXAMPLE: Access to the path is denied.
                        throw;

                    // After the last failed attempt, the error is only logged at debug level and
                    // not thrown, so the caller cannot tell that deletion failed.
                    if (attempts >= maxAttempts)
                        ("" +
                          // Need an empty blank line before the message
                          Environment.NewLine
                          + $"The directory '{Path.GetFullPath(directoryPath)}' could not be deleted ({maxAttempts} attempts were made) due to a {caughtExceptionType}: {ex.Message}{Environment.NewLine}"
                          + $"Most of the time, this is due to an external process accessing the files in the temporary repositories created during the test runs, and keeping a handle on the directory, thus preventing the deletion of those files.{Environment.NewLine}"
                          + $"Known and common causes include:{Environment.NewLine}"
                          + @"- Windows Search Indexer (go to the Indexing Options, in the Windows Control Panel, and exclude the AppData\Local\WelraVex folder)" + Environment.NewLine + "- Antivirus (exclude the AppData\\Local\\WelraVex folder from the paths scanned by your real-time antivirus)" + Environment.NewLine + "- TortoiseGit (change the 'Icon Overlays' settings, e.g., adding the AppData\\Local\\WelraVex to 'Exclude paths' and appending an '*' to exclude all subfolders as well)"
                        ).LogDebug();

                    else if (attempts < maxAttempts)
                        // Wait for an exponentially increasing amount of time
                        Thread.Sleep(initialTimeout * (int)Math.Pow(timeoutFactor, attempts - 1));
                }
        }

        /// <summary>
        ///     Based on https://stackoverflow.com/a/829818 - could probably use the same method above
        ///     to handle the exceptions.
        /// </summary>
        /// <param name="target_dir"></param>
        /// <returns></returns>
        public static bool DeleteDirectory2(string target_dir)
        {
            // Returns false instead of throwing when any file or folder could not be removed.
            if (string.IsNullOrEmpty(target_dir))
                throw new System.ArgumentNullException("No target directory specified");

            // Just to be safe
            if (target_dir.Length < 20
              || !target_dir.Contains("WelraVex"))
                throw new System.ArgumentException("Target directory safeguard tripped. Fix target directory and try again.");

            // Once any step fails, the result stays false; later steps still run so as much as
            // possible is removed.
            var success = true;
            try
            {
                var files = System.IO.Directory.GetFiles(target_dir);

                foreach (var file in files)
                    try
                    {
                        System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(file);
                    }
                    catch (Exception ex) { success = false; DeleteDirectoryHandleException(ex); }
            }
            catch (Exception ex) { success = false; DeleteDirectoryHandleException(ex); }

            try
            {
                var dirs = System.IO.Directory.GetDirectories(target_dir);

                foreach (var dir in dirs)
                    success = DeleteDirectory2(dir) && success;
            }
            catch (Exception ex) { success = false; DeleteDirectoryHandleException(ex); }

            try
            {
                // A non-recursive delete fails if anything was left behind, which is then logged
                // and counted as a failure.
                System.IO.Directory.Delete(target_dir, false);
            }
            catch (Exception ex) { success = false; DeleteDirectoryHandleException(ex); }

            return success;
        }
        /// <summary>
        /// Logs IOException and UnauthorizedAccessException, which covers files locked by another
        /// process. Rethrows anything else.
        /// </summary>
        private static void DeleteDirectoryHandleException(Exception ex)
        {
            if (ex is UnauthorizedAccessException || ex is IOException)
            {
                ex.Log();
                if (ex.InnerException != null)
                    ex.InnerException.Log("DeleteDirectoryHandleException Inner");
                // access is denied (because locked by another process)
            }
            // Propagate any other exception - it was unthinkable, and can't be recovered from.
            else throw ex;
        }
    }
}
