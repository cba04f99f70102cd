using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Jalsatro.Extensions;

namespace Jalsatro
{
    /// <summary>
    /// Moves a data folder to a new location. Completed moves and copies are recorded so that a
    /// failure can be rolled back.
    /// </summary>
    public class DirectoryTransfer
    {
        private readonly string _rootUsername;
        private readonly string _newJalsatroFolder;
        private readonly string _oldJalsatroFolder;
        public IEnumerable<string> NewUserFolder => this.UserFolders.Values;
        public IEnumerable<string> OldUserFolder => this.UserFolders.Keys;
        public Dictionary<string, string> UserFolders { get; private set; }

        private Dictionary<string, string> _moved = new Dictionary<string, string>();
        private Dictionary<string, string> _toRemove = new Dictionary<string, string>();
        private Dictionary<string, string> _movedFiles = new Dictionary<string, string>();

        public DirectoryTransfer (string oldJalsatroFolder, string newJalsatroFolder, string rootUser, IEnumerable<string> allUsers)
        {
            _oldJalsatroFolder = oldJalsatroFolder;
            _newJalsatroFolder = newJalsatroFolder;
            _rootUsername = rootUser;
            this.UserFolders = new Dictionary<string, string>();
            // The root user has no entry. Its data is the top level of the old folder and is moved
            // by MoveRootFolders. A duplicate user name makes Add throw.
            foreach (var user in allUsers)
            {
                if (user != _rootUsername)                
                    this.UserFolders.Add(Path.Combine(_oldJalsatroFolder, user), Path.Combine(_newJalsatroFolder, user));
            }
        }

        /// <summary>
        /// Checks if any old & new folders match up on the current drive
        /// </summary>
        /// <param name="oldFolders"></param>
        /// <param name="newFolder"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetMatchesInTarget(IEnumerable<string> oldFolders, string newFolder)
        {
            // Maps each old folder to a folder of the same name under newFolder, and keeps only
            // those that already exist there.
            return oldFolders.Where(folder => folder != null)
                .Select(Path.GetFileName)
                .Select(folderName => Path.Combine(newFolder, folderName))
                .Where(Directory.Exists)
                .ToList();
        }

        /// <summary>
        /// Checks if two paths share a drive
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool AreOnSameDrive(string folder, string target)
        {
            try
            {
                // Compares roots by exact string, so "C:\" and "c:\" count as different drives,
                // which falls back to copying.
                return Path.GetPathRoot(folder) == Path.GetPathRoot(target);
            }
            catch
            {
                return false;
            }
        }

        private void MoveOrCopySafe(string folder, string target)
        {
            // Directory.Move only works within one volume, so other drives are copied and the
            // originals are deleted later. Either way the pair is recorded for rollback.
            if (AreOnSameDrive(folder, target))
            {
                Directory.Move(folder, target);
                _moved.Add(folder, target);
            }
            else
            {
                //this method of custom directory copy handles long folder names, the previous one didn't
                ExtendedPath.DirectoryCopy(folder, target, true);
                _toRemove.Add(folder, target);
            }
        }

        /// <summary>
        /// Moves any files from the oldFolder to the newFolder
        /// </summary>
        /// <param name="oldFolder"></param>
        /// <param name="newFolder"></param>
        private void MoveFiles(string oldFolder, string newFolder)
        {
            var filesToMove = Directory.GetFiles(oldFolder);                

            foreach (var file in filesToMove)
            {
                //Directory.GetFiles() could technically return a null value when there is a directory that cannot be accessed by the current user
                if (file == null)                
                    continue;
                
                var fileName = Path.GetFileName(file);                
                var tempFileName = Path.Combine(newFolder, fileName);
                // File.Move throws if the target file exists. That exception reaches
                // MoveAllFolders and triggers rollback.
                File.Move(file, tempFileName);
                _movedFiles.Add(file, tempFileName);
            }

        }

        /// <summary>
        /// Log.Errors caught here - worst case scenario data is left behind and can be deleted manually
        /// </summary>
        public void DeleteCopiedOriginals()
        {
            // Runs only after every move and copy has succeeded, so originals are never deleted
            // while rollback might still need them.
            foreach (var item in _toRemove)
            {
                try
                {
                    Directory.Delete(item.Key, true);
                }
                catch (Exception ex)
                {
                    Log.Error("Error deleting during post-copy cleanup.", ex);
                }
            }
        }

        /// <summary>
        /// Reverses same-drive moves and deletes the copies at the destination. The originals of
        /// copied folders have not been deleted at this point. A failed move-back stops the
        /// rollback and propagates.
        /// </summary>
        private void RollBackCompletedMoves()
        {
            //move back any loose files that reached the new location
            foreach (var filePair in _movedFiles)
            {
                File.Move(filePair.Value, filePair.Key);
            }

            //move back anything we managed to move before shit went down
            foreach (var folderPair in _moved)
            {
                Directory.Move(folderPair.Value, folderPair.Key);
            }

            //delete any files we copied across to drives
            foreach (var item in _toRemove)
            {
                try
                {
                    Directory.Delete(item.Value, true);
                }
                catch (Exception ex)
                {
                    Log.Error("Error deleting during rollback cleanup.", ex);
                    //not sure we can do much more here
                }
            }
        }

