/*
 * Describes one merge tool by its name, argument template and install path patterns. It expands
 * each pattern into candidate paths and picks the first preset, in list order, whose candidate
 * exists.
 */
namespace WelraVex.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WelraVex.Extensions;

    internal class ToolPreset : IPreset
    {
        readonly List<string> _searchPaths;
        /// <summary>
        /// Each pattern yields three candidates, one per entry here. A preset with five patterns
        /// therefore probes fifteen paths.
        /// </summary>
        static readonly List<string> programFilesEnvironmentVariables = new List<string> { @"%ProgramFiles%", @"%ProgramFiles(x86)%", @"%ProgramFiles%x64" };

        /// <summary>
        ///     Creates and initialises a new instance.
        /// </summary>
        public ToolPreset() { }

        public ToolPreset(string name, string args, string searchPath)
          : this(name, args, new List<string>() { searchPath }) { }

        public ToolPreset(string name, string args, List<string> searchPaths)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Args = args ?? throw new ArgumentNullException(nameof(args));
            _searchPaths = searchPaths ?? throw new ArgumentNullException(nameof(searchPaths));
        }

        public string Name { get; init; }
        public string Args { get; init; }

        public IEnumerable<string> SearchPaths
        {
            get
            {
                foreach (var preset in _searchPaths)
                    foreach (var programFilesEnvironmentVariable in programFilesEnvironmentVariables)
                    {
                        var result = System.Environment.ExpandEnvironmentVariables(preset.Replace("%pf%", programFilesEnvironmentVariable));
                        // Where %ProgramFiles% expands to the x86 folder, the third variant
                        // becomes "...Program Files (x86)x64" and is rewritten here to the native
                        // "\Program Files".
                        result = result.Replace(@"\Program Files (x86)x64", @"\Program Files");
                        yield return result;
                    }
            }
        }

        /// <summary>
        /// Evaluation is lazy and stops at the first hit. If no preset matches, both tuple elements
        /// are null, which AutoDetectInstalled checks through path.
        /// </summary>
        public static (ToolPreset preset, string foundPath) FirstFoundPath(List<ToolPreset> presets)
          => presets.Select(preset => new
          {
              preset = preset,
              foundPath = preset.SearchPaths.FirstOrDefault(x => System.IO.File.Exists(x))
          })
          .Where(a => a.foundPath != null)
          .Select(a => (a.preset, a.foundPath)).FirstOrDefault();
    }
}
