/*
 * Wraps a stored LocalProjectData record and exposes it as a project with files, sync and
 * monitoring state, and a revision history. Most setters and changing methods call OnUpdate, which
 * raises DataUpdated so listeners can react; the wrapped data is changed in place. Revisions move
 * through two lists: PendRevision appends to the pending list, and CommitRevision moves the newest
 * pending id into the committed list and clears the pending ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalsatro.Applications;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business
{
    [System.Diagnostics.DebuggerDisplay("Project: {Name} {SyncState} {ProjectUuid} {FilePath}")]
    public class LocalProject
    {
        private readonly LocalProjectData _data;

        public Guid ProjectUuid { get { return _data.ProjectUuid; } }
        /// <summary>
        /// The first file in the list is treated as the primary one; it is null when there are no
        /// files.
        /// </summary>
        public string FilePath
        {
            get
            {
                return FilePaths.FirstOrDefault();
            }
        }

        public IEnumerable<string> FilePaths
        {
            get { return _data.Files.Select(f => f.FilePath); }
        }

        /// <summary>
        /// Uses the long-path helper when the path is in a long form, and also falls back to it if
        /// Path.GetDirectoryName throws.
        /// </summary>
        public string ProjectFolder
        {
            get
            {
                if (FilePath == null)
                {
                    return null;
                }
                try
                {
                    return FilePath.IsLongPathOfAnyForm() ? ExtendedPath.GetDirectoryName(FilePath) : Path.GetDirectoryName(FilePath);
                }
                catch (Exception)
                {
                    return ExtendedPath.GetDirectoryName(FilePath);
                }
            }
        }
        public string Owner { get { return _data.Owner; } }
        public AudioProjectType ProjectType { get { return _data.ProjectType; } }
        public string Name { get { return _data.Name; } set { _data.Name = value; OnUpdate(); } }
        public DateTime Modified { get { return _data.Modified; } set { _data.Modified = value; } }

        public string FileHash(string filePath)
        {
            var sessionFile = GetSessionFile(filePath);
            return sessionFile == null ? null : sessionFile.FileHash;
        }

        public string PrimaryFileHash()
        {
            return FileHash(FilePath);
        }

        private SessionFileData GetSessionFile(string filePath)
        {
            return _data.Files.FirstOrDefault(f => f.FilePath.Equals(filePath, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Only moves the date forward: with 10:00 UTC stored, passing 09:00 UTC changes nothing
        /// and raises no event.
        /// </summary>
        public void UpdateProjectDate(DateTime modified)
        {
            var modifiedInUtc = modified.ToUniversalTime();
            if (modifiedInUtc <= _data.Modified) return;

            _data.Modified = modifiedInUtc;
            OnUpdate();
        }

        /// <summary>
        /// Updates a known file's time and hash; an unknown path changes nothing but still raises
        /// DataUpdated.
        /// </summary>
        public void UpdateFileState(DateTime modified, string fileHash, string filePath)
        {
            var modifiedInUtc = modified.ToUniversalTime();

            var sessionFile = GetSessionFile(filePath);
            if (sessionFile != null)
            {
                sessionFile.Modified = modifiedInUtc;
                sessionFile.FileHash = fileHash;
            }

            OnUpdate();
        }

        public string Url { get { return _data.Url; } }
        public ProjectSyncState SyncState { get { return _data.SyncState; } set { _data.SyncState = value; OnUpdate(); } }
        public IEnumerable<Guid> RevisionIds { get { return _data.RevisionIds; } }
        public IEnumerable<Guid> PendingRevisionIds { get { return _data.PendingRevisionIds; } }
        /// <summary>
        /// The newest id is the last one in the list; the result is null when the list is empty.
        /// </summary>
        public Guid? RevisionUuid
        {
            get { return !RevisionIds.Any() ? (Guid?)null : RevisionIds.LastOrDefault(); }
        }
        public Guid? PendingRevisionUuid
        {
            get { return !PendingRevisionIds.Any() ? (Guid?)null : PendingRevisionIds.LastOrDefault(); }
        }
        /// <summary>
        /// Relies on the enum order: any state above LocalOnly counts as synced.
        /// </summary>
        public bool IsSyncedProject { get { return SyncState > ProjectSyncState.LocalOnly; } }

        public ProjectMonitoringState MonitoringState { get { return _data.MonitoringState; } set { _data.MonitoringState = value; OnUpdate(); } }
        public bool IsMonitored { get { return MonitoringState == ProjectMonitoringState.Monitor; } }
        public bool IsLocalOnly { get { return SyncState == ProjectSyncState.LocalOnly; } }
        public IEnumerable<string> LocalUsers { get { return _data.LocalUsers; } }
        /// <summary>
        /// Projects in the Unknown or UpdatedFromBackup state count as not on disk.
        /// </summary>
        public bool ExistsOnDisk { get { return SyncState != ProjectSyncState.Unknown && SyncState != ProjectSyncState.UpdatedFromBackup; } }
        /// <summary>
        /// Starts with an empty handler so OnUpdate can raise the event without a null check.
        /// </summary>
        public event EventHandler DataUpdated = (a, e) => { };
        public Guid LatestServerRevisionUuid { get { return _data.LatestServerRevisionUuid; } }

        public LocalProject(LocalProjectData data)
        {
            _data = data;
        }

        internal void AddUser(string userName)
        {
            if (!_data.LocalUsers.Contains(userName))
            {
                _data.LocalUsers.Add(userName);
            }
            OnUpdate();
        }

        internal Guid PendNewRevision()
        {
            return PendRevision(null);
        }

        /// <summary>
        /// Uses the given id, or a new one when null, and appends it as the newest pending
        /// revision.
        /// </summary>
        internal Guid PendRevision(Guid? revisionUuid)
        {
            var newRevisionUuid = revisionUuid ?? Guid.NewGuid();
            _data.PendingRevisionIds.Add(newRevisionUuid);
            OnUpdate();
            return newRevisionUuid;
        }

        /// <summary>
        /// Moves the newest pending id into the committed list and clears every pending id; with
        /// none pending, only the event fires.
        /// </summary>
        internal void CommitRevision()
        {
            var pendingRevisionUuid = GetPendingRevision().RevisionUuid;
            if (pendingRevisionUuid != null)
            {
                _data.RevisionIds.Add(pendingRevisionUuid.Value);
                _data.PendingRevisionIds.Clear();
            }
            OnUpdate();
        }

        internal void UndoRevision()
        {
            // On an empty list LastOrDefault gives Guid.Empty, and removing it changes nothing.
            var lastPendingRevisionId = _data.RevisionIds.LastOrDefault();
            _data.RevisionIds.Remove(lastPendingRevisionId);
        }

        /// <summary>
        /// Adds a path only once, ignoring case, with its UTC last-write time and hash; if hashing
        /// throws IOException the hash is stored as null. The event fires whether or not the file
        /// was added.
        /// </summary>
        internal void AddFile(string filePath)
        {
            if (!_data.Files.Any(f => f.FilePath.Equals(filePath, StringComparison.InvariantCultureIgnoreCase)))
            {
                var fileInfo = new FileInfo(filePath);
                var modifiedDateTime = fileInfo.LastWriteTimeUtc;
                string hash;
                try
                {
                    hash = filePath.GetFileHash();
                }
                catch (IOException)
                {
                    hash = null;
                }
                _data.Files.Add(new SessionFileData { FilePath = filePath, Modified = modifiedDateTime, FileHash = hash });
            }
            OnUpdate();
        }

        internal bool RemoveFile(string filePath)
        {
            // Returns true only when a path equal to filePath, ignoring case, was found and
            // removed.
            var itemFound = _data.Files.FirstOrDefault(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            return itemFound != null && _data.Files.Remove(itemFound);
        }

        internal bool Delete(ClientSettingsDatabase database)
        {
            return database.RemoveProject(_data);
        }

        public PersistedRevision GetPendingRevision()
        {
            return new PersistedRevision
            {
                ProjectUuid = ProjectUuid,
                RevisionUuid = PendingRevisionUuid,
                PreviousRevisionUuid = RevisionUuid
            };
        }

        /// <summary>
        /// Sets the passed id, or a fresh one, and drops all revision history; only the fresh-id
        /// case also resets the sync state to LocalOnly.
        /// </summary>
        internal void ResetIds(Guid? uuid = null)
        {
            _data.ProjectUuid = uuid ?? Guid.NewGuid();
            _data.RevisionIds.Clear();
            _data.PendingRevisionIds.Clear();
            if (uuid == null)
            {
                _data.SyncState = ProjectSyncState.LocalOnly;
            }
            OnUpdate();
        }

        public void OnUpdate()
        {
            DataUpdated(this, EventArgs.Empty);
        }

        public void UpdateUrl(string url)
        {
            _data.Url = url;
            OnUpdate();
        }

        public void UpdateLatestServerRevisionUuid(Guid revisionUuid)
        {
            _data.LatestServerRevisionUuid = revisionUuid;
            OnUpdate();
        }

        /// <summary>
        /// Returns the first file whose absolute path matches the relative one, as decided by
        /// RelativeMatchesAbsolute, or null.
        /// </summary>
        public SessionFileData GetFileMatchingPath(string relativePath)
        {
            return _data.Files.FirstOrDefault(f => relativePath.RelativeMatchesAbsolute(f.FilePath));
        }

        /// <summary>
        /// Renames every entry equal to original, ignoring case, so duplicates are all moved.
        /// </summary>
        public void MoveFilePath(string original, string moved)
        {
            var matchedFiles = _data.Files.Where(f => f.FilePath.Equals(original, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var file in matchedFiles)
            {
                file.FilePath = moved;
            }
        }
    }
}
