/*
 * Manages the directories excluded from monitoring and keeps the persisted ignore list in
 * PersistableApplicationState in step with the bound IgnoredDirectories collection. On
 * construction it loads the stored list through GetExistingDirectories. Adding a folder prompts
 * for it and warns when entries in Projects lie under it. Confirming marks those projects
 * DoNotMonitor before the folder is stored. Removing drops the selected directory from both the
 * stored list and the collection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.ViewModels
{
	public class IgnoredFoldersViewModel : BaseViewModel
	{
		private string selectedDirectory;

		public ObservableCollection<OutOfJalsatroSaveProjectDataViewModel> Projects { get; }
		public DelegateCommand AddDirectoryCommand { get; }
		public DelegateCommand RemoveDirectoryCommand { get; }
		public ObservableCollection<string> IgnoredDirectories { get; }

		public string SelectedDirectory
		{
			get { return selectedDirectory; }
			set
			{
				if (value == selectedDirectory) return;
				selectedDirectory = value;
				OnPropertyChanged(nameof(SelectedDirectory));
				// The remove command is enabled only while a directory is selected, so its
				// CanExecute has to be re-queried on every selection change.
				RemoveDirectoryCommand.RaiseCanExecuteChanged();
			}
		}

		public IgnoredFoldersViewModel()
		{
			var outOfJalsatroIgnoredDirectories = PersistableApplicationState.Instance.GetOutOfJalsatroIgnoreList();
			IgnoredDirectories = new ObservableCollection<string>(outOfJalsatroIgnoredDirectories.GetExistingDirectories());

			// This starts empty, so until entries are added, choosing a folder shows no warning
			// and changes no project's state.
			Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>();

			AddDirectoryCommand = new DelegateCommand(OnAddDirectory, x=>true);
			RemoveDirectoryCommand = new DelegateCommand(OnRemoveDirectory, x => SelectedDirectory != null);
		}

		private void OnRemoveDirectory(object obj)
		{
			PersistableApplicationState.Instance.RemoveIgnoredDirectory(SelectedDirectory);
			IgnoredDirectories.Remove(SelectedDirectory);
		}

		private void OnAddDirectory(object obj)
		{
			var dialog = new FolderBrowserDialog();
			var result = dialog.ShowDialog();
			var isAcceptable = true;

			if (result == DialogResult.OK)
			{
				var selectedPath = dialog.SelectedPath;
				// A project counts as inside the folder when its path lies within the chosen path.
				var projectsInPath = Projects.Where(x => x.PathWithOutFileName.IsSubPathOf(selectedPath)).ToList();
				// For example, two projects under the folder produce "monitoring 2 projects ...
				// uploading of those projects". No is the default button, so the user has to pick
				// Yes explicitly.
				if (projectsInPath.Any())
					isAcceptable = MessageBox.Show(
						string.Format(
							"Jalsatro is currently monitoring {0} {1} in the folder '{2}'; adding it to the ignore list will disable the uploading of {3} {1}.\n\nDo you want to continue?",
							projectsInPath.Count(),
							projectsInPath.Count() == 1 ? "project" : "projects",
							selectedPath,
							projectsInPath.Count() == 1 ? "that" : "those")
						, "Ignoring Monitored Path", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2) == DialogResult.Yes;

				// If no project lies in the folder, isAcceptable stays true and the folder is
				// added without a prompt.
				if (isAcceptable)
				{
					foreach (var item in projectsInPath)
					{
						item.Project.MonitoringState = ProjectMonitoringState.DoNotMonitor;
					}
					PersistableApplicationState.Instance.AddIgnoredDirectory(selectedPath);
					IgnoredDirectories.Add(selectedPath);
				}
			}
		}
	}
}
