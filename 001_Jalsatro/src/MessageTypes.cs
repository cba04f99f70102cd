/*
 * String keys that identify messages passed around the client, grouped by area in the comments.
 * Every value here is distinct, and receivers match on the value, not the constant's name. Because
 * these are const, the values are compiled into every caller, so after changing one, all code that
 * uses it must be rebuilt.
 */
namespace Jalsatro
{
    public static class MessageTypes
    {
        /// <summary>
        /// Application-level actions: exit, manual update, dismiss and logout.
        /// </summary>
        public const string Exit = "Exit";
        public const string ManualUpdate = "ManualUpdate";
        public const string Dismiss = "Dismiss";
        public const string Logout = "Logout";

        // Command - Message Bus
        public const string DownloadProjectComplete = "DownloadProjectComplete";
        public const string DownloadSampleComplete = "DownloadSampleComplete";
        public const string UserActionComplete = "UserActionComplete";
        public const string DownloadProjectFailed = "DownloadProjectFailed";

        /// <summary>
        /// Actions on an existing download: restart it or delete it.
        /// </summary>
        public const string DownloadRestart = "DownloadRestart";
        public const string DownloadDelete = "DownloadDelete";

        /// <summary>
        /// Requests to open the about, settings and profile views.
        /// </summary>
        public const string ShowAbout = "ShowAbout";
        public const string ShowSettings = "ShowSettings";
        public const string ShowProfile = "ShowProfile";

        // MissingSamples
        public const string MissingSamples = "MissingSamples";
        /// <summary>
        /// The value differs from the constant's name; senders and receivers match on
        /// ShowAbletonCollect.
        /// </summary>
        public const string ShowCollectInstruction = "ShowAbletonCollect";
        /// <summary>
        /// Also shorter than its name: the message value is AuthFailure.
        /// </summary>
        public const string AuthorizationFailure = "AuthFailure";

        /// <summary>
        /// The value is MissingProject, without the File suffix.
        /// </summary>
        public const string MissingProjectFile = "MissingProject";

        // Synced Projects
        public const string ShowUnsyncProjects = "ShowUnsyncProjects";
        public const string ShowIgnoredFolders = "ShowIgnoredFolders";
        public const string ShowChangeLocation = "ShowChangeLocation";

        // Transfer
        public const string AddTransferItem = "AddTransferItem";
        /// <summary>
        /// Paired with AddTransferItem; TransferRemoved below is a separate key.
        /// </summary>
        public const string RemoveTransferItem = "RemoveTransferItem";
        public const string TransferRemoved = "TransferRemoved";
        // Synced Projects
        public const string AddOutOfJalsatro = "AddOutOfJalsatro";
        /// <summary>
        /// Messages about adding items to the Jalsatro folder watcher and saving into that folder.
        /// </summary>
        public const string AddToJalsatroFileWatcher = "AddToJalsatroFileWatcher";
        public const string SaveToJalsatro = "SaveToJalsatro";
        public const string ScrollToProject = "ScrollToProject";
        public const string ShowInBrowser = "ShowInBrowser";

        // Project List Sorting
        public const string AddToSyncedProjectList = "AddToSyncedProjectList";
        /// <summary>
        /// Project-list keys for adding projects to the synced and unsynced lists and for scrolling
        /// to either list.
        /// </summary>
        public const string AddToUnSyncedProjectList = "AddToUnSyncedProjectList";
        public const string UploadFinished = "UploadFinished";
        public const string ScrollToSynced = "ScrollToSynced";
        public const string ScrollToUnsynced = "ScrollToUnsynced";
        public const string RemoveProject = "RemoveProject";

        //Transfer List
        public const string AddDownloadItem = "AddDownloadItem";
        /// <summary>
        /// Separate add keys for downloads and uploads, but only downloads have a remove key here.
        /// </summary>
        public const string AddUploadItem = "AddUploadItem";
        public const string RemoveDownloadItem = "RemoveDownloadItem";

        //Project List state
        public const string UpdateProjectSort = "UpdateProjectSort";
        /// <summary>
        /// Project-list state keys for re-sorting and refreshing the synced projects.
        /// </summary>
        public const string UpdateSyncedProjects = "UpdateSyncedProjects";

        //Serum Lease Banner
        public const string NewSerumLease = "NewSerumLease";
        /// <summary>
        /// Lease-banner keys: a new lease, fetching its plugin, and the plugin install link.
        /// </summary>
        public const string GetSerumLeasePlugin = "GetSerumLeasePlugin";
        public const string PluginLeaseInstallUrl = "PluginLeaseInstallUrl";

        // Missing plugins
        public const string MissingPlugin = "MissingPlugin";

        // Removing Serum licensing plugin
        public const string DeletePluginLicense = "DeletePluginLicense";

        // Canceling Serum Lease
        public const string LeaseCanceled = "LeaseCanceled";

        // Switching Serum Mode
        public const string GetSerumLeasePluginUpdate = "GetSerumLeasePluginUpdate";

        //Updating Serum Mode
        public const string LeasePaidOff = "LeasePaidOff";

        //Out of Jalsatro Setting change
        public const string OutOfJalsatroSettingChanged = "OutOfJalsatroChanged";

        /// <summary>
        /// Request to show the project scan view.
        /// </summary>
        public const string ShowProjectScan = "ShowProjectScan";
    }
}
