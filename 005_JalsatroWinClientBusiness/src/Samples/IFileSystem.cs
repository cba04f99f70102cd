/*
 * Abstracts file system access: listing files by pattern and subfolders, checking folder hidden
 * status, and attempting a read.
 */
using System.Collections.Generic;

namespace Jalsatro.WinClient.Business.Samples
{
    public interface IFileSystem
    {
        void TryFileRead(string s);
        IEnumerable<string> GetDirectoryFiles(string path, string pattern, bool all = false);
        IEnumerable<string> GetDirectoryFolders(string path);
        bool IsFolderHidden(string folder);
    }
}
