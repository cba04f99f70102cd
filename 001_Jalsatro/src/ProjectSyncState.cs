namespace Jalsatro
{
    /// <summary>
    /// Describes how the local copy relates to the server copy, including one-sided and
    /// both-changed cases.
    /// </summary>
    public enum ProjectSyncState
    {
        None,
        LocalOnly,
        SyncedWithServer,
        LocalVersionChanged,
        ServerVersionChanged,
        LocalAndServerChanged,
        ServerOnly,
        /// <summary>
        /// Known only from settings; there are no local files.
        /// </summary>
        Unknown,
        UpdatedFromBackup,
        Deleted,
        Downloading,
        Uploading,
        DownloadRestartRequired
    }
}
