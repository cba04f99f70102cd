/*
 * Project row for a synced project, created with sort index 1; FromUnsynced wraps the same
 * LocalProject instance in a new synced row.
 */
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class SyncedProjectItemViewModel : ProjectItemViewModelBase
  {
    public SyncedProjectItemViewModel(LocalProject project)
      : base(project, 1)
    {      
    }

    public static SyncedProjectItemViewModel FromUnsynced(UnsyncedProjectItemViewModel unsynced)
    {
      return new SyncedProjectItemViewModel(unsynced.Project);
    }

  }
}
