/*
 * Converts project paths between the server's forward-slash relative form and local Windows paths
 * under the user's Jalsatro directory or a collaboration folder. The server-to-local methods
 * funnel through GetLocalSlashCorrectedPath, which rejects any path that resolves outside its base
 * folder. The local-to-server methods strip the local root and turn backslashes into forward
 * slashes.
 */
using System;
using System.IO;
using Jalsatro.Interfaces;
using Jalsatro.Extensions;
using System.Linq;

namespace Jalsatro
{
    //we have this basically as a shim
    public static class PathTranslator
    {
        public static string FromServerToLocal(IProjectInfo project)
        {
            string dirPrefix = "";
            // Collaboration projects live under the owner's collaboration directory instead of the
            // current user's folder.
            if (project.Collaboration)
                dirPrefix = JalsatroDirectory.GetCollaborationDir(project.Username);

            return Path.GetFullPath(GetLocalSlashCorrectedPath(project.Path, dirPrefix));
        }
        public static string FromServerToLocal(string serverPath,bool isCollaboration, string owner)
        {
            string dirPrefix = "";
            if (isCollaboration)
                dirPrefix = JalsatroDirectory.GetCollaborationDir(owner);

            return ExtendedPath.GetFullPath(GetLocalSlashCorrectedPath(serverPath, dirPrefix));
        }

        private static string GetLocalSlashCorrectedPath(string sourcePath, string root = "")
        {
            // An empty or whitespace root, including the default, falls back to the current user's
            // directory.
            if (String.IsNullOrWhiteSpace(root))
                root = JalsatroDirectory.GetCurrentUserDir();

            string replaced = sourcePath.Replace('/', '\\');
            string combined = Path.Combine(root, replaced);

            string fullRoot = ExtendedPath.GetFullPath(root).TrimEnd('\\');
            string fullCombined = ExtendedPath.GetFullPath(combined);
            // Both sides are resolved to full paths, so '..' segments and a rooted sourcePath are
            // caught. For example, root C:\J with sourcePath ../x resolves to C:\x, matches
            // neither the root nor C:\J\ and throws. The trailing backslash in the prefix stops
            // C:\J2 from passing as inside C:\J.
            if (!fullCombined.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) &&
                !fullCombined.StartsWith(fullRoot + "\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path resolves outside of its base folder.", "sourcePath");
            }

            return combined;
        }

        public static string FromLocalToLegacyServer(string localPath)
        {
            string root = JalsatroDirectory.GetCurrentUserDir();
            //remove the root
            if (localPath.StartsWith(root))
            {
                // Adding one also skips the separator that follows the root.
                localPath = localPath.Substring(root.Length + 1);
            }
            else if (localPath.StartsWith(root.GetPathRoot()))
            {
                // Outside the user directory, the prefix returned by root.GetPathRoot() is removed
                // instead.
                localPath = localPath.Substring(root.GetPathRoot().Length);
            }
            if (localPath.StartsWith("\\"))
            {
                localPath = localPath.Substring(1);
            }

            //special case collaborations - trim the first folder
            if (localPath.StartsWith("collaborations", StringComparison.InvariantCultureIgnoreCase))
            {
                var fields = localPath.Split(new[] {'\\'});
                // Skipping two fields drops 'collaborations' and the owner folder, so
                // collaborations\bob\proj\a.als becomes proj/a.als.
                return String.Join("/", fields.Skip(2)); //we end up with path/to/file.txt
            }
            return localPath.Replace('\\', '/');
        }

        public static string FromLocalToRelativeServer(string localPath)
        {
            string root = JalsatroDirectory.GetCurrentUserDir();

            //trim the local root
            if (localPath.StartsWith(root))
            {
                localPath = localPath.Substring(root.Length + 1);
            }
            else
            {
                // A path outside the user directory gets its relative form from the application
                // that ExternalProcess finds for the file.
                localPath = ExternalProcess.GetApplicationForFile(localPath).GetRelativeProjectPath(localPath);
            }

            if (localPath.StartsWith("\\"))
            {
                localPath = localPath.Substring(1);
            }

            var x=localPath.Replace('\\', '/');
            return x;
        }

        public static string FromServerToLocal(IPremiumSample sample)
        {
            string path = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "Samples");

            // Samples resolve under a Samples folder and are still checked against that folder.
            return GetLocalSlashCorrectedPath(sample.Path, path);
        }

        public static string FromLocalPlusServerRelative(string localFilePath, string serverRelativePath)
        {
            var target = Path.GetDirectoryName(localFilePath);

            var safeServerPath = serverRelativePath.Replace('/', '\\');

            // The server path is taken relative to the folder that holds the local file.
            return ExtendedPath.GetFullPath(Path.Combine(target, safeServerPath));
        }

        public static string GetRelativeDirectory(string relativePath)
        {
            var path = Path.GetDirectoryName(relativePath).Replace('\\','/');
            // For proj/a.als this gives proj/; a bare file name gives just /.
            return path + "/";
        }

        public static string GetFileNameFromRelative(string relativePath)
        {
            return Path.GetFileName(relativePath);
        }
    }
}
