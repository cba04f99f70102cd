using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Jalsatro.Applications;

namespace Jalsatro.Extensions
{
    /// <summary>
    /// Path, hash and text helpers used across the client.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The path without its root, e.g. "D:\a\b" gives "a\b".
        /// </summary>
        public static string MinusRoot(this string path)
        {
            return path.Substring(path.GetPathRoot().Length);
        }

        public static string GetPathRoot(this string path)
        {
            return Path.GetPathRoot(path) ?? string.Empty;
        }

        /// <summary>
        /// "staging" gives "Staging".
        /// </summary>
        public static string ToSimplePascal(this string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
        }

        public static bool IsLongPathOfAnyForm(this string path)
        {
            return ExtendedPath.IsLongPathOfAnyForm(path);
        }

        public static string GetFullPath(this string path)
        {
            return ExtendedPath.GetFullPath(path);
        }

        public static bool FileExists(this string path)
        {
            return ExtendedPath.FileExists(path);
        }

        public static string ChangeExtension(this string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        /// <summary>
        /// Whether path is baseDir or lies below it; case and separators are ignored.
        /// </summary>
        public static bool IsSubPathOf(this string path, string baseDir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDir)) return false;
            return WithEndSeparator(path).StartsWith(WithEndSeparator(baseDir), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSubPathOfAny(this string path, IEnumerable<string> baseDirs)
        {
            return baseDirs.Any(path.IsSubPathOf);
        }

        /// <summary>
        /// Whether the relative path is the tail of the absolute one, at a folder boundary.
        /// </summary>
        public static bool RelativeMatchesAbsolute(this string relativePath, string absolutePath)
        {
            if (string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(absolutePath)) return false;
            var relative = '\\' + relativePath.Replace('/', '\\').TrimStart('\\');
            return ('\\' + absolutePath.Replace('/', '\\')).EndsWith(relative, StringComparison.OrdinalIgnoreCase);
        }

        private static string WithEndSeparator(string path)
        {
            return path.Replace('/', '\\').TrimEnd('\\') + '\\';
        }

        /// <summary>
        /// The lower-case hex MD5 of the file's content, computed now.
        /// </summary>
        public static string GetFileHashDirect(this string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = ExtendedPath.IsLongPath(path) ? ExtendedPath.OpenRead(path) : File.OpenRead(path))
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        public static Task<string> GetFileSasIdDirectAsync(string path)
        {
            return LibSasInterop.GetSasIdAsync(path);
        }

        public static string GetFileHash(this string path, bool resetCached = false)
        {
            return FileInfoCache.Instance.GetFileHash(path, resetCached);
        }

        public static Task<string> GetFileHashAsync(this string path)
        {
            return Task.Run(() => path.GetFileHash());
        }

        public static Task<string> GetFileSasIdAsync(this string path)
        {
            return FileInfoCache.Instance.GetFileSasIdAsync(path);
        }

        /// <summary>
        /// The project type for a workstation name sent by the server, e.g. "ableton" or "fl_studio".
        /// </summary>
        public static AudioProjectType AsProjectType(this string daw)
        {
            var app = ExternalProcess.AllSupportedApplications.FirstOrDefault(a =>
                string.Equals(a.ReportingIdentifier, daw, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a.NotificationIdentifier, daw, StringComparison.OrdinalIgnoreCase));
            return app?.ProjectType ?? AudioProjectType.None;
        }

        /// <summary>
        /// A transfer timeout that allows for slow links: at least leastSeconds, at 50 KB/s, and
        /// longer with each retry.
        /// </summary>
        public static int GetTimeoutSecondsForFileSize(this long size, int retryMultiplier, int leastSeconds)
        {
            return (int)Math.Max(leastSeconds, size / (50 * 1024)) * (1 + retryMultiplier);
        }

        public static void LaunchLink(this string url)
        {
            Process.Start(url);
        }

        public static void LaunchLink(this Uri uri)
        {
            uri.AbsoluteUri.LaunchLink();
        }

        public static string ToUnsecureString(this SecureString secure)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
