/*
 * Holds the bindable list of unsynced projects. Replacing the whole collection through Projects
 * raises a change notification; changes to items rely on ObservableCollection's own events.
 */
using System.Collections.ObjectModel;

namespace Jalsatro.WinClient.ViewModels
{
	public class UnsyncedProjectsViewModel : BaseViewModel
	{
		private ObservableCollection<OutOfJalsatroSaveProjectDataViewModel> projects;

		public ObservableCollection<OutOfJalsatroSaveProjectDataViewModel> Projects
		{
			get
			{
				return projects;
			}
			set
			{
				if (projects == value) return;
				projects = value;
				OnPropertyChanged("Projects");
			}
		}

		public UnsyncedProjectsViewModel()
		{
			Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>();
		}
	}
}
