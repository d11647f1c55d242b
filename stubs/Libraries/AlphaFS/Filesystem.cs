// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the real library reaches the file system through Win32
// P/Invoke (long paths, transactions), which does not exist here. The members the add-in calls forward to System.IO.
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    /// <summary>
    /// Only Recursive is defined here, while the library's enum has more flags, such as
    /// ContinueOnException.
    /// </summary>
    [System.Flags]
    public enum DirectoryEnumerationOptions { Recursive = 1 }

    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static void Delete(string path) => System.IO.Directory.Delete(path);
        public static void Delete(string path, bool recursive) => System.IO.Directory.Delete(path, recursive);
        public static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => System.IO.Directory.GetFiles(path, searchPattern, searchOption);
        public static string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) => System.IO.Directory.EnumerateFiles(path, searchPattern, searchOption);
        /// <summary>
        /// Every flag but Recursive is ignored, so an unreadable subfolder makes the enumeration
        /// throw, as System.IO does.
        /// </summary>
        public static IEnumerable<string> EnumerateFiles(string path, DirectoryEnumerationOptions options) =>
            System.IO.Directory.EnumerateFiles(path, "*", (options & DirectoryEnumerationOptions.Recursive) != 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }

    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static void Delete(string path) => System.IO.File.Delete(path);
        public static void SetAttributes(string path, FileAttributes fileAttributes) => System.IO.File.SetAttributes(path, fileAttributes);
        public static FileStream Create(string path, int bufferSize, FileOptions options) => System.IO.File.Create(path, bufferSize, options);
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options) =>
            new FileStream(path, mode, access, share, bufferSize, options);
    }

    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => System.IO.Path.GetFileNameWithoutExtension(path);
        public static string GetFullPath(string path) => System.IO.Path.GetFullPath(path);
        public static string GetRandomFileName() => System.IO.Path.GetRandomFileName();
    }
}
