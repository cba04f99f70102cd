/*
 * Disposable directory watcher. It reports file additions, deletions, changes and renames, plus
 * directory renames, through events, and errors through OnError. It can also list the files in a
 * directory by search pattern and tell directories from files, with OnlyWatchFiles and FileFilter
 * as settable options.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Interfaces
{
    public interface IFileSystemWatcher : IDisposable
    {
        bool WatchDirectory(string directory);
        event Action<FileWatchingNotification> OnFileAdded;
        event Action<FileWatchingNotification> OnFileDeleted;
        event Action<FileWatchingNotification> OnFileModified;
        event Action<FileWatchingException> OnError;
        event Action<FileWatchingNotification> OnFileRenamed;
        event Action<FileWatchingNotification> OnDirectoryRenamed;
        IEnumerable<string> GetContainedFiles(String directory, String searchPattern);
        Boolean IsDirectory(String filePath);
        Boolean OnlyWatchFiles { get; set; }
        String FileFilter { get; set; }
    }
}
