/*
 * Lets the user pick projects to delete until their combined disk size exceeds a required amount.
 * Each wrapped ProjectSizeViewModel calls UpdateSelectedSize when its selection flips, which
 * recomputes the total and re-announces CleanupValid. ExecuteCleanup is enabled only while the
 * selection is valid; it copies the selected projects into ProjectsToDelete and closes the view.
 * Cancel closes the view and leaves ProjectsToDelete null.
 */
using System.Collections.Generic;
using System.Linq;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class ProjectCleanupViewModel : BaseViewModel
  {
    #region constructor

    public ProjectCleanupViewModel(IEnumerable<ProjectSize> projectSizes, long sizeNeeded)
    {
      this._sizeNeeded = sizeNeeded;

      this.ProjectSizes = projectSizes.Select(s => new ProjectSizeViewModel(s, this.UpdateSelectedSize))
                                      .ToList();

      Cancel = new DelegateCommand(_ => OnCloseView(CloseViewEventArgs.Empty));

      ExecuteCleanup = new DelegateCommand(_ =>
      {
        this.ProjectsToDelete = this.ProjectSizes
                                    .Where(s => s.IsSelected)
                                    .Select(s => s.Data)
                                    .ToList();

        OnCloseView(CloseViewEventArgs.Empty);
      }, _ => this.CleanupValid);
    }

    #endregion

    public DelegateCommand Cancel { get; private set; }
    public DelegateCommand ExecuteCleanup { get; private set; }

    public IEnumerable<ProjectSizeViewModel> ProjectSizes { get; private set; }
    public IEnumerable<ProjectSize> ProjectsToDelete { get; private set; }

    public long TotalSelectedSize
    {
      get { return _totalSelectedSize; }
      set
      {
        if (_totalSelectedSize == value) return;
        _totalSelectedSize = value;
        OnPropertyChanged("TotalSelectedSize");
      }
    }

    public long SizeNeeded
    {
      get { return _sizeNeeded; }
    }

    /// <summary>
    /// The comparison is strictly greater: with 500 needed, a selection totalling exactly 500 is
    /// not enough, while 501 is.
    /// </summary>
    public bool CleanupValid
    {
      get { return this.TotalSelectedSize > this.SizeNeeded; }
    }

    private void UpdateSelectedSize()
    {
      // Guards the empty list. Otherwise the total is the sum of SizeOnDisk over the selected
      // rows, with unselected rows counting as zero.
      if(!this.ProjectSizes.Any())
      {
        return;
      }

      this.TotalSelectedSize = this.ProjectSizes.Sum(vm => vm.IsSelected ? vm.Data.SizeOnDisk : 0);
      OnPropertyChanged("CleanupValid");
      this.ExecuteCleanup.CanExecute(null);
    }

    #region Private fields

    private long _totalSelectedSize;
    private readonly long _sizeNeeded;

    #endregion
  }
}
