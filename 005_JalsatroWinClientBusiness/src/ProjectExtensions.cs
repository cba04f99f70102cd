using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business
{
    public static class ProjectExtensions
    {
        /// <summary>
        /// True when the project file lies under the current user's Jalsatro folder.
        /// </summary>
        public static bool IsInJalsatroFolder(this LocalProject project)
        {
            return project.FilePath.IsSubPathOf(JalsatroDirectory.GetCurrentUserDir());
        }
    }
}