        private void MoveRootFolders(IEnumerable<string> targetFoldersToPreserve)
        {
            var rootFolders = Directory.GetDirectories(_oldJalsatroFolder);
            //Move over our root files and folders, selectively
            foreach (var folder in rootFolders)
            {
                //GetDirectories can return null to show folders we can't access - we skip them
                //We don't want anything in UserFolders there either, they'll be handled below
                if (folder == null || UserFolders.Any(kvp => folder == kvp.Key))                
                    continue;
                
                var folderName = Path.GetFileName(folder);
                var targetPath = Path.Combine(_newJalsatroFolder, folderName);
                
                //Also don't want to destroy any conflicting folders in the unlikely event they already exist
                if (targetFoldersToPreserve.Contains(targetPath))                
                    continue;                

                MoveOrCopySafe(folder, targetPath);
            }

            //Move files in the root folder separately (any errors rolled up to main try/catch)
            MoveFiles(_oldJalsatroFolder, _newJalsatroFolder);
        }

        private void MoveUserSubFolders(IEnumerable<string> targetFoldersToPreserve)
        {
            //Move the contents of each subfolder individually
            foreach (var userFolder in UserFolders)
            {
                var userFolders = Directory.GetDirectories(userFolder.Key);
                foreach (var folder in userFolders)
                {
                    //Again, here we just want to skip permission-blocked folders
                    if (folder == null)                    
                        continue;
                    
                    var folderName = Path.GetFileName(folder);
                    var targetPath = Path.Combine(userFolder.Value, folderName);
                    if (targetFoldersToPreserve.Contains(targetPath))                    
                        continue;

                    MoveOrCopySafe(folder, targetPath);
                }

                // Loose files in each user folder are moved after its subfolders, and rollback
                // restores them.
                MoveFiles(userFolder.Key, userFolder.Value);
            }
        }

        /// <summary>
        /// Moves all folders inside the _oldJalsatroFolder to the _newJalsatroFolder
        /// </summary>
        public void MoveAllFolders(IEnumerable<string> targetFoldersToPreserve)
        {
            // The tracking state is reset, so each call rolls back only its own work.
            _moved = new Dictionary<string, string>();
            _toRemove = new Dictionary<string,string>();                               
            _movedFiles = new Dictionary<string, string>();

            try
            {
                _newJalsatroFolder.EnsureDirectoryExists();

                MoveRootFolders(targetFoldersToPreserve);

                //ensure new sub folders exist
                foreach (var userFolder in UserFolders)
                {
                    // The user folders must exist before MoveUserSubFolders moves items into them.
                    userFolder.Value.EnsureDirectoryExists();
                }

                MoveUserSubFolders(targetFoldersToPreserve);

                DeleteCopiedOriginals();
            }

            catch(Exception ex)
            {
                Log.Error("Error moving files. Rolling back.", ex);
                RollBackCompletedMoves();

                // Rethrows after rollback, so the caller still sees the original failure.
                throw;
            }

            
            
        }

        /// <summary>
        /// Merges sourceFolder into targetFolder. Conflicting files stay in the source and mark the
        /// result as failed, and same-named subfolders are merged recursively. Returns false if the
        /// source is missing or on any error.
        /// </summary>
        public static bool MoveUserFolder(string sourceFolder, string targetFolder)
        {
            try
            {
                //If the source folder doesn't even exist, we're dealing with a source user that was never even logged onto jalsatro
                if (!Directory.Exists(sourceFolder))
                    return false;
                //We'll want to return the success of the operation at the end
                var success = true;

                //The Target Folder should already exist; In the case of the first source user, we might want to merge the files
                targetFolder.EnsureDirectoryExists();

                //Grab all files in the target folder, if there's a conflict for this source user, the file is left in place and the operation is marked as failed
                var fileNames = Directory.GetFiles(targetFolder, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName).ToList();                
                foreach (var file in Directory.GetFiles(sourceFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    if (fileNames.Contains(Path.GetFileName(file)))
                    {
                        success = false;
                        continue;
                    }
                    try
                    {
                        File.Move(file, Path.Combine(targetFolder, Path.GetFileName(file)));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error moving user files.", ex);
                        success = false;
                    }
                }

                //Collect the source sub folders that also exist in the target
                var targetSubfolders = new List<string>();
                //Exclude paths that already exist in our target folder (We already checked for file conflicts above)
                var folders = Directory.GetDirectories(targetFolder).Select(p => p.Replace(targetFolder, "")).ToList();
                foreach (var dir in Directory.GetDirectories(sourceFolder))
                {
                    //If we found a folder with the same name in both the source and target directory, we'll queue up MoveUserFolder on those folders later
                    if (folders.Contains(dir.Replace(sourceFolder, "")))
                    {
                        targetSubfolders.Add(dir);
                        continue;
                    }

                    //No conflicting folders found, so let's just go ahead and move this directory
                    try
                    {
                        var subFolder = new DirectoryInfo(dir);
                        subFolder.MoveTo(Path.Combine(targetFolder, subFolder.Name));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error moving user folder.", ex);
                        success = false;
                    }
                }

                //Recursively call this function with all our nested source/target folders
                foreach (var dir in targetSubfolders)
                {
                    // The subfolder name is rebuilt from the source path, so the recursion targets
                    // the same-named folder under targetFolder.
                    var subFolder = dir.Replace(sourceFolder, "").TrimStart('\\');
                    if (!MoveUserFolder(dir, Path.Combine(targetFolder, subFolder)))
                        success = false;
                }

                return success;
            }
            catch (Exception ex)
            {
                Log.Error("Error moving user folders.", ex);
                return false;
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(DirectoryTransfer));
    }
}
