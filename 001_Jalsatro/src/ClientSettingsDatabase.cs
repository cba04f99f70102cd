/*
 * Keeps the list of known local projects in memory and persists it as JSON through
 * JsonNetSerializationPersister. Initialize must run before loading or saving: it builds a file
 * name from the deployment environment and the current user, creates the persister and loads the
 * data. A missing file, failed read or null list becomes an empty list. AddProject replaces equal
 * entries and starts a background save. ClientProjectData versions the file so an older file loses
 * its project list on load.
 */
namespace Jalsatro
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public class ClientSettingsDatabase
    {
        /// <summary>
        /// Shared instance; the private constructor keeps other code from creating more.
        /// </summary>
        public static ClientSettingsDatabase Instance = new ClientSettingsDatabase();

        private static log4net.ILog Log = LogManager.GetLogger("ClientSettingsDatabase");

        /// <summary>
        /// _saveSync orders the start of saves, while _initSync guards Initialize and Reset
        /// swapping the persister and data.
        /// </summary>
        private static readonly object _saveSync = new object();
        private static readonly object _initSync = new object();

        private JsonNetSerializationPersister<ClientProjectData> _projectPersister;
        private ClientProjectData _projectData = new ClientProjectData();

        private ClientSettingsDatabase()
        {
        }

        /// <summary>
        /// username is not consulted. The live list is returned, so callers see later additions and
        /// removals.
        /// </summary>
        public IEnumerable<LocalProjectData> GetKnownProjectsForUser(string username)
        {
            return this._projectData.KnownProjects;
        }

        public void AddProject(LocalProjectData project)
        {

            if (project == null) return;

            try
            {
                // Equality means the same ProjectUuid and the same file paths in the same order.
                // An entry with the same UUID but a different file list is kept alongside the new
                // one.
                var existingInstances = _projectData.KnownProjects.Where(p => p != null && p.Equals(project)).ToList();

                if (existingInstances.Any())
                {
                    _projectData.KnownProjects.RemoveAll(e => existingInstances.Contains(e));
                }

                LogHelper.AppEventDetail(Log, string.Format("Adding project {0}", project?.Name));

                this._projectData.KnownProjects.Add(project);
                // Not awaited, so AddProject returns before the file is written; failures are only
                // logged.
                this.SaveProjects();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Add Project data", e);
            }
        }

        public bool RemoveProject(LocalProjectData project)
        {
            LogHelper.AppEventDetail(Log, string.Format("Removing project {0}", project?.Name));

            // Removes only the first equal entry and does not save, so the change is persisted
            // only by a later save.
            return this._projectData.KnownProjects.Remove(project);
        }

        public void SaveProjects()
        {
            LogHelper.LogOnError(this.SaveAsync(this._projectData), Log);
        }

        public async Task SaveProjectsAsync()
        {
            await this.SaveAsync(this._projectData);
        }

        private async Task SaveAsync(ClientProjectData projects)
        {
            try
            {
                Task saveTask;
                // The lock covers only starting the save. The persister's SaveAsync serializes
                // synchronously and stamps the latest Version before its first await, so each
                // snapshot is taken under the lock and the file write runs afterward.
                lock (_saveSync)
                {
                    saveTask = this._projectPersister.SaveAsync(projects);
                }
                await saveTask;
            }
            catch (Exception e)
            {
                // Failures, including a null persister when Initialize has not run, are logged
                // rather than thrown to callers.
                LogHelper.ExceptionHandled(Log, "Client data save", e);
            }
        }

        private ClientProjectData Load()
        {
            ClientProjectData data = null;
            try
            {
                // Returns null when the file does not exist. Older versions are already upgraded
                // by the persister before they reach this point.
                data = this._projectPersister.Load();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "ClientProjectData load", e);
            }

            if (data == null)
            {
                Log.Warn("Existing data loaded as null. Creating new.");
                return new ClientProjectData();
            }
            if (data.KnownProjects == null)
            {
                Log.Warn("Existing data loaded with null projects list. Creating new.");
                data.KnownProjects = new List<LocalProjectData>();
            }
            Log.Debug(string.Format("Loaded existing data with {0} projects.", data.KnownProjects.Count));
            return data;
        }

        public void Reset()
        {
            lock (_initSync)
            {
                this._projectPersister = null;
                this._projectData = new ClientProjectData();
            }
        }

        public void Initialize(string currentUser)
        {
            lock (_initSync)
            {
                string prefix = string.Empty;
                // For example, staging with a user who is not the primary user gives
                // ProjectDataStaging-user2.meta, while production with the primary user gives
                // ProjectData.meta.
                if (DeploymentDetector.GetDeploymentEnvironment() == "staging")
                {
                    prefix = "Staging";
                }

                string suffix = string.Empty;
                if (currentUser != PersistableApplicationState.Instance.GetPrimaryUser())
                {
                    suffix = string.Format("-{0}", currentUser);
                }

                string fileName = string.Format("ProjectData{0}{1}.meta", prefix, suffix);
                this._projectPersister = new JsonNetSerializationPersister<ClientProjectData>(Path.Combine(JalsatroDirectory.SettingsFolderPath, fileName));

                // Loading under the same lock keeps Reset from swapping the persister or data
                // partway through.
                this._projectData = this.Load();
            }
        }
    }

    /// <summary>
    /// Version is stored in the file. The default UpgradeData leaves the data unchanged.
    /// </summary>
    public abstract class VersionedDataBase : IVersionedData
    {
        public decimal Version { get; set; }

        public abstract decimal GetLatestVersion();

        public virtual void UpgradeData()
        {
            return;
        }
    }

    public class ClientProjectData : VersionedDataBase
    {
        // version of scheme for last time every upgraded settings file was saved
        // increase version when making changes to LocalProjectData class
        // if File format version is below this value, Client should clear project history
        public const decimal LatestVersion = 1.0m;
        
        public List<LocalProjectData> KnownProjects { get; set; }

        public ClientProjectData()
        {
            // New instances start with an empty list; deserialization can still set it to null,
            // which Load replaces.
            this.KnownProjects = new List<LocalProjectData>();
        }

        public override decimal GetLatestVersion()
        {
            return LatestVersion;
        }

        public override void UpgradeData()
        {
            // The only upgrade is clearing history. A file whose Version is missing reads as 0,
            // which is below 1.0, so its projects are dropped.
            if (this.Version < LatestVersion)
            {
                this.KnownProjects.Clear();
            }
        }
    }
}
