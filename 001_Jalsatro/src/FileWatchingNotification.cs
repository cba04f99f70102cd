using System;

namespace Jalsatro
{
    /// <summary>
    /// Describes one file system change. OldFileName and OldFullPath are blank unless the change
    /// was a rename, so check them before use.
    /// </summary>
    public class FileWatchingNotification
    {
        /// <summary>
        /// The time of the notification.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The file or directory associated with the notification.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets the fully qualified path affected by the change.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The previous name of the file or directory associated with the notification.
        /// The property will be blank if the notification type is not Renamed.
        /// </summary>
        public string OldFileName { get; set; }

        /// <summary>
        /// The previous fully qualified path affected by the rename.
        /// The property will be blank if the notification type is not Renamed.
        /// </summary>
        public string OldFullPath { get; set; }
    }
}
