/*
 * String extensions that read a whole file as UTF-8 text, directly or on a thread-pool task, and
 * write text to a file asynchronously. The public helpers fix the encoding to UTF-8 and forward to
 * the private overloads.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using File = Alphaleonis.Win32.Filesystem.File;

namespace WelraVex.Extensions
{
    internal static class FileExtensions
    {
        private const int DefaultBufferSize = 4096;
        private const FileOptions DefaultOptions = FileOptions.Asynchronous | FileOptions.SequentialScan;

        internal static Task<string> ReadAllTextAsync(this string path)
        {
            return ReadAllTextAsync(path, Encoding.UTF8);
        }

        internal static string ReadAllText(this string path)
        {
            return ReadAllText(path, Encoding.UTF8);
        }

        private static async Task<string> ReadAllTextAsync(this string path, Encoding encoding)
        {
            return await Task.Run(() => ReadAllText(path, encoding));
        }

        /// <summary>
        /// Rebuilds the text line by line, so each line ends with Environment.NewLine, and "a\nb"
        /// comes back as "a\r\nb\r\n". FileShare.ReadWrite lets it read a file that another process
        /// still has open for writing. A missing file throws.
        /// </summary>
        private static string ReadAllText(this string path, Encoding encoding)
        {
            using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, DefaultBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                {
                    using (StreamReader streamReader = new StreamReader(bufferedStream, encoding))
                    {
                        string line;
                        var sb = new StringBuilder();
                        while ((line = streamReader.ReadLine()) != null)
                            sb.AppendLine(line);
                        return sb.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing content; the UTF-8 writer emits a byte-order mark,
        /// and disposing the writer flushes it.
        /// </summary>
        public static async Task WriteAllTextAsync(this string text, string path)
        {
            using (var fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read, DefaultBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var bs = new BufferedStream(fs, 65536))
            using (var writer = new StreamWriter(bs, Encoding.UTF8))
                await writer.WriteAsync(text).ConfigureAwait(continueOnCapturedContext: false);

        }
    }

}
