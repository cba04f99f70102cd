/*
 * Keeps one observable list of project rows (header placeholders, synced items, unsynced items and
 * a pending out-of-folder item) and exposes a sorted, filtered default view of it to the UI. The
 * list is filled by Initialize, which loads synced projects through ProjectsBusiness and, when
 * saving outside the sync folder is allowed, scans the disks. Afterwards, mediator messages
 * registered in the constructor add, remove, scroll to or re-sort rows. Most list changes are
 * marshalled onto the WPF dispatcher and then run RefreshProjects, which re-applies sort and
 * filter and raises the derived properties. IsProjectsRetrieved is false while a load or scan
 * runs, and it blocks server refreshes in that time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommonServiceLocator;
using Microsoft.Win32;
using Jalsatro.Api;
using Jalsatro.Extensions;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public class ProjectsViewModel : BaseViewModel
  {
    /// <summary>
    /// Counts both unsynced rows and pending out-of-folder rows, so a single pending item still
    /// shows a count of 1.
    /// </summary>
    public int UnsyncedProjectCount => this.UnsyncedProjects.Count() + this.NewUnsyncedProjects.Count();

    private IEnumerable<UnsyncedProjectItemViewModel> UnsyncedProjects => this.AllProjects.OfType<UnsyncedProjectItemViewModel>();

    private IEnumerable<SyncedProjectItemViewModel> SyncedProjects => this.AllProjects.OfType<SyncedProjectItemViewModel>();

    private IEnumerable<OutOfJalsatroMonitorProjectViewModel> NewUnsyncedProjects => this.AllProjects.OfType<OutOfJalsatroMonitorProjectViewModel>();

    /// <summary>
    /// The single backing collection for every row kind, headers included. The typed views above
    /// filter it with OfType on each read.
    /// </summary>
    public IEnumerable<ProjectItemViewModelBase> AllProjects => this._allProjects;

    private void ResetProjectHeaders()
    {
      // Invoke runs synchronously on the UI thread, so both headers exist by the time callers go
      // on to refresh.
      Application.Current.Dispatcher.Invoke(() =>
      {
        // source is a lazy query, so Count() below sees the synced header added just before it.
        // Starting from an empty list with folder-only off, the synced header is added, Count()
        // returns 1, and the unsynced header follows.
        IEnumerable<PlaceholderProjectItemViewModel> source = this._allProjects.OfType<PlaceholderProjectItemViewModel>();
        if (!source.Any())
          this._allProjects.Add(new PlaceholderProjectItemViewModel("SYNCED PROJECTS", 0, null));
        // With out-of-folder saving enabled, a second header is added when fewer than two exist.
        // The unsynced header is never removed here when JalsatroFolderOnly becomes true, because
        // only ResetProjectList clears it.
        if (!this.JalsatroFolderOnly && source.Count() < 2)
          this._allProjects.Add(new PlaceholderProjectItemViewModel("UNSYNCED PROJECTS", 2, this)
          {
            IsScanSource = true
          });
        this.OnPropertyChanged("UnsyncedHeader");
      });
    }

    private void ResetProjectList()
    {
      // Removes every row, headers included, so the headers are then rebuilt from nothing.
      this._allProjects.Clear();
      this.ResetProjectHeaders();
    }

    protected IApiClient ApiClient
    {
      get
      {
        // Resolved from the service locator on first access and cached after that.
        if (this._apiClient == null)
          this._apiClient = ServiceLocator.Current.GetInstance<IApiClient>();
        return this._apiClient;
      }
    }

    public DelegateCommand OpenAllProjects { get; set; }

    public DelegateCommand AddManualProject { get; set; }

    public DelegateCommand ClearSearch { get; private set; }

    public DelegateCommand StartProjectScan { get; private set; }

    /// <summary>
    /// Starts as an already-completed task so the first ScanAllProjects call is not rejected as a
    /// scan already running.
    /// </summary>
    public Task ScanningActive { get; private set; } = Task.FromResult(false);

    public DelegateCommand GoToSettings { get; private set; }

    public string SearchFilter
    {
      get => this._searchFilter;
      set
      {
        this._searchFilter = value;
        this.OnPropertyChanged(nameof (SearchFilter));
        // Refreshing the view re-runs IsProjectVisible against the new text for every row.
        this.RefreshProjects();
      }
    }

    public bool IsProjectsRetrieved
    {
      get => this._isProjectsRetrieved;
      set
      {
        this._isProjectsRetrieved = value;
        this.OnPropertyChanged(nameof (IsProjectsRetrieved));
        // NoProjectsFound depends on this flag, so it is raised here too.
        this.OnPropertyChanged("NoProjectsFound");
      }
    }

    /// <summary>
    /// Maps the synced and unsynced presence onto one of six list states. In JalsatroFolderOnly mode
    /// unsynced items are ignored entirely.
    /// </summary>
    public ProjectListState ProjectState
    {
      // Example: folder-only off, with synced rows and only a pending out-of-folder row, gives
      // EverywhereWithAll. The same rows with folder-only on give JalsatroOnlyWithSynced.
      get
      {
        bool hasSynced = this.SyncedProjects.Any();
        if (this.JalsatroFolderOnly)
          return hasSynced ? ProjectListState.JalsatroOnlyWithSynced : ProjectListState.JalsatroOnlyNone;
        bool hasUnsynced = this.UnsyncedProjects.Any() || this.NewUnsyncedProjects.Any();
        return hasSynced ? (hasUnsynced ? ProjectListState.EverywhereWithAll : ProjectListState.EverywhereWithSynced) : (hasUnsynced ? ProjectListState.EverywhereWithUnsynced : ProjectListState.EverywhereNone);
      }
    }

    public bool HasProjects => this.AllProjects.Any();

    /// <summary>
    /// Pending out-of-folder rows and headers are not counted, so a list holding only those still
    /// reports no projects once retrieval is done.
    /// </summary>
    public bool NoProjectsFound => this.IsProjectsRetrieved && !this.AllProjects.OfType<SyncedProjectItemViewModel>().Any() && !this.AllProjects.OfType<UnsyncedProjectItemViewModel>().Any();

    public ProjectItemViewModelBase ScrollTarget
    {
      get => this._scrollTarget;
      set
      {
        this._scrollTarget = value;
        this.OnPropertyChanged(nameof (ScrollTarget));
      }
    }

    public TransferItemViewModelBase ActiveDownload
    {
      get => this._activeDownload;
      set
      {
        // Assigning the current value again raises no change notification.
        if (this._activeDownload == value)
          return;
        this._activeDownload = value;
        this.OnPropertyChanged("ActiveDownload");
      }
    }

    private void RefreshProjects()
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        // Refresh re-sorts and re-filters the view; ObservableCollection changes alone do not
        // re-evaluate the sort keys of rows already present.
        CollectionViewSource.GetDefaultView(this._allProjects).Refresh();
        this.OnPropertyChanged("HasProjects");
        this.OnPropertyChanged(nameof (UnsyncedProjectCount));
        this.OnPropertyChanged("ProjectState");
        LogHelper.AppEventDetail(this.Log, "=>\tRefreshProjects");
      });
    }

    public OutOfJalsatroMonitorProjectViewModel OutOfJalsatroProject
    {
      get => this._outOfJalsatroProject;
      set
      {
        this._outOfJalsatroProject = value;
        this.OnPropertyChanged("OutOfJalsatroProject");
      }
    }

    public DependencyObject ScrollToSynced
    {
      get => this._scrollToSynced;
      set
      {
        this._scrollToSynced = value;
        this.OnPropertyChanged("ScrollToSynced");
      }
    }

    public ProjectsViewModel(ProjectsBusiness projectsBusiness)
    {
      // Sets loading state before any command or subscription is created.
      this.IsLoading = true;
      this.OpenAllProjects = new DelegateCommand(_ =>
      {
        try
        {
          // Opens the server's projects page by starting the URL as a process; a failure is logged
          // and not rethrown.
          Process.Start(string.Format("{0}/{1}", JalsatroServer.BaseUrl, "projects"));
        }
        catch (Exception ex)
        {
          this.Log.Error(string.Format("Failed to open all projects: {0}", ex));
        }
      }, new LogPackage("Open web projects", this.Log));
      this.AddManualProject = new DelegateCommand(this.OnAddManualProject);
      this.ClearSearch = new DelegateCommand(_ => this.SearchFilter = string.Empty);
      this.StartProjectScan = new DelegateCommand(this.OnStartProjectScan);
      this.GoToSettings = new DelegateCommand(_ => MediatorFactory.GetMediator().BroadcastMessage("ShowSettings", 1));
      this._projectsBusiness = projectsBusiness;
      this._projectsBusiness.ProjectUploadCompleted += this.ProjectUploaded;
      // Creates the header rows before the view is configured, so they take part in sorting from
      // the start.
      this.ResetProjectList();
      SortDescription sortDescription1 = new SortDescription("Updated", ListSortDirection.Descending);
      SortDescription sortDescription2 = new SortDescription("SortIndex", ListSortDirection.Ascending);
      // Order of the sort descriptions matters: SortIndex is the primary key and Updated, newest
      // first, only breaks ties. The headers' SortIndex values of 0 and 2 place them among the
      // rows by this key.
      CollectionViewSource.GetDefaultView(this._allProjects).SortDescriptions.Add(sortDescription2);
      CollectionViewSource.GetDefaultView(this._allProjects).SortDescriptions.Add(sortDescription1);
      CollectionViewSource.GetDefaultView(this._allProjects).Filter = this.FilterProject();
      MediatorFactory.GetMediator().RegisterForMessage("AddOutOfJalsatro", this.OnAddOutOfJalsatroProject());
      MediatorFactory.GetMediator().RegisterForMessage("AddToSyncedProjectList", this.OnAddToSyncedProjectList());
      MediatorFactory.GetMediator().RegisterForMessage("AddToUnSyncedProjectList", this.OnAddToUnSyncedProjectList());
      MediatorFactory.GetMediator().RegisterForMessage("ScrollToProject", this.OnScrollToProject());
      // The same message name is registered twice, once with a handler taking a path string and
      // once with one taking a LocalProject.
      MediatorFactory.GetMediator().RegisterForMessage("RemoveProject", this.OnRemoveFile());
      MediatorFactory.GetMediator().RegisterForMessage("RemoveProject", this.OnRemoveProject());
      MediatorFactory.GetMediator().RegisterForMessage("UpdateProjectSort", this.OnUpdateProjectSort());
      MediatorFactory.GetMediator().RegisterForMessage("DownloadProjectComplete", async () => await this.UpdateSyncedProjectsAsync());
      MediatorFactory.GetMediator().RegisterForMessage("UpdateSyncedProjects", async () => await this.UpdateSyncedProjectsAsync());
      MediatorFactory.GetMediator().RegisterForMessage("OutOfJalsatroChanged", () =>
      {
        this.OnPropertyChanged("JalsatroFolderOnly");
        this.OnPropertyChanged("ProjectState");
      });
    }

    private async Task UpdateSyncedProjectsAsync()
    {
      // Skipped while not signed in, while the transfer queue is busy or a revision description is
      // open, or while a load or scan is still running.
      if (!this.IsAbleToRefreshSyncedProjects())
        return;
      try
      {
        // The results callback is queued to the dispatcher, so the try here covers only the
        // retrieval call and not the work done on the UI thread.
        await this._projectsBusiness.RetrieveSyncedProjectsAsync(syncedProjects => Application.Current.Dispatcher.BeginInvoke(new Action(async () => await this.UpdateSyncedProjects(syncedProjects))));
      }
      catch (Exception ex)
      {
        LogHelper.ExceptionHandled(this.Log, "Project update", ex);
      }
    }

    /// <summary>
    /// IsProjectsRetrieved is false during Initialize and ScanAllProjects, so server refreshes
    /// cannot interleave with them.
    /// </summary>
    private bool IsAbleToRefreshSyncedProjects() => PersistableApplicationState.Instance.IsAuthenticated && QueueManager.Instance.IsEmpty && !QueueManager.Instance.IsOnNewRevisionDescription && this.IsProjectsRetrieved;

    private Action OnUpdateProjectSort() => this.UpdateProjectSort;

    private void UpdateProjectSort()
    {
      if (!this.IsAbleToRefreshSyncedProjects())
        return;
      // BeginInvoke queues the refresh instead of waiting for it, so the caller returns at once.
      Application.Current.Dispatcher.BeginInvoke(new Action(() => this.RefreshProjects()));
    }

    private Action<string> OnRemoveFile() => projectPath =>
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        // Matching is by substring of ProjectPath, so a file name matches any row whose full path
        // contains it. Rows with no path, such as headers, are skipped. When nothing matches,
        // Remove gets null and the list is left as it is.
        ProjectItemViewModelBase project = this.AllProjects.Where(p => p.ProjectPath != null).FirstOrDefault(p => p.ProjectPath.Contains(projectPath));
        this._allProjects.Remove(project);
        this.RefreshProjects();
      });
    };

    private Action<LocalProject> OnRemoveProject() => localProject =>
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        // Only rows with a path are searched, and the first whose Project equals the given one is
        // removed.
        ProjectItemViewModelBase project = this.AllProjects.Where(p => p.ProjectPath != null).FirstOrDefault(p => p.Project == localProject);
        this._allProjects.Remove(project);
        this.RefreshProjects();
      });
    };

    /// <summary>
    /// Sets ScrollTarget to null when no row has that id.
    /// </summary>
    private Action<Guid> OnScrollToProject() => projectUuid => this.ScrollTarget = this.AllProjects.FirstOrDefault(p => p.ProjectId == projectUuid);

    private Action<LocalProject> OnAddToUnSyncedProjectList() => project =>
    {
      // Any pending out-of-folder row is dropped first, then the project is added only if no row
      // already carries its ProjectUuid.
      this._allProjects.Remove(this.OutOfJalsatroProject);
      if (this.AllProjects.Any(p => p.ProjectId == project.ProjectUuid))
        return;
      this.AddUnsyncedProject(this.UnsyncedProjectViewModelFromData(project));
    };

    private Action<LocalProject> OnAddToSyncedProjectList() => project =>
    {
      this._allProjects.Remove(this.OutOfJalsatroProject);
      if (!this.AllProjects.Any(p => p.ProjectId == project.ProjectUuid))
        this.AddSyncProject(this.SyncedProjectViewModelFromData(project));
      // ProjectState is raised even when the project was already listed, because the pending row
      // may have just been removed.
      this.OnPropertyChanged("ProjectState");
    };

    private Action<LocalProject> OnAddOutOfJalsatroProject() => projectData =>
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        // With auto-sync on, the file is sent to be saved and watched instead of being shown as a
        // pending row.
        if (PersistableApplicationState.Instance.GetAutoSync())
        {
          MediatorFactory.GetMediator().BroadcastMessage("SaveToJalsatro", projectData.FilePath);
          MediatorFactory.GetMediator().BroadcastMessage("AddToJalsatroFileWatcher", projectData.FilePath);
        }
        else
        {
          if (this.OutOfJalsatroProject != null)
            this.OutOfJalsatroProject.PropertyChanged -= this.OutOfJalsatroPropertyChanged;
          this.OutOfJalsatroProject = new OutOfJalsatroMonitorProjectViewModel();
          this.OutOfJalsatroProject.ProjectType = projectData.ProjectType;
          this.OutOfJalsatroProject.ProjectPath = projectData.FilePath;
          this.OutOfJalsatroProject.ProjectName = projectData.Name;
          this.OutOfJalsatroProject.ShowMonitorUpdate = true;
          this.OutOfJalsatroProject.PropertyChanged += this.OutOfJalsatroPropertyChanged;
          this._allProjects.Add(this.OutOfJalsatroProject);
          this.OnPropertyChanged("ProjectState");
          // Asks the view to scroll to the unsynced section where the new pending row appears.
          MediatorFactory.GetMediator().BroadcastMessage("ScrollToUnsynced");
        }
      });
    };

    private void OutOfJalsatroPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Reacts to any property change of the pending item, but removes it only once
      // ShowMonitorUpdate has become false.
      if (this.OutOfJalsatroProject.ShowMonitorUpdate)
        return;
      this._allProjects.Remove(this.OutOfJalsatroProject);
    }

    /// <summary>
    /// Finds the unsynced header by its SortIndex of 2, or returns null in JalsatroFolderOnly mode
    /// before a header exists.
    /// </summary>
    public ProjectItemViewModelBase UnsyncedHeader => this._allProjects.OfType<PlaceholderProjectItemViewModel>().FirstOrDefault(i => i.SortIndex == 2);

    /// <summary>
    /// True when saving outside the sync folder is turned off in the persisted settings.
    /// </summary>
    public bool JalsatroFolderOnly => !PersistableApplicationState.Instance.GetSaveOutOfJalsatro();

    private void OnAddManualProject(object obj)
    {
      OpenFileDialog openFileDialog = new OpenFileDialog();
      openFileDialog.Filter = string.Join("|", ExternalProcess.AllSessionFileFilter);
      // A cancelled or closed dialog returns null, which GetValueOrDefault turns into false, so
      // nothing happens.
      if (!openFileDialog.ShowDialog().GetValueOrDefault())
        return;
      string fileName = openFileDialog.FileName;
      LocalProject knownProject = ProjectDataManager.Instance.GetProjectData(fileName);
      LocalProject newProject;
      if (knownProject == null)
      {
        newProject = this.CreateProject(fileName);
        this.AddNewProject(newProject);
        this.ResetProjectHeaders();
        this.RefreshProjects();
      }
      else
      {
        // For a file that is already known, only its stored state is updated from the file's last
        // write time (UTC) and hash; no row is added.
        FileInfo fileInfo = new FileInfo(fileName);
        string fileHash = fileName.GetFileHash(false);
        knownProject.UpdateFileState(fileInfo.LastWriteTimeUtc, fileHash, fileName);
      }
    }

    public LocalProject CreateProject(string filePath)
    {
      LegacyProjectMetadataManager projectMetadataManager = LegacyProjectMetadataManager.Instance;
      // Looks through both legacy project lists for a path equal to filePath, ignoring case. A
      // match is converted from legacy data; any other file gets fresh local data.
      ProjectData legacyData = projectMetadataManager.AllActiveJalsatroProjects.Union(projectMetadataManager.AllActiveExternalProjects).ToList().FirstOrDefault(m => m.AbsolutePath().Equals(filePath, StringComparison.InvariantCultureIgnoreCase));
      FileInfo fileInfo = new FileInfo(filePath);
      return legacyData != null ? ProjectDataManager.Instance.CreateFromLegacy(legacyData, fileInfo.LastWriteTimeUtc) : ProjectDataManager.Instance.CreateForLocalFile(filePath, fileInfo.LastWriteTimeUtc);
    }

    private void AddNewProject(LocalProject newProject)
    {
      // Projects already synced, or stored inside the sync folder, become synced rows; every other
      // project becomes an unsynced row.
      if (newProject.IsSyncedProject || newProject.IsInJalsatroFolder())
        this.AddSyncProject(this.SyncedProjectViewModelFromData(newProject));
      else
        this.AddUnsyncedProject(this.UnsyncedProjectViewModelFromData(newProject));
      this.OnPropertyChanged("ProjectState");
    }

    private void ProjectUploaded(LocalProject project)
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        // Upload results fall into three cases: an unsynced row is converted to a synced one and
        // its file is watched; a project with no row gets a new synced row; an existing row only
        // triggers a refresh. In each case the view then scrolls to the project.
        UnsyncedProjectItemViewModel unsyncedProject = this.UnsyncedProjects.FirstOrDefault(p => p.Project == project);
        if (unsyncedProject != null)
        {
          this._allProjects.Remove(unsyncedProject);
          SyncedProjectItemViewModel projectItemViewModel = SyncedProjectItemViewModel.FromUnsynced(unsyncedProject);
          this._allProjects.Add(projectItemViewModel);
          MediatorFactory.GetMediator().BroadcastMessage("AddToJalsatroFileWatcher", project.FilePath);
          this.RefreshProjects();
          // The lookup runs after the refresh and finds the new synced row through the ProjectId
          // it takes over from the unsynced row.
          this.ScrollTarget = this.AllProjects.FirstOrDefault(p => p.ProjectId == unsyncedProject.ProjectId);
        }
        else if (!this.AllProjects.Any(p => p.Project == project))
        {
          this._allProjects.Add(this.SyncedProjectViewModelFromData(project));
          this.RefreshProjects();
          this.ScrollTarget = this.AllProjects.FirstOrDefault(p => p.ProjectId == project.ProjectUuid);
        }
        else
        {
          this.RefreshProjects();
          this.ScrollTarget = this.AllProjects.FirstOrDefault(p => p.ProjectId == project.ProjectUuid);
        }
      });
    }

    private Predicate<object> FilterProject() => this.IsProjectVisible;

    private SyncedProjectItemViewModel SyncedProjectViewModelFromData(LocalProject local) => new SyncedProjectItemViewModel(local);

    private UnsyncedProjectItemViewModel UnsyncedProjectViewModelFromData(LocalProject local) => new UnsyncedProjectItemViewModel(local);

    /// <summary>
    /// Loads synced projects through the callback on uiThread. Outside JalsatroFolderOnly mode it also
    /// scans the disks, then marks retrieval as done.
    /// </summary>
    public async Task Initialize(Dispatcher uiThread, Func<IEnumerable<ProjectData>, Task<bool>> checkStartUpload)
    {
      this.IsProjectsRetrieved = false;
      // The callback rebuilds the list on uiThread from local synced and offline data, each
      // ordered newest first, and then merges the server results.
      await this._projectsBusiness.RetrieveSyncedProjectsAsync(syncedProjects => uiThread.BeginInvoke(new Action(async () =>
      {
        this.ResetProjectList();
        foreach (SyncedProjectItemViewModel project in ProjectDataManager.Instance.AllSyncedProjects.OrderByDescending(s => s.Modified).Select(this.SyncedProjectViewModelFromData))
          this.AddSyncProject(project);
        foreach (UnsyncedProjectItemViewModel project in ProjectDataManager.Instance.AllOfflineProjects.OrderByDescending(o => o.Modified).Select(this.UnsyncedProjectViewModelFromData))
          this.AddUnsyncedProject(project);
        this.ResetProjectHeaders();
        await this.UpdateSyncedProjects(syncedProjects);
      })));
      // A disk scan runs only when saving outside the sync folder is turned on.
      if (!this.JalsatroFolderOnly)
        await this.ScanAllProjects(uiThread);
      // Headers are reset again after the scan so the unsynced header matches the current
      // folder-only setting.
      this.ResetProjectHeaders();
      this.IsProjectsRetrieved = true;
      this.OnPropertyChanged("ProjectState");
      // ProjectState is raised before and after the local check so the UI reflects both the loaded
      // list and any changes the check makes.
      await this._projectsBusiness.CheckLocalProjects();
      this.OnPropertyChanged("ProjectState");
    }

    /// <summary>
    /// Runs a scan with no progress reporting and no way to cancel.
    /// </summary>
    private async Task ScanAllProjects(Dispatcher uiThread) => await this.ScanAllProjects(uiThread, e => {}, CancellationToken.None);

    internal async Task ScanAllProjects(
      Dispatcher uiThread,
      Action<ScanStatusUpdate> updateScanState,
      CancellationToken cancellationToken)
    {
      // Returns at once while an earlier scan's task is still running, so only one scan runs at a
      // time.
      if (!this.ScanningActive.IsCompleted)
        return;
      this.IsProjectsRetrieved = false;
      TaskCompletionSource<bool> finishedScan = new TaskCompletionSource<bool>();
      // Publishing the pending task makes overlapping callers see the scan as active until the
      // completion source is resolved below.
      this.ScanningActive = finishedScan.Task;
      try
      {
        // Each project found is queued to uiThread and classified by AddNewProject as it arrives.
        await this._projectsBusiness.ScanForProjectsAsync(f => uiThread.BeginInvoke(new Action(() => this.AddNewProject(f))), updateScanState, cancellationToken);
        finishedScan.SetResult(true);
      }
      catch (OperationCanceledException)
      {
        this.Log.Info("Project search canceled");
        // Cancellation completes ScanningActive as canceled and other errors complete it as
        // faulted; neither is rethrown.
        finishedScan.TrySetCanceled();
      }
      catch (Exception ex)
      {
        LogHelper.ExceptionHandled(this.Log, "Project Search", ex);
        finishedScan.TrySetException(ex);
      }
      finally
      {
        // Runs whatever the outcome, so headers, the retrieved flag and the local project check
        // are always restored after a scan.
        this.ResetProjectHeaders();
        this.IsProjectsRetrieved = true;
        await this._projectsBusiness.CheckLocalProjects();
      }
    }

    private async Task UpdateSyncedProjects(Jalsatro.Api.Models.SyncedProjects syncedProjects)
    {
      if (syncedProjects != null)
      {
        foreach (Jalsatro.Api.Models.SyncedProject project1 in syncedProjects.Projects)
        {
          // The loop variable is copied so the update lambda below captures this iteration's
          // project.
          Jalsatro.Api.Models.SyncedProject project = project1;
          LocalProject localProjectData = ProjectDataManager.Instance.GetProjectData(project.Uuid);
          // Unknown server projects are created locally and added as synced rows through the
          // callback.
          if (localProjectData == null)
          {
            await ProjectDataManager.Instance.UpdateFromServerAsync(project, newSyncedProject =>
            {
              SyncedProjectItemViewModel projectItemViewModel = this.SyncedProjectViewModelFromData(newSyncedProject);
              this._allProjects.Add(projectItemViewModel);
            });
          }
          else if (localProjectData.Modified < project.Latest_Revision.At.ToUniversalTime() || localProjectData.Name != project.Name)
          {
            await ProjectDataManager.Instance.UpdateDataAsync(localProjectData.ProjectUuid, p =>
            {
              p.Modified = project.Latest_Revision.At.ToUniversalTime();
              p.Name = project.Name;
              p.UpdateUrl(ProjectDataManager.Instance.GetProjectUrl(project));
              p.UpdateLatestServerRevisionUuid(project.Latest_Revision.Uuid);
            });
          }
        }
      }
    }

    public void AddSyncProject(SyncedProjectItemViewModel project) => this._allProjects.Add(project);

    /// <summary>
    /// Wraps raw project data in a LocalProject and a synced row before adding it.
    /// </summary>
    public void AddSyncProject(LocalProjectData project) => this.AddSyncProject(new SyncedProjectItemViewModel(new LocalProject(project)));

    public void AddUnsyncedProject(UnsyncedProjectItemViewModel project)
    {
      this._allProjects.Add(project);
      // Raised here because the count of unsynced rows has changed; synced additions do not affect
      // it.
      this.OnPropertyChanged("UnsyncedProjectCount");
    }

    /// <summary>
    /// Passes this view model along with the message so the scan view can work with it.
    /// </summary>
    private void OnStartProjectScan(object obj) => MediatorFactory.GetMediator().BroadcastMessage("ShowProjectScan", this);

    private bool IsProjectVisible(object item)
    {
      // Headers always stay visible, and an empty or whitespace filter shows every row.
      if (string.IsNullOrWhiteSpace(this.SearchFilter) || item is PlaceholderProjectItemViewModel)
        return true;
      string projectName = (item as ProjectItemViewModelBase)?.ProjectName;
      // Case-insensitive substring match: filter "mix" shows "Final Mix". Rows with no name are
      // hidden whenever a filter is set.
      return (projectName != null ? (projectName.ToLower().Contains(this.SearchFilter.ToLower()) ? 1 : 0) : 0) != 0;
    }

    private readonly ObservableCollection<ProjectItemViewModelBase> _allProjects = new ObservableCollection<ProjectItemViewModelBase>();
    private readonly ProjectsBusiness _projectsBusiness;
    private string _searchFilter = string.Empty;
    private bool _hasProjects = true;
    private bool _isProjectsRetrieved;
    private IApiClient _apiClient;
    private ProjectItemViewModelBase _scrollTarget;
    private TransferItemViewModelBase _activeDownload;
    private OutOfJalsatroMonitorProjectViewModel _outOfJalsatroProject;
    private bool _scrollToUnsync;
    private DependencyObject _scrollToSynced;
  }
}
