/*
 * Presents one LocalProject with a monitoring toggle. Changing MonitoringState writes it into the
 * project and starts an unawaited ProjectDataManager save. It then raises both a property change
 * and OnMonitorStateChanged with the project.
 */
using System;
using System.IO;
using System.Linq;
using Jalsatro.Extensions;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
    public class OutOfJalsatroSaveProjectDataViewModel : BaseViewModel
    {
        public delegate void MonitorStateChanged(object sender, ProjectDataEventArgs args);

	    private LocalProject project;

        public LocalProject Project
        {
            get
            {
				return project;
            }
            set
            {
                if (value == project)
                {
                    return;
                }

				project = value;
                OnPropertyChanged();
            }
        }

        public string PathWithOutFileName
        {
            get
            {
                // Needs Project set; for a path such as C:\a\b.als it returns C:\a.
                return Path.GetDirectoryName(Project.FilePath);
            }
        }

        public ProjectMonitoringState MonitoringState
        {
            get { return Project.MonitoringState; }
            set
            {
                // An unchanged value stops here, so nothing is saved or raised.
                if (value == Project.MonitoringState)
                {
                    return;
                }

                Project.MonitoringState = value;
				LogHelper.LogOnError(ProjectDataManager.Instance.SaveAsync(), Log);

                OnPropertyChanged();
                OnMonitorStateChanged(this, new ProjectDataEventArgs(Project));
            }
        }

        public System.Windows.Input.ICommand ToggleClick { get; private set; }

        /// <summary>
        /// Starts with an empty handler, so the setter can raise it without a null check.
        /// </summary>
        public event MonitorStateChanged OnMonitorStateChanged = (e, f) => { };

        public OutOfJalsatroSaveProjectDataViewModel()
        {
            ToggleClick = new DelegateCommand(OnToggleClick);
        }

        private void OnToggleClick(object obj)
        {
            // The project counts as ignored when its path lies within an ignored folder.
            var foundedIgnoredPaths = PersistableApplicationState.Instance.GetOutOfJalsatroIgnoreList().Where(x => Project.FilePath.IsSubPathOf(x)).FirstOrDefault();
            if (foundedIgnoredPaths != null)
            {
                System.Windows.MessageBox.Show("Cannot turn on Monitoring for a project in an ignored folder.", "Project in Ignored folder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                // If the state was already DoNotMonitor the setter returns without notifying, so
                // the next line raises the change itself and the bound toggle is refreshed.
                MonitoringState = ProjectMonitoringState.DoNotMonitor;
                OnPropertyChanged(nameof(MonitoringState));
            }
            else
            {
                // Any state other than Monitor turns into Monitor; Monitor turns into
                // DoNotMonitor.
                MonitoringState = MonitoringState == ProjectMonitoringState.Monitor ? ProjectMonitoringState.DoNotMonitor : ProjectMonitoringState.Monitor;
            }
        }
    }
}
