using System;
using System.IO;
using System.IO.Compression;
using Jalsatro;
using Microsoft.Win32;

namespace BelreVel
{
    public static class Diagnostics
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// The product name of the system, e.g. "Microsoft Windows 10 Pro".
        /// </summary>
        public static string ModernOSVersion
        {
            get
            {
                var product = ReadCurrentVersion("ProductName");
                return product != null ? "Microsoft " + product : Environment.OSVersion.VersionString;
            }
        }

        /// <summary>
        /// The platform and the real version of the system, which Environment.OSVersion does not
        /// report past Windows 8.
        /// </summary>
        public static Tuple<string, string> GetModernOSVersion()
        {
            var major = ReadCurrentVersion("CurrentMajorVersionNumber");
            var version = major != null
                ? $"{major}.{ReadCurrentVersion("CurrentMinorVersionNumber")}.{ReadCurrentVersion("CurrentBuild")}"
                : Environment.OSVersion.Version.ToString();
            return Tuple.Create(Environment.OSVersion.Platform.ToString(), version);
        }

        /// <summary>
        /// Zips the log files into folder\zipName, replacing an older zip, and returns its path.
        /// </summary>
        public static string ZipLogs(string zipName, string folder)
        {
            var zipPath = Path.Combine(folder, zipName);
            File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var logFile in LogHelper.GetLogFilePaths())
                {
                    // The logs are open for writing, so each is read through a shared stream.
                    using (var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var target = zip.CreateEntry(Path.GetFileName(logFile)).Open())
                        source.CopyTo(target);
                }
            }
            return zipPath;
        }

        private static string ReadCurrentVersion(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
                return key?.GetValue(name)?.ToString();
        }
    }
}
