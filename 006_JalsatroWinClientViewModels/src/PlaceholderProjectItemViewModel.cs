/*
 * A non-selectable list entry that shows fixed text; its StartProjectScan command broadcasts a
 * ShowProjectScan request that carries the parent projects view model.
 */
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class PlaceholderProjectItemViewModel : ProjectItemViewModelBase
  {
    private readonly ProjectsViewModel _parent;
    /// <summary>
    /// A null project makes the base build an empty one and skip its commands and mediator
    /// subscriptions. An omitted parent is broadcast as null.
    /// </summary>
    public PlaceholderProjectItemViewModel(string text, int sortIndex, ProjectsViewModel parent = null) : base(null, sortIndex)
    {
      _parent = parent;
      Text = text;
      StartProjectScan = new DelegateCommand(OnStartProjectScan);
    }

    public string Text { get; private set; }

    public override bool IsNonSelectable
    {
      get { return true; }
    }

    public bool IsScanSource { get; set; }

    public DelegateCommand StartProjectScan { get; private set; }

    private void OnStartProjectScan(object obj)
    {
      MediatorFactory.GetMediator().BroadcastMessage("ShowProjectScan", _parent);
    }
  }
}
