namespace Jalsatro.Applications
{
    public class ApplicationQuirks
    {
        /// <summary>
        /// Set for Ableton, where several sessions in one folder are treated as one project.
        /// </summary>
        public bool MultipleSessionsInFolderAreSameProject { get; internal set; }
    }
}
