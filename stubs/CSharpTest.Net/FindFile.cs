// Stand-in for CSharpTest.Net.IO.FindFile (CSharpTest.Net.Library), which is not served here.
// Only the members BelreVel calls: a managed walk of a folder tree with System.IO that reports
// each entry before its subtree, skips folders it cannot read and follows no links.
using System;
using System.IO;

namespace CSharpTest.Net.IO
{
    public class FindFile
    {
        public sealed class FileFoundEventArgs : EventArgs
        {
            private readonly FileSystemInfo _info;

            internal FileFoundEventArgs(FileSystemInfo info)
            {
                _info = info;
            }

            public string FullPath => _info.FullName;
            public string Name => _info.Name;
            /// <summary>The extension with its dot, or "" when there is none.</summary>
            public string Extension => _info.Extension;
            /// <summary>The size of a file; 0 for a folder.</summary>
            public long Length => (_info as FileInfo)?.Length ?? 0;
            public DateTime LastWriteTimeUtc => _info.LastWriteTimeUtc;
        }

        public static void AllFilesIn(string rootDirectory, Action<FileFoundEventArgs> eventHandler)
        {
            Walk(rootDirectory, eventHandler, false);
        }

        public static void AllFilesAndFoldersIn(string rootDirectory, Action<FileFoundEventArgs> eventHandler)
        {
            Walk(rootDirectory, eventHandler, true);
        }

        private static void Walk(string rootDirectory, Action<FileFoundEventArgs> eventHandler, bool includeFolders)
        {
            if (string.IsNullOrEmpty(rootDirectory))
                throw new ArgumentException("A folder is required.", nameof(rootDirectory));
            Walk(new DirectoryInfo(rootDirectory), eventHandler, includeFolders);
        }

        private static void Walk(DirectoryInfo folder, Action<FileFoundEventArgs> eventHandler, bool includeFolders)
        {
            FileSystemInfo[] entries;
            try
            {
                entries = folder.GetFileSystemInfos();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return;
            }
            foreach (var entry in entries)
            {
                var subFolder = entry as DirectoryInfo;
                if (subFolder == null || includeFolders)
                    eventHandler(new FileFoundEventArgs(entry));
                if (subFolder != null && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
                    Walk(subFolder, eventHandler, includeFolders);
            }
        }
    }
}
