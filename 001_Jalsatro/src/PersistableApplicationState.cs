/*
 * Keeps the application's persisted settings, users, revision records and ignore lists in one
 * PersistableInfo object held in memory. Initialize loads it through the persister, retrying, then
 * falling back to the legacy store and finally to defaults; afterwards it fills in missing
 * collections and values. Getters read the in-memory object, and most setters change it and then
 * Save writes the whole object, also to the legacy store while LatestVersion starts with 1. The
 * shared Instance uses settings.json in the settings folder plus an isolated-storage legacy
 * persister, while the public constructor takes any persister and has no legacy one.
 */
using Newtonsoft.Json;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalsatro
{
    public class PersistableApplicationState : IApplicationState
    {
        /// <summary>
        /// Entries in AllUsers are stored as the user name, this separator and a custom folder
        /// path, such as alice?D:\Music, or as just the name when no folder is set.
        /// </summary>
        private const char UserCustomPathSeparator = '?';
        [Serializable]
        public class PersistableInfo
        {
            private Dictionary<string, PersistedRevision> _persistedRevisionsDictionary;

            public string MachineId { get; set; }

            public PersistableInfo()
            {
                HashToAlsPath = new Dictionary<string, List<string>>();
                PersistedRevisionsDictionary = new Dictionary<string, PersistedRevision>();
                AllUsers = new List<string>();
                UserNamesById = new Dictionary<long, List<string>>();
            }
            private UserInfo userInfo;
            public UserInfo UserInfo
            { 
                // Created on first read, so callers get an empty UserInfo rather than null, even
                // after null is assigned.
                get { return userInfo ?? (userInfo = new UserInfo()); }
                set { userInfo = value; } 
            }
            
            public DateTime LastUpdateRejectionTime { get; set; }
            public string LatestVersion { get; set; }
            public bool IsStartupDisabled { get; set; }
            public bool DisableExplorerFavorite { get; set; }
            public Dictionary<string, PersistedRevision> PersistedRevisionsDictionary
            {
                // Recreated on read whenever the backing field is null, so callers can use it
                // without a null check.
                get { return _persistedRevisionsDictionary ?? (_persistedRevisionsDictionary = new Dictionary<string, PersistedRevision>()); }
                set { _persistedRevisionsDictionary = value; }
            }
            public bool HasLoggedIn { get; set; }
            public Dictionary<string, List<string>> HashToAlsPath { get; set; }
            [Obsolete]//  Can be removed after 2.0 - migrated into AllUser
			public string JalsatroFolder { get; set; }
            public string PrimaryUser { get; set; }
            public List<string> AllUsers { get; set; }
            /// <summary>
            /// Maps a user id to every user name seen with it; filled by AddUserIdMapping.
            /// </summary>
            public Dictionary<long, List<string>> UserNamesById { get; set; }

            public bool IsTransferDisabled { get; set; }
            /// <summary>
            /// Null means no choice has been stored yet; Initialize and
            /// SetSaveOutOfJalsatroIfDefault fill it.
            /// </summary>
            public bool? IsSaveOutOfJalsatroOn { get; set; }
            
            public List<string> IgnoredOutOfJalsatroDirectories { get; set; }
            public bool? IsAutoSync { get; set; }

            /// <summary>
            /// Highest default ignore set version already merged by AddDefaultIgnorePaths.
            /// </summary>
            public Decimal DefaultIgnoresSet { get; set; }
        }

        private IPersisterWithReset<PersistableInfo> persister;
        
        //If you hit this 1.x storage only exists, continue using this when saving (extracted from IsolatedStorage), and this persister is removed
        private IPersisterWithReset<PersistableInfo> legacyPersister;

        private PersistableApplicationState.PersistableInfo _info = new PersistableApplicationState.PersistableInfo();

        private PersistableApplicationState()
        {
            persister = new JsonNetSerializationPersister<PersistableApplicationState.PersistableInfo>(Path.Combine(JalsatroDirectory.SettingsFolderPath,"settings.json"), true);
            legacyPersister = new BinarySerializationToIsolatedStoragePersister<PersistableApplicationState.PersistableInfo>();
            Initialize();
        }

        public PersistableApplicationState(IPersisterWithReset<PersistableApplicationState.PersistableInfo> persister)
        {
            this.persister = persister;
            Initialize();
        }

        public bool IsExistingInstall
        {
            get;
            private set;
        }

        private void Save(PersistableInfo info)
        {
            // The legacy store keeps receiving writes only while a legacy persister exists and the
            // stored version is 1.x.
            if(legacyPersister != null && _info.LatestVersion != null && _info.LatestVersion.StartsWith("1."))
                legacyPersister.Save(info);
            persister.Save(info);
        }

        private PersistableInfo Load()
        {
            var i = 0;

            var sett = persister.Load();
            // The first read plus five retries, six attempts in all, before falling back.
            while (sett == null && i++ < 5)
            {
                sett = persister.Load();
            }

            //  Can remove after 2.0 - this code checks to see if the user had a 1.0 install.
            if (sett == null)
            {
                i = 0;
                // Up to five reads of the legacy store, skipped when there is none; if all of them
                // fail, defaults are used.
                while(sett == null && legacyPersister != null && i++ < 5)
                {
                    sett = legacyPersister.Load();
                }
                if(sett == null)
                    sett = new PersistableInfo();
            }

            return sett;
        }

        public void Reset(bool hard)
        {
            if (hard)
            {
                // A hard reset clears the store and reloads it, so a new MachineId is generated
                // and saved if the reloaded data has none.
                persister.Reset();
                Initialize();
            }
            else
            {
                // A soft reset forgets the login, the version, the revision records and the sync
                // choices, but keeps MachineId, users, custom folders and ignore lists.
                _info.UserInfo = null;
                _info.LatestVersion = null;
                _info.PersistedRevisionsDictionary.Clear();
                _info.IsTransferDisabled = false;
                _info.IsAutoSync = null;
                _info.IsSaveOutOfJalsatroOn = null;
                Save(_info);
            }
        }

        private void Initialize()
        {
            // Read before loading, so it reflects whether stored data existed before any defaults
            // are written.
            IsExistingInstall = persister.DataExists;

            _info = Load();

            // A machine id is generated once and saved right away, so it stays stable across runs.
            if (String.IsNullOrWhiteSpace(_info.MachineId))
            {
                _info.MachineId = Guid.NewGuid().ToString("N");
                Save(_info);
            }

            if(_info.AllUsers == null)
            {
                _info.AllUsers = new List<string>();
            }

            if(_info.UserNamesById == null)
            {
                _info.UserNamesById = new Dictionary<long, List<string>>();
            }

            if(_info.IgnoredOutOfJalsatroDirectories == null)
            {
                _info.IgnoredOutOfJalsatroDirectories = new List<string>();
            }

            // Existing installs default to not monitoring saves outside Jalsatro, and new installs
            // default to monitoring.
            if(!_info.IsSaveOutOfJalsatroOn.HasValue)
            {
                if (IsExistingInstall)
                {
                    _info.IsSaveOutOfJalsatroOn = false;
                }
                else
                {
                    _info.IsSaveOutOfJalsatroOn = true;
                }
            }
        }
		
        /// <summary>
        /// True only when the last AddUser call saw a user name not yet in AllUsers; GetFirstLogin
        /// reports it.
        /// </summary>
        private bool _isFirstLogin;
        private void AddUser(string userName, long userId)
        {
            if (String.IsNullOrEmpty(userName))
                return;
            // The first user ever added becomes the primary user.
            if (String.IsNullOrEmpty(_info.PrimaryUser))
                _info.PrimaryUser = userName;
            if (_info.AllUsers == null)
            {
                _info.AllUsers = new List<string>();
            }
            // Compared by name alone, so a stored custom folder suffix does not make a known user
            // look new.
            if (!GetAllUsers().Contains(userName))
            {
                _isFirstLogin = true;
                _info.AllUsers.Add(userName);
            }
            else
                _isFirstLogin = false;
            AddUserIdMapping(userName, userId);
        }

        private bool AddUserIdMapping(string userName, long userId)
        {
            if (_info.UserNamesById == null)
            {
                _info.UserNamesById = new Dictionary<long, List<string>>();
            }

            // Returns true only when the mapping changed, letting callers save only then. For
            // example, id 7 seen first as alice and then as alice2 ends up as 7 -> [alice,
            // alice2].
            if (!_info.UserNamesById.ContainsKey(userId))
            {
                _info.UserNamesById.Add(userId, new List<string> { userName });
                return true;
            }
            else if (!_info.UserNamesById[userId].Contains(userName))
            {
                _info.UserNamesById[userId].Add(userName);
                return true;
            }

            return false;
        }

        public void SetUserInfo(UserInfo userInfo)
        {
            _info.UserInfo = userInfo;
            if (userInfo != null)
            {
                AddUser(userInfo.UserName, userInfo.Id);
            }
            // Saves on every call, null included.
            Save(_info);
        }

        private void UpgradeLegacyPersistedLogin(UserInfo userInfo)
        {
            if (userInfo == null)
                return;
            //existing user, get them into the list of users
            if (String.IsNullOrEmpty(_info.PrimaryUser))
            {
                // A stored login with no primary user is registered as a user, but because that
                // login already existed, _isFirstLogin is reset to false afterwards.
                AddUser(userInfo.UserName, userInfo.Id);
                Save(_info);
                _isFirstLogin = false;
            }
        }

        public UserInfo GetUserInfo()
        {
            var user = _info.UserInfo;
            UpgradeLegacyPersistedLogin(user);
            // Keeps the id-to-name map up to date on every read and saves only when the map grew.
            var changed = AddUserIdMapping(user.UserName, user.Id);

            if (changed)
            {
                Save(_info);
            }

            return user;
        }

        public string GetCurrentUserName()
        {
            var user = GetUserInfo();
            return user != null ? user.UserName : null;
        }

        public string GetPrimaryUser()
        {
            return _info.PrimaryUser;
        }

        public IEnumerable<string> GetAllUsers()
        {
            // Strips any custom folder part, so alice?D:\Music yields alice.
            return _info.AllUsers.Select(userPath => userPath.Split(UserCustomPathSeparator).FirstOrDefault());
        }

        public bool IsAuthenticated
        {
            // Checks the field directly, because the property getter would create an empty
            // UserInfo and hide a missing login.
            get { return _info.UserInfo != null && UserInfo.UserAuthenticationIsValid(_info.UserInfo); }
        }

        public void SetMachineId(string machineId)
        {
            _info.MachineId = machineId;
            Save(_info);
        }

        public string GetMachineId()
        {
            return _info.MachineId;
        }

        public string GetLatestVersion()
        {
            return _info.LatestVersion;
        }

        public void SetLatestVersion(string newVersion)
        {
            _info.LatestVersion = newVersion;
            Save(_info);
        }

        public DateTime GetLastUpdateRejectionTime()
        {
            return _info.LastUpdateRejectionTime;
        }

        public void SetLastUpdateRejectionTime(DateTime time)
        {
            _info.LastUpdateRejectionTime = time;
            Save(_info);
        }

        public void ClearRevisionsForFolder(string directory)
        {
            string matchPath = directory.ToLower();
            // Matches keys whose directory, in proj/ form, equals the argument ignoring case. The
            // removals are not saved here and reach the store only with the next Save.
            var findKeys = _info.PersistedRevisionsDictionary.Where(kvp => PathTranslator.GetRelativeDirectory(kvp.Key).ToLower() == matchPath).ToList();
            foreach (var kvp in findKeys)
            {
                _info.PersistedRevisionsDictionary.Remove(kvp.Key);
            }
        }

        public void SetRevisionFromDownload(string relativePath, PersistedRevision revision)
        {
            if (revision == null)
            {
                // A null revision removes the record for that path.
                _info.PersistedRevisionsDictionary.Remove(relativePath);
            }
            else
            {
                _info.PersistedRevisionsDictionary[relativePath] = revision;
            }
            Save(_info);
        }

        public PersistedRevision GetRevisionForUpload(string relativePath)
        {
            PersistedRevision previous;
            if (_info.PersistedRevisionsDictionary.TryGetValue(relativePath, out previous))
            {
                // Rotates the stored record in place: the current id becomes the previous one, and
                // a new id is assigned and saved.
                previous.PreviousRevisionUuid = previous.RevisionUuid;
                previous.RevisionUuid = Guid.NewGuid();
                Save(_info);
            }
            else
            {
                // An unknown path gets a fresh revision with no previous id, and that revision is
                // not stored.
                previous = new PersistedRevision
                {
                    PreviousRevisionUuid = null, 
                    RevisionUuid = Guid.NewGuid()
                };
            }
            return previous;
        }

        public PersistedRevision GetLocalRevisionForProject(string relativePath)
        {
            PersistedRevision previous;
            if (_info.PersistedRevisionsDictionary.TryGetValue(relativePath, out previous))
            {
                return previous;
            }
            return null;
        }

        public bool GetStartupItemDisabled()
        {
            return _info.IsStartupDisabled;
        }

        public void SetStartupItemDisabled(bool isDisabled)
        {
            _info.IsStartupDisabled = isDisabled;
            Save(_info);
        }

        public void SetShowInExplorerFavorites(bool value)
        {
            // Stored inverted, so the default false means favorites are shown.
            _info.DisableExplorerFavorite = !value;
            Save(_info);
        }

        public bool GetShowInExplorerFavorites()
        {
            return !_info.DisableExplorerFavorite;
        }

        public bool GetFirstLogin()
        {
            return _isFirstLogin;
        }

        public string GetProjectPathFromUuid(Guid projectUuid)
        {
            // Returns the key of the first record with that project id in dictionary order, or
            // null when none matches.
            return _info.PersistedRevisionsDictionary.FirstOrDefault(kvp => kvp.Value.ProjectUuid == projectUuid).Key;
        }

        public Guid? GetProjectUuidFromPath(string path)
        {
            string matchPath = path.ToLower();
            // Compares lower-cased keys, so proj/A.als and proj/a.als match; the first match wins.
            var matches = _info.PersistedRevisionsDictionary.Where(kvp => kvp.Key.ToLower() == matchPath).ToList();
            if (!matches.Any())
                return null;
            KeyValuePair<string, PersistedRevision> kvp1 = matches.First();
            return kvp1.Value.ProjectUuid;
        }


        /// <summary>
        /// Get the first project with this name, null if not found
        /// </summary>
        public Guid? GetProjectUuidFromRelativeDirectory(string directory)
        {
            string matchPath = directory.ToLower();
            // Uses the same directory form that GetRelativeDirectory produces, so the argument
            // should look like proj/.
            var matches = _info.PersistedRevisionsDictionary.Where(kvp => PathTranslator.GetRelativeDirectory(kvp.Key).ToLower() == matchPath).ToList();
            if (!matches.Any())
                return null;
            KeyValuePair<string, PersistedRevision> kvp1 = matches.First();
            return kvp1.Value.ProjectUuid;
        }

        public void SetCustomJalsatroFolderPath(string folder, string username = null)
        {
            // Falls back to the primary user when no name is given.
            string usernameToUse = !String.IsNullOrWhiteSpace(username) ? username :_info.PrimaryUser;
            // Looks up the user's existing entry, so setting a folder replaces that entry rather
            // than duplicating it; a null folder stores the bare name.
            var v = _info.AllUsers.IndexOf(GetUserString(usernameToUse));
            var newUser = string.Format("{0}{1}{2}", usernameToUse, folder != null ? UserCustomPathSeparator.ToString() : String.Empty, folder);
            if (v >= 0)
            {
                _info.AllUsers[v] = newUser;
            }
            else
            {
                _info.AllUsers.Add(newUser);
            }
            Save(_info);
        }

        public string GetCustomJalsatroFolderPath(string username = null)
        {
            //  Can be removed after 2.0
            if (username == null)    //  Don't perform this migration if the caller is looking for something else
            {
                // A folder stored in the old single-user field is moved into the primary user's
                // entry and then cleared. The Save inside that call runs before the clearing, so
                // the cleared field reaches the store with the next Save.
                if (!String.IsNullOrEmpty(_info.JalsatroFolder))
                {
                    SetCustomJalsatroFolderPath(_info.JalsatroFolder, null);    //  This will write it into the user section
                    _info.JalsatroFolder = null;
                }
            }

            var usernameToUse = username ?? _info.PrimaryUser;

            var user = GetUserString(usernameToUse);
            if (user == null)
                return null;
            // Returns the part after the separator, or null when the entry has no custom folder.
            return user.Split(UserCustomPathSeparator).ElementAtOrDefault(1);
        }

        private string GetUserString(string owner)
        {
            // Matches on the name part only and returns the full stored entry, or null.
            return _info.AllUsers.FirstOrDefault(user => user.Split(UserCustomPathSeparator).FirstOrDefault() == owner);
        }

        public bool GetTransfersDisabled()
        {
            return _info.IsTransferDisabled;
        }

        public void SetTransfersDisabled(bool isDisabled)
        {
            _info.IsTransferDisabled = isDisabled;
            Save(_info);
        }

        public string GetAllSettings()
        {
            try
            {
                // Any serialization failure yields N/A instead of an exception.
                var s = JsonConvert.SerializeObject(_info, Newtonsoft.Json.Formatting.Indented);
                return s;
            }
            catch
            {
                return "N/A";
            }
        }

        public void RemoveProjects(string path)
        {
            // Removes records whose key starts with the path (case-sensitive) and whose previous
            // revision id is Guid.Empty. A null previous id does not equal Guid.Empty, so those
            // records stay.
            var findKeys = _info.PersistedRevisionsDictionary.Where(kvp => kvp.Key.StartsWith(path) && kvp.Value.PreviousRevisionUuid == System.Guid.Empty).ToList();
            foreach (var kvp in findKeys)
            {
                _info.PersistedRevisionsDictionary.Remove(kvp.Key);
            }//foreach

            Save(_info);
        }

        public bool GetSaveOutOfJalsatro()
        {
            // Logs and treats an unset value as on; Initialize normally sets it, so this is a
            // fallback.
            if(!_info.IsSaveOutOfJalsatroOn.HasValue)
            {
                LogHelper.AppEventDetail(LogHelper.DefaultLog, "Setting Out Of Jalsatro true from last fallback");
                return true;
            }
            return _info.IsSaveOutOfJalsatroOn.Value;
        }

        public void SetOutOfJalsatroMonitoring(bool isMonitoring)
        {
            _info.IsSaveOutOfJalsatroOn = isMonitoring;
            Save(_info);
        }

        public void SetSaveOutOfJalsatroIfDefault(bool isMonitoring)
        {
            // Only fills in a value when none is stored, so an explicit choice always wins.
            if(_info.IsSaveOutOfJalsatroOn.HasValue)
            {
                return;
            }
            
            LogHelper.AppEventDetail(LogHelper.DefaultLog, String.Format("Setting Out Of Jalsatro {0} from active default", isMonitoring));
            _info.IsSaveOutOfJalsatroOn = isMonitoring;
            Save(_info);
        }

        public IEnumerable<string> GetOutOfJalsatroIgnoreList()
        {
            return _info.IgnoredOutOfJalsatroDirectories;
        }

        public void AddIgnoredDirectory(string path)
        {
            if(!_info.IgnoredOutOfJalsatroDirectories.Contains(path))
            {
                _info.IgnoredOutOfJalsatroDirectories.Add(path);
                Save(_info);
            }
        }

        public void RemoveIgnoredDirectory(string path)
        {
            if(_info.IgnoredOutOfJalsatroDirectories.Contains(path))
            {
                _info.IgnoredOutOfJalsatroDirectories.Remove(path);
                Save(_info);
            }
        }

        public void AddDefaultIgnorePaths(IDictionary<Decimal, IEnumerable<string>> sets)
        {
            // Returns early on an empty set, where Max would throw.
            if (!sets.Any())
                return;

            var maximumVersion = sets.Keys.Max();

            // Each set has a decimal version, and only sets newer than the stored one are merged.
            // With stored 1.0 and sets 1.0, 1.1 and 2.0, the paths from 1.1 and 2.0 are added and
            // 2.0 is recorded, so a later call with the same sets does nothing.
            if (_info.DefaultIgnoresSet >= maximumVersion)
                return;

            foreach(var pair in sets)
            {
                if (_info.DefaultIgnoresSet >= pair.Key)
                    continue;

                foreach(var path in pair.Value)
                {
                    // Paths already present, whether from other sets or from the user, are
                    // skipped.
                    if(!_info.IgnoredOutOfJalsatroDirectories.Contains(path))
                    {
                        _info.IgnoredOutOfJalsatroDirectories.Add(path);
                    }
                }
            }

            _info.DefaultIgnoresSet = maximumVersion;
            Save(_info);
        }

        public bool GetAutoSync()
        {
            if(!_info.IsAutoSync.HasValue)
            {
                // Auto sync stays off until it is explicitly set.
                return false; // default to false
            }

            return _info.IsAutoSync.Value;
        }

        public void SetAutoSync(bool isAutoSync)
        {
            _info.IsAutoSync = isAutoSync;
            Save(_info);
        }

        /// <summary>
        /// Shared instance built with the private constructor, so settings load when the class is
        /// first used.
        /// </summary>
        public static PersistableApplicationState Instance = new PersistableApplicationState();
    }

    [Serializable]
    public class PersistedRevision
    {
        /// <summary>
        /// Revision record for each relative project path; PreviousRevisionUuid and RevisionUuid
        /// are rotated by GetRevisionForUpload.
        /// </summary>
        public Guid? ProjectUuid { get; set; }
        public Guid? PreviousRevisionUuid { get; set; }
        public Guid? RevisionUuid { get; set; }
    }
}
