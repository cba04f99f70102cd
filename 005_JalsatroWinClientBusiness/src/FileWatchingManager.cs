/*
 * Keeps a single static registry of folder watchers, with at most one manager for any nested group
 * of folders. GetOrCreate reuses an exact or enclosing watcher when one exists. If the new folder
 * encloses folders that are already watched, it disposes their managers and moves their watched
 * files to the new one. When a real file addition passes the base class checks and the file still
 * exists on disk, the manager starts a project upload through ProjectsBusiness. Modifications are
 * ignored. Global exclusions and removal of watchers are exposed as static helpers over the base
 * class and the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business
{
    public class FileWatchingManager : FileWatchingManagerBase
    {
        /// <summary>
        /// Maps a watched folder path, in the case it was first requested with, to its manager;
        /// lookups compare keys without regard to case.
        /// </summary>
        private static readonly Dictionary<string, FileWatchingManager> _watchedFolders = new Dictionary<string, FileWatchingManager>();

        /// <summary>
        /// A null folder means the user's own directory, excluding its data folder, and marks the
        /// watcher as the Jalsatro folder watcher.
        /// </summary>
        public static FileWatchingManager GetOrCreate(Func<IFileSystemWatcher> getWatcher, string folder = null)
        {
            var exclusions = new List<string>();
            var isProjectFolder = false;
            if (null == folder)
            {
                folder = JalsatroDirectory.GetCurrentUserDir();
                exclusions = new List<string> { JalsatroDirectory.GetCurrentUserDotJalsatroDir() };
                isProjectFolder = true;
            }

            // Matching ignores case, so asking for the same folder in different casing returns the
            // existing manager; its original exclusions and flag are kept.
            var key = _watchedFolders.Keys.FirstOrDefault(s => s.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (key != null)
                return _watchedFolders[key];

            // A folder that is already covered by a watched ancestor reuses that ancestor's
            // manager, and no new watcher is created.
            var subFolder = _watchedFolders.Keys.FirstOrDefault(w => w.ContainsFolder(folder));
            if (subFolder != null)
            {
                return _watchedFolders[subFolder];
            }

            var subfolderFiles = new List<string>();
            // Iterates over a copy of the keys because entries are removed inside the loop. For
            // example, if C:\A\B is watched and C:\A is requested, B's manager is removed and
            // disposed and its files carry over.
            foreach (var key1 in _watchedFolders.Keys.ToList())
            {
                if (folder.ContainsFolder(key1))
                {
                    var manager = _watchedFolders[key1];
                    _watchedFolders.Remove(key1);
                    subfolderFiles.AddRange(manager.WatchedFiles);
                    manager.Dispose();
                }
            }

            var newMgr = new FileWatchingManager(getWatcher.Invoke(), folder, exclusions) { IsJalsatroFolderWatcher = isProjectFolder };
            // Initialize runs before the carried-over files are added, so those files are
            // registered on a manager that has already been set up.
            newMgr.Initialize();

            foreach (var file in subfolderFiles)
            {
                newMgr.AddSpecificFileToWatch(file);
            }

            // Registered only after initialization and file transfer succeed; an exception earlier
            // leaves the folder out of the registry.
            _watchedFolders.Add(folder, newMgr);

            return newMgr;
        }

        protected override bool TrackFolderAdditions { get { return true; } }

        /// <summary>
        /// Watches the current user directory and excludes its data folder, like GetOrCreate with a
        /// null folder, but it neither sets IsJalsatroFolderWatcher nor registers the manager.
        /// </summary>
        public FileWatchingManager(IFileSystemWatcher watcher)
            : base(watcher, JalsatroDirectory.GetCurrentUserDir(), new[] { JalsatroDirectory.GetCurrentUserDotJalsatroDir() })
        {
        }

        public FileWatchingManager(IFileSystemWatcher watcher, string folder)
            : base(watcher, folder, new string[] { })
        {
        }

        public FileWatchingManager(IFileSystemWatcher watcher, string folder, IEnumerable<string> exclusions)
            : base(watcher, folder, exclusions)
        {
        }

        protected override void OnModified(string filePath)
        {
            // We don't track this action at this time
            return;
        }

        protected override bool OnRealAddCore(string filePath)
        {
            if (!base.OnRealAddCore(filePath))
                return false; //Don't update the FileWatchingManger if the file is denied

            // The file can vanish between the watcher event and this handler, so a missing file is
            // logged and reported as not added.
            if (!File.Exists(filePath))
            {
                log.WarnFormat("Could not process \"{0}\" because the file does not exist.", filePath);
                return false;
            }

            Jalsatro.WinClient.Business.ProjectsBusiness.UploadCreatedOrChangedProject(filePath);

            return true;
        }

        public static void AddFilePathExclusions(params string[] paths)
        {
            AddGlobalExclusions(paths);
        }

        public static void RemoveFilePathExclusions(params string[] paths)
        {
            RemoveGlobalExclusions(paths);
        }

        /// <summary>
        /// Exposes the dictionary's live value collection, so changing the registry while a caller
        /// enumerates it throws InvalidOperationException.
        /// </summary>
        public static IEnumerable<FileWatchingManager> Watchers
        {
            get
            {
                return _watchedFolders.Values;
            }
        }

        /// <summary>
        /// Removes every key mapped to this manager but does not dispose it, unlike DeleteAll; the
        /// caller remains responsible for disposal.
        /// </summary>
        public static void RemoveWatcher(FileWatchingManager manager)
        {
            foreach (KeyValuePair<string, FileWatchingManager> kvp in _watchedFolders.ToList())
            {
                if (kvp.Value == manager)
                {
                    _watchedFolders.Remove(kvp.Key);
                }
            }
        }

        public static void DeleteAll()
        {
            foreach (KeyValuePair<string, FileWatchingManager> kvp in _watchedFolders.ToList())
            {
                _watchedFolders.Remove(kvp.Key);
                kvp.Value.Dispose();
            }
        }
    }
}
