namespace Jalsatro
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class PathFolder
    {
        /// <summary>
        /// Takes a list of file paths and builds a tree of them. This method is currently configured only for Windows paths. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="files"></param>
        /// <param name="getFileName">Gets the path relative to the root of the folder structure from a given file. Needed in case <see cref="T"/> is not a string.</param>
        /// <returns>A list of folders that was created from file paths. Each folder instance would be a different root in the resulting file tree.</returns>
        public static IEnumerable<PathFolder<T>> Build<T>(IEnumerable<T> files, Func<T, string> getFileName)
        {
            // Splits on both separators, so "a/b\c.wav" yields the segments a, b and c.wav.
            var fileList = files.Select(f => Tuple.Create(f, getFileName(f).Split('\\', '/').ToList()));

            var rootFolders = new List<PathFolder<T>>();
            foreach (var file in fileList)
            {
                // A path with a single segment has no folder, so files at the root are left out of
                // the tree.
                if (file.Item2.Count == 1)
                {
                    continue;
                }

                var rootFolder = file.Item2.First();
                // Root folders are matched case-insensitively, so "Drums" and "drums" merge into
                // one root.
                var pathFolder = rootFolders.FirstOrDefault(f => f.FolderName.Equals(rootFolder, StringComparison.InvariantCultureIgnoreCase));
                if (pathFolder != null)
                {
                    file.Item2.RemoveAt(0);
                    pathFolder.AddFile(file);
                }
                else
                {
                    pathFolder = new PathFolder<T>(rootFolder, null);
                    file.Item2.RemoveAt(0);
                    rootFolders.Add(pathFolder);
                    pathFolder.AddFile(file);

                }
            }
            return rootFolders;
        }

        public static IEnumerable<PathWithData<T>> GetAllFiles<T>(IEnumerable<PathFolder<T>> folders)
        {
            return folders.SelectMany(f => f.AllContainedFiles()).ToList();
        }

        /// <summary>
        /// Moves the contents of the longest file's parent up one level until every full path fits;
        /// 247 is the default limit.
        /// </summary>
        public static IEnumerable<PathWithData<T>> FlattenPaths<T>(IEnumerable<PathWithData<T>> files, int maxPathLength = 247)
        {
            var fileList = files.ToList();
            var longestFile = fileList.OrderByDescending(f => f.GetFullPath().Length).FirstOrDefault();
            while (longestFile != null && longestFile.GetFullPath().Length > maxPathLength)
            {
                // If the parent or grandparent is null nothing can move, so the files are returned
                // as they are.
                while (longestFile.GetFullPath().Length > maxPathLength)
                {
                    var originalFolder = longestFile.Parent;
                    var parentFolder = originalFolder?.Parent;
                    if (parentFolder == null)
                    {
                        return fileList;
                    }
                    foreach (var child in originalFolder.Folders.ToArray())
                    {
                        child.Reparent(parentFolder);
                    }
                    foreach (var child in originalFolder.Files.ToArray())
                    {
                        child.Reparent(parentFolder);
                    }
                }
                
                longestFile = fileList.OrderByDescending(f => f.GetFullPath().Length).FirstOrDefault();
            }
            return fileList;
        }
    }
}
