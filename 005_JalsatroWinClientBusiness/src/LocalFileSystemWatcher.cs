/*
 * Wraps one FileSystemWatcher over a directory tree and re-raises its create, delete, change and
 * rename callbacks as FileWatchingNotification events, splitting renames into file and directory
 * cases. Callers set OnlyWatchFiles and FileFilter and subscribe to the events, then call
 * WatchDirectory. WatchDirectory attaches the internal handlers and applies the settings before it
 * turns event raising on. Each callback builds its notification through
 * BuildNotificationFromFileSystemEvent. Dispose stops raising before it detaches handlers and
 * releases the watcher.
 */
using log4net;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsatro.WinClient.Business
{
    public class LocalFileSystemWatcher : IFileSystemWatcher, IDisposable
    {
        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<FileWatchingNotification> OnFileAdded = (a) => { };
        public event Action<FileWatchingNotification> OnFileDeleted = (a) => { };
        public event Action<FileWatchingNotification> OnFileRenamed = (a) => { };
        public event Action<FileWatchingNotification> OnDirectoryRenamed = (a) => { };
        public event Action<FileWatchingNotification> OnFileModified = (a) => { };
        public event Action<FileWatchingException> OnError = (a) => { };

        private readonly FileSystemWatcher watcher;
        private ILog logger;

        public LocalFileSystemWatcher()
        {
            watcher = new FileSystemWatcher();
			// 409600 is 400 × 1024 bytes. A larger buffer lets more changes queue between
			// callbacks before the watcher reports an overflow through its Error event.
			watcher.InternalBufferSize = 409600;	// 400 KB
            logger = LogManager.GetLogger("LocalFileSystemWatcher");
        }

        /// <summary>
        /// Returns false without attaching anything for a null, empty or whitespace path. Otherwise
        /// it returns whether watching could be enabled, and the handlers stay attached even when
        /// that result is false.
        /// </summary>
        public bool WatchDirectory(string directory)
        {
            if (!string.IsNullOrWhiteSpace(directory))
            {
                watcher.Created += Created;
                watcher.Deleted += Deleted;
                watcher.Changed += Changed;
                watcher.Renamed += Renamed;
                watcher.Error += Error;

                return TryToEnableFileWatching(directory);
            }

            return false;
        }

        /// <summary>
        /// OnlyWatchFiles and FileFilter are read only here, so they take effect only if set before
        /// WatchDirectory. Setting Path to a missing or invalid directory throws ArgumentException,
        /// which becomes false. EnableRaisingEvents is set last so no event arrives under a
        /// half-applied configuration.
        /// </summary>
        private bool TryToEnableFileWatching(string directory)
        {
            try
            {
                watcher.Path = directory;
                watcher.IncludeSubdirectories = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

                if (!OnlyWatchFiles)
                {
                    // Adding DirectoryName lets directory creates, deletes and renames through;
                    // without it only file name changes are reported.
                    watcher.NotifyFilter |= NotifyFilters.DirectoryName;
                }

                if (!string.IsNullOrEmpty(FileFilter))
                {
                    watcher.Filter = FileFilter;
                }

                watcher.EnableRaisingEvents = true;

                return true;

            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public bool OnlyWatchFiles { get; set; }

        public string FileFilter { get; set; }

        /// <summary>
        /// The watcher's exception, such as a buffer overflow, is wrapped and raised as an event
        /// rather than thrown.
        /// </summary>
        private void Error(object sender, ErrorEventArgs e)
        {
            this.OnError(new FileWatchingException("An Error occurred watching files", e.GetException()));
        }

        private void Changed(object sender, FileSystemEventArgs e)
        {
            var notification = BuildNotificationFromFileSystemEvent(e);
            this.OnFileModified(notification);
        }

        /// <summary>
        /// The new full path decides which event fires: a directory goes to OnDirectoryRenamed,
        /// anything else is logged and goes to OnFileRenamed. Any exception, including one thrown
        /// by a subscriber, is logged as a warning and not passed on, unlike the other callbacks.
        /// </summary>
        private void Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                var notification = BuildNotificationFromFileSystemEvent(e);

                if (e.FullPath.IsDirectory())
                {
                    this.OnDirectoryRenamed(notification);
                }
                else
                {
                    logger.InfoFormat("***RENAMED***: {0} to {1}", notification.OldFullPath, notification.FilePath);
                    logger.InfoFormat("***SENDER***: {0}", sender.GetType());

                    this.OnFileRenamed(notification);
                }
            }
            catch (Exception e1)
            {
                logger.Warn("Renamed file could not be accessed.", e1);
            }
        }

        private void Deleted(object sender, FileSystemEventArgs e)
        {
            var notification = BuildNotificationFromFileSystemEvent(e);
            this.OnFileDeleted(notification);
        }

        private void Created(object sender, FileSystemEventArgs e)
        {
            var notification = BuildNotificationFromFileSystemEvent(e);
            this.OnFileAdded(notification);
        }

        /// <summary>
        /// Returns null rather than an empty sequence when the directory does not exist; otherwise
        /// it lists matching files in all subdirectories.
        /// </summary>
        public IEnumerable<string> GetContainedFiles(string directory, string searchPattern)
        {
            return !Directory.Exists(directory) ? null : Directory.GetFiles(directory, searchPattern, SearchOption.AllDirectories);
        }

        public bool IsDirectory(string filePath)
        {
            return filePath.IsDirectory();
        }

        /// <summary>
        /// Timestamp is the local time the notification is built, not the time of the change. Old
        /// name and path are filled only for RenamedEventArgs, so they stay unset for creates,
        /// deletes and changes.
        /// </summary>
        private FileWatchingNotification BuildNotificationFromFileSystemEvent(FileSystemEventArgs e)
        {
            var notification = new FileWatchingNotification();
            notification.FileName = e.Name;
            notification.FilePath = e.FullPath;
            notification.Timestamp = DateTime.Now;

            var renamedE = e as RenamedEventArgs;

            if (renamedE != null)
            {
                notification.OldFileName = renamedE.OldName;
                notification.OldFullPath = renamedE.OldFullPath;
            }

            return notification;
        }

        private FileWatchingNotification BuildNotificationFromFileInfo(FileInfo info)
        {
            var notification = new FileWatchingNotification();
            notification.FileName = info.Name;
            notification.FilePath = info.FullName;
            notification.Timestamp = DateTime.Now;
            return notification;
        }

        public void Dispose()
        {
            if (watcher != null)
            {
                this.watcher.EnableRaisingEvents = false;
                this.watcher.Created -= Created;
                this.watcher.Deleted -= Deleted;
                this.watcher.Changed -= Changed;
                this.watcher.Error -= Error;
                this.watcher.Dispose();
            }
        }
    }
}
