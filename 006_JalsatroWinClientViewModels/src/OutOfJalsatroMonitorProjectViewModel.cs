/*
 * Backs a prompt about a single project path. Yes broadcasts "SaveToJalsatro" and
 * "AddToJalsatroFileWatcher" with the path. No reports the choice through MixpanelManager and
 * broadcasts "AddToUnSyncedProjectList" with the project data looked up by path. Both then hide
 * the prompt. The auto-sync switch reads and writes the persisted application state, and switching
 * it on also runs the Yes path at once.
 */
using System;
using System.Threading.Tasks;
using Courier;
using Jalsatro.Applications;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
    public class OutOfJalsatroMonitorProjectViewModel : ProjectItemViewModelBase
    {
        private string _projectName;

        private Guid _projectUuid;

        private string _projectPath;

        private bool _showMonitorUpdate;

        public string ProjectName
        {
            get
            {
                return _projectName;
            }
            set
            {
                // These setters raise a change on every assignment, even an unchanged value.
                _projectName = value;
                OnPropertyChanged();
            }
        }

        public Guid ProjectUuid
        {
            get
            {
                return _projectUuid;
            }
            set
            {
                _projectUuid = value;
                OnPropertyChanged();
            }
        }

        public string ProjectPath
        {
            get
            {
                return _projectPath;
            }
            set
            {
                _projectPath = value;
                OnPropertyChanged();
            }
        }

        public bool ShowMonitorUpdate
        {
            get
            {
                return _showMonitorUpdate;
            }
            set
            {
                _showMonitorUpdate = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand Yes { get; private set; }

        public DelegateCommand No { get; private set; }

        public AudioProjectType ProjectType { get; set; }

        public bool IsAutoSync
        {
            get { return PersistableApplicationState.Instance.GetAutoSync(); }
            set
            {
                if (value == PersistableApplicationState.Instance.GetAutoSync())
                {
                    return;
                }

                // Since value differs from the stored flag here, storing its negation stores value
                // itself.
                PersistableApplicationState.Instance.SetAutoSync(!IsAutoSync);
                // The MixpanelManager call runs on a worker thread and is not awaited; its task is
                // handed to LogHelper.LogOnError with this view model's logger.
                LogHelper.LogOnError(Task.Run(() =>
                {
                    MixpanelManager.Instance.AutoSyncPreferenceChanged(value);
                }), Log);
                OnPropertyChanged();

                // Only the off-to-on change saves the project straight away; turning auto-sync off
                // does nothing more.
                if (value)
                {
                    OnSaveToSyncedProjects(null);
                }
            }
        }

        /// <summary>
        /// Passes null and the OutOfJalsatro section to the base; the commands have no predicate,
        /// so both stay enabled.
        /// </summary>
        public OutOfJalsatroMonitorProjectViewModel() : base(null, ProjectSectionType.OutOfJalsatro)
        {
            Yes = new DelegateCommand(OnSaveToSyncedProjects);
            No = new DelegateCommand(OnDontSaveToSyncedProjects);
        }

        private void OnDontSaveToSyncedProjects(object obj)
        {
            LogHelper.LogOnError(Task.Run(() =>
            {
                MixpanelManager.Instance.ProjectNotSynced();
            }), Log);

            // The project data is fetched by ProjectPath at the moment No is chosen.
            var projectData = ProjectDataManager.Instance.GetProjectData(ProjectPath);
            MediatorFactory.GetMediator().BroadcastMessage("AddToUnSyncedProjectList", projectData);
            ShowMonitorUpdate = false;
        }

        private void OnSaveToSyncedProjects(object obj)
        {
            MediatorFactory.GetMediator().BroadcastMessage("SaveToJalsatro", ProjectPath);
            MediatorFactory.GetMediator().BroadcastMessage("AddToJalsatroFileWatcher", ProjectPath);
            ShowMonitorUpdate = false;
        }
    }
}
