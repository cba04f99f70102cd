using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Jalsatro.Extensions
{
    public static class DirectoryExtensions
    {
        private static readonly object directoryCreateLock = new object();
        private static readonly object directoryVisibilityLock = new object();

        /// <summary>
        /// Deletes only the files directly inside the folder; subfolders and their contents are
        /// left in place, and a missing folder is a no-op.
        /// </summary>
        public static void CleanDirectory(this string directoryPath)
        {
            var directory = new DirectoryInfo(directoryPath);
            if (!directory.Exists) return;
            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Helper function to see if baseFolder contains fullPath, assuming they're comparable (if one is a long path, the other should be too)
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        private static bool FolderContainsPath(string baseFolder, string fullPath)
        {
            try
            {
                var checkFolder = baseFolder.TrimEnd(new[] {'\\', '/'});
                var testPath = fullPath.TrimEnd(new[] {'\\', '/'});
                // Walks up one parent at a time; Path.GetDirectoryName returns null past the root,
                // which ends the loop.
                while (testPath != null)
                {
                    // Case-insensitive ordinal match, so "C:\Data" contains "c:\data\x". Matching
                    // is by whole path segments, so "C:\Dat" does not contain "C:\Data".
                    if (checkFolder.Equals(testPath, StringComparison.OrdinalIgnoreCase))
                        return true;

                    testPath = Path.GetDirectoryName(testPath);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Resolves the child to a full path first, so relative input is measured against the
        /// current directory.
        /// </summary>
        public static bool ContainsFolder(this string baseFolder, string childFolder)
        {
            var fullChildPath = ExtendedPath.GetFullPath(childFolder);

            //is the folder too long? If so, check it the long way, otherwise use the simple/fast comparison
            if (false == ExtendedPath.IsLongPathOfAnyForm(fullChildPath))
            {
                return FolderContainsPath(baseFolder, fullChildPath);
            }

            //slightly slower, but it should only get run for over-long paths
            return Directory.EnumerateDirectories(baseFolder, "*", SearchOption.AllDirectories).Any(d =>
                new DirectoryInfo(d).FullName.Equals(fullChildPath, StringComparison.OrdinalIgnoreCase)
            );
        }

        public static bool ContainsFolderName(this string baseFolder, string childFolder)
        {
            return Directory.EnumerateDirectories(baseFolder).Any(d =>
                new DirectoryInfo(d).Name == childFolder                
            );
        }

        /// <summary>
        /// Returns false for a null or empty argument instead of throwing.
        /// </summary>
        public static bool ContainsFile(this string baseFolder, string childFile)
        {
            if (string.IsNullOrEmpty(baseFolder) || string.IsNullOrEmpty(childFile))
                return false;
            var fullPath = ExtendedPath.GetFullPath(childFile);

            //is the folder too long? Can that happen?
            if (false == ExtendedPath.IsLongPathOfAnyForm(fullPath))
            {
                return FolderContainsPath(baseFolder, fullPath);
            }

            //slightly slower, but it should only get run for over-long paths
            var fileName = fullPath.Split('\\').LastOrDefault();
            // Searches by file name first, so only files with that name have their full paths
            // compared.
            return Directory.EnumerateFiles(baseFolder, fileName ?? string.Empty, SearchOption.AllDirectories).Any(d =>
                d.Equals(fullPath, StringComparison.OrdinalIgnoreCase)
            );
        }

        public static IEnumerable<FileInfo> GetFiles(this DirectoryInfo directory, IEnumerable<string> filters, SearchOption searchOption = SearchOption.AllDirectories)
        {
            // Distinct removes files matched by more than one filter, for example "*.txt" and
            // "a*". Overlapping matches still go through GetFiles once per filter.
            return filters.SelectMany(filter => directory.GetFiles(filter, searchOption)).Distinct().ToList();
        }

        /// <summary>
        /// Better version of GetAllFilesInFolder that doesn't choke on paths over 247 characters in length
        /// </summary>
        /// <param name="path"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        [System.Diagnostics.DebuggerNonUserCode]
        public static IEnumerable<string> GetAllFilesInFolderSafe(this string path, string searchPattern)
        {
            //use normal funcs as far as we can
            return Directory.EnumerateFiles(path, searchPattern)
                //then recurse the sub-dirs with try/catch to make sure one failure doesn't 
                .Union(Directory.EnumerateDirectories(path).SelectMany(d => GetDirectoryFilesRecursive(d, searchPattern)));
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private static IEnumerable<string> GetDirectoryFilesRecursive(string d, string searchPattern)
        {
            // An access-denied subfolder yields no files instead of failing the whole enumeration.
            // Any other exception still propagates.
            try
            {
                return GetAllFilesInFolderSafe(d, searchPattern);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Safely makes sure a string is a directory and creates it if necessary
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="skipCreate"></param>
        /// <returns></returns>
        public static bool EnsureDirectoryExists(this string directory, bool skipCreate = false)
        {
            if (string.IsNullOrEmpty(directory)) return false;
            // The check and the create happen under one process-wide lock, so concurrent callers
            // in this process do not race between Exists and CreateDirectory.
            lock (directoryCreateLock)
            {
                if (!Directory.Exists(directory))
                {
                    // The trailing backslash is trimmed because File.Exists would not match a file
                    // path that ends in a separator.
                    if (File.Exists(directory.TrimEnd('\\')))
                        return false;
                    if (skipCreate == false)
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                    {
                        try
                        {
                            var root = Path.GetPathRoot(directory);
                            var drive = new DriveInfo(root);
                            if (!drive.IsReady) return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        public static void SetDirectoryAsHidden(this string directory)
        {
            if (string.IsNullOrEmpty(directory)) return;
            var dInfo = new DirectoryInfo(directory);
            if (!dInfo.Exists) return;
            lock (directoryVisibilityLock)
            {
                // The attribute is written only when it is not already set, which avoids a
                // needless write.
                if ((dInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    dInfo.Attributes |= FileAttributes.Hidden;
                }
            }
        }

        /// <summary>
        /// Checks a folder that may or may not exist or have a trailing slash to see if it's a directory or a file
        /// Assumes normal NTFS pathing rules where file names and paths are all case insensitive
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static bool IsDirectory(this string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return false;
            }
            try
            {
                // For an existing path the real attributes decide the result. For a missing path,
                // the text-based guesses below are used.
                var info = new FileInfo(fullPath);
                if ((int)info.Attributes != -1)
                    return info.Attributes.HasFlag(FileAttributes.Directory);
            }
            catch (Exception)
            {
            }
            try
            {
                // A path with no extension counts as a directory, so an existing-nowhere file such
                // as "README" is reported as a folder.
                if (fullPath.EndsWith(@"\")) return true; //path's ending in \, so they're definately a folder
                if (string.IsNullOrEmpty(Path.GetExtension(fullPath))) return true; //no file extension, so probably not a file
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static string CreateTempFile(this string targetDir, string sourceFilePath)
        {
            var tempPath = CreateTempFileName(targetDir, sourceFilePath);
            // The copy never overwrites: a file given the same name since the check is another
            // caller's copy, so taking the name then throws instead.
            try
            {
                File.Copy(sourceFilePath, tempPath, false);
            }
            catch (Exception e)
            {
                //if it didn't work the first time, might be indexing for search or some such, so try again
                //just let any errors on this attempt get thrown
                File.Copy(sourceFilePath, tempPath, false);
            }
            return tempPath;
        }

        /// <summary>
        /// Appends an increasing number until the name is unused, so "a.txt" becomes "a0.txt", then
        /// "a1.txt". The name is only checked, never reserved.
        /// </summary>
        public static string CreateTempFileName(this string targetDir, string sourceFilePath, int startingSuffix = 0)
        {
            var fileName = Path.GetFileName(sourceFilePath);
            string tempPath;
            var fileCore = Path.GetFileNameWithoutExtension(fileName);
            var fileExtension = Path.GetExtension(fileName);
            var sourceSuffix = startingSuffix;
            do
            {
                tempPath = Path.Combine(targetDir, fileCore + sourceSuffix + fileExtension);
                sourceSuffix++;
            } while (File.Exists(tempPath));
            return tempPath;
        }

        public static IEnumerable<string> GetExistingTempFiles(this string targetDir, string sourceFilePath)
        {
            var coreName = Path.GetFileNameWithoutExtension(sourceFilePath);
            // Matches any file with the same extension whose name starts with the source name, so
            // "a.txt" also matches "ab.txt".
            return Directory.GetFiles(targetDir, "*" + Path.GetExtension(sourceFilePath))
                .Where(f => Path.GetFileNameWithoutExtension(f).StartsWith(coreName)).ToList();
        }

        public static void CleanupTempFile(string tempFile, string originalFile)
        {
            try
            {
                // Never deletes the original file when no temp copy was made and both names are
                // the same. Failures are swallowed so that cleanup never throws.
                if (tempFile == originalFile)
                    return;
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch (Exception e)
            {
                /* not this time, but maybe next */
            }
        }

        public static string AsRelativePath(this string absolutePath, string relativeTo)
        {
            if (string.IsNullOrEmpty(absolutePath) || string.IsNullOrEmpty(relativeTo))
                return absolutePath;
            // Anything without an extension is treated as a folder and given a trailing backslash.
            // Without it, Uri.MakeRelativeUri would resolve against the parent folder.
            if (string.IsNullOrEmpty(Path.GetExtension(relativeTo)) && !relativeTo.EndsWith(@"\"))
            {
                //make sure fileSourcePath is a real directory path
                relativeTo += @"\";
            }

            if (string.IsNullOrEmpty(Path.GetExtension(absolutePath)) && !absolutePath.EndsWith(@"\"))
            {
                //make sure fileSourcePath is a real directory path
                absolutePath += @"\";
            }

            var pathUri = new Uri(absolutePath, UriKind.Absolute);
            var bkUri = new Uri(relativeTo);
            // For example, C:\a\b\c.txt relative to C:\a\ gives "b/c.txt", which is then turned
            // into "b\c.txt".
            var relUri = bkUri.MakeRelativeUri(pathUri);
            //re-escaping after subtracting is necessary to let special characters through (e.g. ()s, %, spaces)
            return Uri.UnescapeDataString(relUri.ToString().Replace("/", @"\"));
        }

        public static string AsAbsolutePath(this string relative, string basePath)
        {
            // A basePath with an extension is treated as a file, so its folder is used as the
            // base.
            if (!string.IsNullOrEmpty(Path.GetExtension(basePath)))
                basePath = Path.GetDirectoryName(basePath);
            else if (!basePath.EndsWith(@"\"))
            {
                basePath += @"\";
            }

            // An empty relative path returns the base folder itself, with a trailing backslash
            // added when the base had no extension.
            if (string.IsNullOrEmpty(relative))
                return basePath;

            var basedIn = Path.Combine(basePath, relative);

            try
            {
                // The Uri round trip normalises the combined path. If the Uri cannot be built, the
                // plain combined path is returned.
                string localPath = new Uri(basedIn).LocalPath; //combine it, then get the actual 
                try
                {                    
                    //this will fix slashes, dots etc. if they are incorrect, e.g. c:/thingy/../
                    return Path.GetFullPath(localPath);
                }
                catch (Exception)
                {
                    //this means the path (even long form) was too long, so can't expand prepends
                    return localPath;
                }
            }
            catch (Exception)
            {
                return basedIn;
            }
        }

        public static IEnumerable<string> GetExistingDirectories(this IEnumerable<string> allPaths)
        {
            //ignores folders we either don't have permission to open, or which don't exist
            return allPaths.Where(f =>
            {
                try
                {
                    return Directory.Exists(f);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }
}
