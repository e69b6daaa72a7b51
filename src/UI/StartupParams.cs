using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Flasher.UI
{
    public class StartupParams
    {
        private const string VerboseArg = "--verbose";
        // A run of exactly 40 hex digits; a browser may add " (1)" and the like after it.
        private static readonly Regex FarmHashRegex = new Regex("(?<![0-9a-fA-F])[0-9a-fA-F]{40}(?![0-9a-fA-F])");

        public string? FarmHash { get; set; }

        public bool IsVerbose { get; set; }

        /// <summary>
        /// executablePath is the assembly's code base, a file:/// URI; only its file name is searched.
        /// </summary>
        public static StartupParams FromCommandLineArgs(string executablePath, string[] args)
        {
            string fileName = Uri.UnescapeDataString(executablePath.Substring(executablePath.LastIndexOfAny(new[] { '/', '\\' }) + 1));
            Match match = FarmHashRegex.Match(fileName);

            return new StartupParams
            {
                FarmHash = match.Success ? match.Value : null,
                IsVerbose = args.Contains(VerboseArg)
            };
        }

        public override string ToString() => $"FarmHash={FarmHash ?? "(none)"}, IsVerbose={IsVerbose}";
    }
}
