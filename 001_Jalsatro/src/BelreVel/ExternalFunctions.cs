using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelreVel
{
    /// <summary>
    /// Starts the BelreVel utility beside the application, and builds its command lines.
    /// </summary>
    public static class ExternalFunctions
    {
        private const string UtilityName = "BelreVel.exe";

        /// <summary>
        /// Starts the utility with standard input, output and error redirected.
        /// </summary>
        public static Process CreateUtilityProcess(string args)
        {
            return Process.Start(new ProcessStartInfo(UtilityPath, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        /// <summary>
        /// Starts the utility elevated; Exited is raised when it ends.
        /// </summary>
        public static Process CreateUtilityProcessAdmin(string args)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(UtilityPath, args) { UseShellExecute = true, Verb = "runas" },
                EnableRaisingEvents = true
            };
            process.Start();
            return process;
        }

        public static string GenerateArgsEncode(string sourcePath, string encodedPath, string infoPath)
        {
            return Arguments("/encode", sourcePath, encodedPath, infoPath);
        }

        public static string GenerateArgsDecode(string encodedPath, string decodedPath)
        {
            return Arguments("/decode", encodedPath, decodedPath);
        }

        public static string GenerateArgsWatch(string rootDir, string userDir)
        {
            return Arguments("/watch", rootDir, userDir);
        }

        public static string GeneratePluginArgsScan(string rootDir)
        {
            return Arguments("/pluginscan", rootDir);
        }

        public static string GenerateProjectArgsScan(string rootDir)
        {
            return Arguments("/projectscan", rootDir);
        }

        public static string GenerateArgsProtocol(string exePath)
        {
            return Arguments("/protocols", exePath);
        }

        private static string UtilityPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UtilityName);

        /// <summary>
        /// Quotes each path; a trailing backslash is doubled so it does not escape the quote.
        /// </summary>
        private static string Arguments(string command, params string[] paths)
        {
            return command + string.Concat(paths.Select(p => " \"" + (p.EndsWith("\\") ? p + "\\" : p) + "\""));
        }
    }
}
