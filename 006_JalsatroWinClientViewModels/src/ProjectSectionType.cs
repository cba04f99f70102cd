namespace Jalsatro.WinClient.ViewModels
{
    /// <summary>
    /// Sort indexes of the project list sections: the synced header is 0, synced projects 1, the
    /// unsynced header 2 and unsynced projects 5.
    /// </summary>
    public static class ProjectSectionType
    {
        /// <summary>
        /// New projects saved outside the Jalsatro folder, listed first under the unsynced header.
        /// </summary>
        public const int OutOfJalsatro = 3;
    }
}
