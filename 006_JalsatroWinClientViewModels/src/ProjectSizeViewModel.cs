/*
 * Wraps one ProjectSize with a selection flag. On each real change it raises IsSelected and then
 * calls the owner's callback, which lets ProjectCleanupViewModel recompute its total.
 */
using System;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class ProjectSizeViewModel : BaseViewModel
  {
    #region constructor

    public ProjectSizeViewModel(ProjectSize data, Action selectionChanged)
    {
      _selectionChanged = selectionChanged;
      this.Data = data;
    }

    #endregion

    public bool IsSelected
    {
      get { return _isSelected; }

      set
      {
        if(_isSelected == value) return;

        _isSelected = value;
        this.OnPropertyChanged("IsSelected");
        // A null callback is allowed; setting the same value skips both the notification and the
        // callback.
        if (_selectionChanged != null) _selectionChanged();
      }
    }

    public ProjectSize Data { get; private set; }

    #region Private fields

    private bool _isSelected;
    private readonly Action _selectionChanged;

    #endregion
  }
}
