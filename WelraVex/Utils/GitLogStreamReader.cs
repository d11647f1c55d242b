using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelraVex.Utils
{
    /// <summary>
    /// Keeps the last entries of a log read from a stream. An entry ends with a line of asterisks,
    /// the separator ExceptionHandler.Log writes after each one; text after the last separator is
    /// one more entry. The stream is read in the constructor, so it may be closed before
    /// ReadAsString is called.
    /// </summary>
    internal class GitLogStreamReader
    {
        private readonly Queue<string> _entries = new Queue<string>();
        private readonly int _maxEntries;

        public GitLogStreamReader(StreamReader sr, int entries)
        {
            _maxEntries = entries;
            var current = new StringBuilder();
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                current.AppendLine(line);
                if (line.Length > 0 && line.Trim('*').Length == 0)
                {
                    Keep(current.ToString());
                    current.Clear();
                }
            }
            Keep(current.ToString());
        }

        private void Keep(string entry)
        {
            entry = entry.TrimStart('\r', '\n');
            if (entry.Trim().Length == 0 || _maxEntries <= 0) return;
            _entries.Enqueue(entry);
            while (_entries.Count > _maxEntries)
                _entries.Dequeue();
        }

        public string ReadAsString() => string.Concat(_entries);
    }
}
