/*
 * Shared base for a project row that wraps a LocalProject and exposes its name, dates, owner-based
 * collaboration flag and avatar for binding. The constructor wires commands to open, upload,
 * reveal in Explorer or view in the browser. It also subscribes to mediator messages, so that
 * upload start, upload finish, saved-session results and transfer removals for this project update
 * IsUploading, ActiveTransfer and the save-description prompt; each of these updates is marshalled
 * onto the WPF dispatcher. Opening a project sets IsLoading, which disables the open and upload
 * commands until the wait for the external application ends or the launch fails.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Courier;
using CommonServiceLocator;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
  public abstract class ProjectItemViewModelBase : BaseViewModel
  {
    protected readonly Mediator _mediator;
    private TransferItemViewModelBase _activeTransfer;
    private SaveDescriptionViewModel _saveDescription;
    private bool _isUploading;
    private OutOfJalsatroMonitorProjectViewModel _outOfJalsatroProject;
    private string _projectAvatar;
    private IProcessStarter _processStarter;

    protected ProjectItemViewModelBase(LocalProject project, int sortIndex)
    {
      this.SortIndex = sortIndex;
      this.Project = project;

      // Without a project, a blank one stamped with the current time is created and the
      // constructor returns at once. For such items the commands, SaveDescription,
      // OutOfJalsatroProject and _mediator all stay null.
      if(this.Project == null)
      {
        this.Project = new LocalProject(new LocalProjectData
        {
          Modified = DateTime.Now
        });
        return;
      }
      else
      {
        // Re-announces the bound properties that read through to the project data each time the
        // project reports an update.
        this.Project.DataUpdated += (sender, e) =>
        {
          OnPropertyChanged("ProjectName");
          OnPropertyChanged("Updated");
          OnPropertyChanged("IsCollaboration");
        };
      }

      this.OpenProject = new DelegateCommand(this.OnOpenProject, 
          obj => !this.IsLoading,
          new LogPackage("Open Project", Log));

      UploadProject = new DelegateCommand(OnUploadProject, 
          obj => !this.IsLoading, 
          new LogPackage("Upload Project", Log));

      ShowInFileExplorer = new DelegateCommand(OnShowInFileExplorer);
      ShowInBrowser = new DelegateCommand(this.OnShowInBrowser);

      SaveDescription = new SaveDescriptionViewModel()
      {
        TextEntryPrompt = "Add a comment...",
        ShowSaveDescription = false
      };

      OutOfJalsatroProject = new OutOfJalsatroMonitorProjectViewModel
      {
        ShowMonitorUpdate = false
      };

      _mediator = MediatorFactory.GetMediator();
      _mediator.RegisterForMessage<SaveSessionResult>(OnSaveSessionResult());
      _mediator.RegisterForMessage<TransferItemViewModelBase>("AddUploadItem", OnAddUploadItem());
      _mediator.RegisterForMessage<TransferItemViewModelBase>("RemoveTransferItem", OnRemoveTransferItem());
      // A second RemoveTransferItem subscription, keyed on LocalProject. When the message names
      // this project, it feeds the current ActiveTransfer to the reference-matching handler, which
      // clears it.
      _mediator.RegisterForMessage<LocalProject>("RemoveTransferItem", removed => { if (removed == Project) OnRemoveTransferItem()(ActiveTransfer); });
      _mediator.RegisterForMessage<Guid>("UploadFinished", OnUploadFinish());
    }

    private Action<Guid> OnUploadFinish()
    {
      return projectUuid => {

        // ProjectId is a nullable Guid, so a project without a uuid never matches.
        if (projectUuid == ProjectId)
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            IsUploading = false;
          }
          );
        }
      };
    }

    private Action<SaveSessionResult> OnSaveSessionResult()
    {
      return vm =>
      {
        if (vm.ProjectUuid == ProjectId)
        {
          // Sets the queue flag and marks the row as uploading. It then fills the prompt with this
          // project's path and name, the result's revision and project uuids, and the current UTC
          // time. Finally it drops the finished transfer, shows the prompt and asks the list to
          // scroll.
          Application.Current.Dispatcher.Invoke(() =>
          {
            QueueManager.Instance.IsOnNewRevisionDescription = true;
            this.IsUploading = true;
            this.SaveDescription.ProjectPath = this.ProjectPath;
            this.SaveDescription.ProjectName = this.ProjectName;
            this.SaveDescription.RevisionUUID = vm.RevisionUuid;
            this.SaveDescription.ProjectUUID = vm.ProjectUuid;
            this.SaveDescription.SaveTime = DateTime.UtcNow;
            this.ActiveTransfer = null;
            this.SaveDescription.ShowSaveDescription = true;

            MediatorFactory.GetMediator().BroadcastMessage("ScrollToSynced");
          });
        }
      };
    }

    private Action<TransferItemViewModelBase> OnRemoveTransferItem()
    {
      return vm =>
      {
        // Matched by reference, so only the exact transfer instance this row displays is cleared.
        if (ReferenceEquals(vm, this.ActiveTransfer))
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            this.ActiveTransfer = null;
          });
        }

      };
    }

    private Action<TransferItemViewModelBase> OnAddUploadItem()
    {
      return vm =>
      {
        // Only transfers that implement ITransferProjectItem and name this project's uuid are
        // attached; anything else is ignored.
        var projectItemViewModel = vm as ITransferProjectItem;
        if (projectItemViewModel != null
            && projectItemViewModel.ProjectUuid == this.ProjectId)
        {
          Application.Current.Dispatcher.Invoke(() =>
          {
            this.IsUploading = true;
            this.ActiveTransfer = vm;
          });
        }
      };
    }

    public int SortIndex { get; private set; }
    public string IconText
    {
      get
      {
        if (this.IsCollaboration)
        {
          return "C";
        }
        return "P";
      }
    }

    public string ProjectName { get { return this.Project.Name; } }
    public DateTime Updated { get { return this.Project.Modified; } }
    public Guid? ProjectId { get { return Project.ProjectUuid; } }
    public string ProjectPath { get { return this.Project.FilePath; }}
    public LocalProject Project { get; private set; }

    /// <summary>
    /// Project is never null after construction; the fallback yields the enum's zero value.
    /// </summary>
    public AudioProjectType ProjectType => Project?.ProjectType ?? 0;

    public bool IsCollaboration
    {
      get
      {
        // A project with no owner counts as the user's own. Any owner name other than the current
        // user's makes it a collaboration.
        return Project.Owner != null && Project.Owner != PersistableApplicationState.Instance.GetCurrentUserName();
      }
    }

    public bool IsUploading
    {
      get { return this._isUploading; }
      set
      {
        if (this._isUploading == value) return;
        this._isUploading = value;
        this.OnPropertyChanged("IsUploading");
      }
    }

    public OutOfJalsatroMonitorProjectViewModel OutOfJalsatroProject
    {
      get { return _outOfJalsatroProject; }
      set
      {
        _outOfJalsatroProject = value;
        OnPropertyChanged("OutOfJalsatroProject");
      }
    }

    public TransferItemViewModelBase ActiveTransfer
    {
      get { return this._activeTransfer; }
      set
      {
        if (this._activeTransfer == value) return;
        this._activeTransfer = value;
        OnPropertyChanged("ActiveTransfer");
      }
    }

    public SaveDescriptionViewModel SaveDescription
    {
      get { return this._saveDescription; }
      set
      {
        if(ReferenceEquals(_saveDescription, value)) return;
        _saveDescription = value;
        OnPropertyChanged("SaveDescription");
      }

    }

    public DelegateCommand OpenProject { get; set; }
    public DelegateCommand UploadProject { get; set; }
    public DelegateCommand ShowInFileExplorer { get; set;}
    public DelegateCommand ShowInBrowser { get; set; }

    public virtual bool IsNonSelectable => false;

    protected void OnOpenProject(object obj)
    {
      // Re-entry guard: a second open while the first launch is still pending does nothing.
      if (this.IsLoading)
      {
        return;
      }
      
      var project = this.Project;
      // With no local file, the project's URL is launched instead of an application.
      if(String.IsNullOrEmpty(this.ProjectPath) || !File.Exists(this.ProjectPath))
      {
        project.Url.LaunchLink();
        return;
      }

      // A stored server revision that differs from the project's current revision triggers a
      // download in place of opening the local file.
      if(!project.LatestServerRevisionUuid.Equals(Guid.Empty))
      {
        if(project.RevisionUuid != project.LatestServerRevisionUuid)
        {
          TransferManager.Instance.Download(
            PersistableApplicationState.Instance.GetCurrentUserName(),
            project.ProjectUuid, project.LatestServerRevisionUuid, project.ProjectType, true);
          return;
        }
      }
      // IsLoading stays set across the launch. Dismiss is broadcast before the process starts. A
      // failed start resets IsLoading and skips the startup wait and UserActionComplete; otherwise
      // WaitForAppStartup clears it.
      this.IsLoading = true;
      try
      {
        _mediator.BroadcastMessage("Dismiss");
        ProcessStarter.StartProcess(this.ProjectPath);
      }
      catch (Exception)
      {
        this.IsLoading = false;
        return;
      }

      WaitForAppStartup();
    }

    protected void OnUploadProject(object obj)
    {
      // The path handed to the action is the project folder; the upload ignores it and passes the
      // full project file path.
      StartWorkOnProjectPath(this, (string path) =>
      {
        ProjectsBusiness.UploadCreatedOrChangedProject(this.ProjectPath);
      });
    }

    protected void OnShowInFileExplorer(object obj)
    {
      StartWorkOnProjectPath(this, (string path) =>
      {
        ProcessStarter.StartProcess(path);
      });
    }

    /// <summary>
    /// Common guard for folder actions. A blank path does nothing and shows nothing. A path with no
    /// directory part, such as a root, and a folder that does not exist each show a message box.
    /// Only an existing folder reaches successAction.
    /// </summary>
    private static void StartWorkOnProjectPath(ProjectItemViewModelBase projectItemViewModel, Action<string> successAction)
    {
      if (String.IsNullOrWhiteSpace(projectItemViewModel.ProjectPath))
      {
        return;
      }

      var projectFolder = Path.GetDirectoryName(projectItemViewModel.ProjectPath);
      if(projectFolder == null)
      {
        MessageBox.Show(projectItemViewModel.ProjectName, "Project not found on computer");
        return;
      }

      if(Directory.Exists(projectFolder))
      {
        successAction(projectFolder);
      }
      else
      {
        MessageBox.Show(projectFolder, "Directory not found on computer");
      }
    }

    protected void OnShowInBrowser(object obj)
    {
      // Does nothing for projects without a uuid; otherwise the uuid string goes out as
      // ShowInBrowser.
      if(ProjectId.HasValue) 
        MediatorFactory.GetMediator().BroadcastMessage("ShowInBrowser", ProjectId.Value.ToString());
    }


    /// <summary>
    /// Declared async void so the open command can return at once. The finally clears IsLoading and
    /// broadcasts UserActionComplete whether the wait completes or throws.
    /// </summary>
    private async void WaitForAppStartup()
    {
      try
      {
        await ExternalProcess.WaitForApplicationActiveAsync
          (ExternalProcess.GetAppForProject(this.ProjectType), true);
      }
      finally
      {
        IsLoading = false;
        _mediator.BroadcastMessage("UserActionComplete");
      }
    }

    public IProcessStarter ProcessStarter
    {
      // Resolved from the service locator on first use and cached in the field afterwards.
      get { return _processStarter ?? (_processStarter = ServiceLocator.Current.GetInstance<IProcessStarter>()); }
    }

    public string ProjectAvatar
    {
      get { return _projectAvatar; }
      set
      {
        if (_projectAvatar == value)
        {
          return;
        }

        _projectAvatar = value;
        OnPropertyChanged("ProjectAvatar");
      }
    }
    
    public bool HasAvatar
    {
      get { return ProjectAvatar != null; }
    }
  }
}
