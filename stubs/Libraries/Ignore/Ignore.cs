// Stand-in for the `Ignore` package (gitignore matcher): its only build is netstandard2.1, which a net48 program
// cannot use. Implements the gitignore pattern rules for the calls VersionControlSystem.ApplyExclusions makes.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ignore
{
    public class Ignore
    {
        private readonly List<(Regex Regex, bool Negate, bool DirOnly)> _rules = new List<(Regex, bool, bool)>();

        /// <summary>Adds gitignore lines; blank lines and # comments are skipped, a string may hold several lines.</summary>
        public Ignore Add(IEnumerable<string> patterns)
        {
            foreach (var line in patterns.Where(p => p != null).SelectMany(p => p.Split('\n')))
            {
                var rule = Parse(line);
                if (rule.HasValue) _rules.Add(rule.Value);
            }
            return this;
        }

        /// <summary>A relative '/'-separated path is ignored when it, or one of its parent folders, matches last by a
        /// non-negated rule (a file below an ignored folder cannot be re-included). A trailing '/' marks a folder.</summary>
        public bool IsIgnored(string path)
        {
            var parts = path.Trim('/').Split('/');
            for (int i = 1; i <= parts.Length; i++)
            {
                bool isDir = i < parts.Length || path.EndsWith("/");
                var sub = string.Join("/", parts, 0, i);
                bool ignored = false;
                foreach (var r in _rules)
                    if ((!r.DirOnly || isDir) && r.Regex.IsMatch(sub)) ignored = !r.Negate;
                if (ignored) return true;
            }
            return false;
        }

        private static (Regex, bool, bool)? Parse(string line)
        {
            line = line.TrimEnd('\r');
            // Trailing spaces are dropped unless escaped with a backslash.
            int end = line.Length;
            while (end > 0 && line[end - 1] == ' ' && !(end > 1 && line[end - 2] == '\\')) end--;
            line = line.Substring(0, end);
            if (line.Length == 0 || line[0] == '#') return null;
            bool negate = line[0] == '!';
            if (negate) line = line.Substring(1);
            bool dirOnly = line.EndsWith("/");
            line = line.TrimEnd('/');
            if (line.Length == 0) return null;
            // A slash at the start or in the middle anchors the pattern to the root; otherwise it matches at any depth.
            bool anchored = line.Contains("/");
            line = line.TrimStart('/');

            var rx = new StringBuilder(anchored ? "^" : "^(?:.*/)?");
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '*' && i + 1 < line.Length && line[i + 1] == '*' && (i == 0 || line[i - 1] == '/')
                    && (i + 2 == line.Length || line[i + 2] == '/'))
                {
                    if (i + 2 == line.Length) rx.Append(i == 0 ? ".*" : ".+");  // "x/**": everything inside x
                    else { rx.Append("(?:.*/)?"); i++; }                        // "**/": zero or more folders
                    i++;
                    continue;
                }
                if (c == '*') { while (i + 1 < line.Length && line[i + 1] == '*') i++; rx.Append("[^/]*"); }
                else if (c == '?') rx.Append("[^/]");
                else if (c == '\\' && i + 1 < line.Length) rx.Append(Regex.Escape(line[++i].ToString()));
                else if (c == '[' && i + 2 <= line.Length && line.IndexOf(']', i + 2) > 0)
                {
                    int close = line.IndexOf(']', i + 2);
                    var set = line.Substring(i + 1, close - i - 1);
                    rx.Append('[').Append(set[0] == '!' ? "^" + set.Substring(1) : set).Append(']');
                    i = close;
                }
                else rx.Append(Regex.Escape(c.ToString()));
            }
            return (new Regex(rx.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), negate, dirOnly);
        }
    }
}
