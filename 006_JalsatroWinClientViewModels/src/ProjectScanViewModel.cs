/*
 * Drives the project-scan window. StartProjectScan awaits ProjectsViewModel.ScanAllProjects with
 * the UI dispatcher, a status callback and a fresh cancellation token, then closes the window when
 * the scan returns. UpdateScanState turns each status report into bindable counters and a progress
 * percentage. CancelProjectScan asks for confirmation before cancelling, and closing the view
 * cancels any scan still running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class ProjectScanViewModel : BaseViewModel
  {
    #region constructor (and constants)

    public ProjectScanViewModel(ProjectsViewModel projects)
    {
      this._projects = projects;
      StartProjectScan = new DelegateCommand(this.OnStartProjectScan);
      CancelProjectScan = new DelegateCommand(this.OnCancelProjectScan);
      Close = new DelegateCommand(this.OnCloseWindow);
    }

    #endregion

    /// <summary>
    /// Created for each scan and cleared after a normal finish, so a later cancel or close finds
    /// null and does nothing.
    /// </summary>
    public CancellationTokenSource ScanCancel { get; private set; }
    public DelegateCommand StartProjectScan { get; private set; }
    public DelegateCommand CancelProjectScan { get; private set; }
    public DelegateCommand Close { get; private set; }

    public override bool SupportsProgress
    {
      get { return true; }
    }
    public bool IsScanRunning
    {
      get { return this._isScanRunning; }
      set
      {
        if (this._isScanRunning == value) return;
        this._isScanRunning = value;

        this.OnPropertyChanged("IsScanRunning");
      }
    }
    public double ScanProgress
    {
      get { return this._scanProgress; }
      set
      {
        if (this._scanProgress == value) return;
        this._scanProgress = value;

        this.OnPropertyChanged("ScanProgress");
      }
    }
    public string ScanningFile
    {
      get { return this._scanningFile; }
      set
      {
        if (this._scanningFile == value) return;
        this._scanningFile = value;

        this.OnPropertyChanged("ScanningFile");
      }
    }
    public int FilesScanned
    {
      get { return this._filesScanned; }
      set
      {
        if (this._filesScanned == value) return;
        this._filesScanned = value;

        this.OnPropertyChanged("FilesScanned");
      }
    }
    public int ProjectsFound
    {
      get { return this._projectsFound; }
      set
      {
        if (this._projectsFound == value) return;
        this._projectsFound = value;

        this.OnPropertyChanged("ProjectsFound");
      }
    }

    #region UI action commands

    /// <summary>
    /// This is an async void command handler: if the scan throws, the close step is skipped and
    /// only the finally resets IsScanRunning.
    /// </summary>
    private async void OnStartProjectScan(object obj)
    {
      IsScanRunning = true;
      ScanCancel = new CancellationTokenSource();
      try
      {
        await _projects.ScanAllProjects(Application.Current.Dispatcher,
          UpdateScanState, 
          ScanCancel.Token);

        ScanCancel = null;
        OnCloseWindow(null);
      }
      finally
      {
        IsScanRunning = false;
      }
    }

    private void UpdateScanState(ScanStatusUpdate status)
    {
      // A negative ScannedCount after files were counted resets the display. With FilesScanned at
      // 120, a report of -1 zeroes the count and progress and blanks the file name, leaving
      // ProjectsFound unchanged.
      if (FilesScanned > 0 && status.ScannedCount < 0)
      {
        FilesScanned = 0;
        ScanProgress = 0;
        ScanningFile = "";
        return;
      }
      ProjectsFound = status.ProjectsFound;
      FilesScanned = status.ScannedCount;
      // Progress only moves forward: at 45, a report of 40 is ignored and raises no progress
      // event, while 50 updates both.
      if (status.CompletionPercentage > ScanProgress)
      {
        ScanProgress = status.CompletionPercentage;
        OnProgressChanged(status.CompletionPercentage);
      }
      // A blank current file keeps the last shown name.
      if(!String.IsNullOrWhiteSpace(status.CurrentFile)) ScanningFile = status.CurrentFile;
    }

    private void OnCancelProjectScan(object obj)
    {
      // The dialog defaults to No; any answer other than Yes leaves the scan running.
      if (MessageBox.Show("Are you sure that you want to stop searching?\r\nIf you want to search again, you'll have to start the process over.", "Stop Searching?",
        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
      {
        return;
      }
      this.IsScanRunning = false;
      this.ScanCancel?.Cancel();
    }

    private void OnCloseWindow(object obj)
    {
      OnCloseView(CloseViewEventArgs.Empty);
    }

    public override bool ViewClosing()
    {
      // Cancels any scan still in progress before the base closing logic decides the result.
      this.ScanCancel?.Cancel();
      return base.ViewClosing();
    }

    #endregion

    #region Private fields

    private readonly ProjectsViewModel _projects;

    private bool _isScanRunning;
    private double _scanProgress;
    private string _scanningFile;
    private int _filesScanned;
    private int _projectsFound;
    #endregion
  }
}
