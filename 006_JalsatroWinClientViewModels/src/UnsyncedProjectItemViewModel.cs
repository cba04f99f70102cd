/*
 * Project row for an unsynced project, built with sort index 5.
 */
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class UnsyncedProjectItemViewModel : ProjectItemViewModelBase
  {
    public UnsyncedProjectItemViewModel(LocalProject project)
      : base(project, 5)
    {
    }
  }
}
