/*
 * Fills the unsynced-projects list with four fixed sample entries, so the list has content without
 * real data. Each entry wraps a LocalProject built from a LocalProjectData that holds a name and
 * one session file path; the entries differ only in their number.
 */
using System.Collections.ObjectModel;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
	public class DesignUnsyncedProjectsViewModel : UnsyncedProjectsViewModel
	{

		public DesignUnsyncedProjectsViewModel()
		{
			// This replaces the collection the base constructor made. Going through the Projects
			// setter raises a change notification, because the new instance differs from the old
			// one.
			Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>();

			Projects.Add(new OutOfJalsatroSaveProjectDataViewModel
			{
				Project = new LocalProject(new LocalProjectData
				{
					Name = "Project1",
					Files =
					{
						new SessionFileData
						{
							FilePath = @"C:\PhatBeatz\Project1 Project\Project.als"
						}
					}
				})
			});
			Projects.Add(new OutOfJalsatroSaveProjectDataViewModel
			{
				Project = new LocalProject(new LocalProjectData
				{
					Name = "Project2",
					Files =
					{
						new SessionFileData
						{
							FilePath = @"C:\PhatBeatz\Project2 Project\Project.als"
						}
					}
				})
			});
			Projects.Add(new OutOfJalsatroSaveProjectDataViewModel
			{
				Project = new LocalProject(new LocalProjectData
				{
					Name = "Project3",
					Files =
					{
						new SessionFileData
						{
							FilePath = @"C:\PhatBeatz\Project3 Project\Project.als"
						}
					}
				})
			});
			Projects.Add(new OutOfJalsatroSaveProjectDataViewModel
			{
				Project = new LocalProject(new LocalProjectData
				{
					Name = "Project4",
					Files =
					{
						new SessionFileData
						{
							FilePath = @"C:\PhatBeatz\Project4 Project\Project.als"
						}
					}
				})
			});
		}
	}
}
