/*
 * Backs the prompt shown after a project revision, where the user enters a description and a star
 * flag. From there the user can send the description and flag to the server, open the project's
 * timeline in a browser, or open the project file locally. Setting ProjectUUID clears the cached
 * owner and type and reloads them through ProjectsBusiness, and the timeline URL depends on that
 * owner. Answering yes or no both go through Hide, which resets the input, broadcasts
 * "UserActionComplete" and closes the view. The API client and process starter are resolved lazily
 * from ServiceLocator on first use.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonServiceLocator;
using Jalsatro.Api;
using Jalsatro.Applications;
using Jalsatro.Commands;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public class SaveDescriptionViewModel : BaseViewModel
    {
        private Guid _projectUUID;
        private string message;
        private string enteredText;
        private bool showSaveDescription = true;
        private string textEntryPrompt;
        private bool _isStarred = true;
        private DateTime _saveTime;
        private string _baseUrl { get { return JalsatroServer.BaseUrl; } }
        /// <summary>
        /// Doubled braces escape the placeholders, so this yields a second format string
        /// "&lt;base&gt;/{1}/{0}/timeline/". UserTimelineUrl later fills {1} with the owner and {0}
        /// with the project UUID.
        /// </summary>
        private string TimelineUrl { get { return string.Format("{0}/{{1}}/{{0}}/timeline/", _baseUrl); } }
        private IApiClient _apiClient;
        public Guid RevisionUUID { get; set; }
        private string _projectName;
        /// <summary>
        /// Clearing ProjectOwner is required, because LoadProjectOwner only loads when the owner is
        /// null. A fault from the load is only logged.
        /// </summary>
        public Guid ProjectUUID
        {
            get { return _projectUUID; }
            set
            {
                _projectUUID = value;

                ProjectOwner = null;
                ProjectType = AudioProjectType.None;
                LoadProjectOwner()
                    .ContinueWith(
                        t =>
                        {
                            LogHelper.ExceptionUnhandled(Log, t.Exception);
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        protected IApiClient ApiClient
        {
            get { return _apiClient ?? (_apiClient = ServiceLocator.Current.GetInstance<IApiClient>()); }
        }

        public string ProjectOwner { get; set; }
        public AudioProjectType ProjectType { get; set; }

        public SaveDescriptionViewModel()
        {
            // Both answers are always executable; the second delegate returns true
            // unconditionally.
            AnswerYes = new DelegateCommand(OnAnswerYes, _ => true, new LogPackage("Yes", Log));
            AnswerNo = new DelegateCommand(OnAnswerNo, _ => true, new LogPackage("No", Log));
            LaunchTimeline = new DelegateCommand(OnLaunch, new LogPackage("View Timeline", Log));
            OpenProject = new DelegateCommand(OnOpenProject, new LogPackage("Open Project", Log));
        }

        /// <summary>
        /// Waits for the application that handles this project type to become active. The finally
        /// block clears IsLoading and broadcasts "UserActionComplete" even when the wait throws.
        /// </summary>
        private async void WaitForAppStartup()
        {
            try
            {
                // wait for the app to start
                await ExternalProcess.WaitForApplicationActiveAsync(ExternalProcess.GetAppForProject(ProjectType),
                    true);
            }
            finally
            {
                IsLoading = false;
                MediatorFactory.GetMediator().BroadcastMessage("UserActionComplete");
            }
        }

        private IProcessStarter _processStarter;
        public IProcessStarter ProcessStarter
        {
            get { return _processStarter ?? (_processStarter = ServiceLocator.Current.GetInstance<IProcessStarter>()); }
        }

        /// <summary>
        /// IsLoading blocks a second launch while one is in progress. A missing file, including a
        /// null or empty path, shows an error toast and does not start loading. The view is
        /// dismissed before the process starts. If the start throws, IsLoading is cleared and the
        /// method returns without waiting.
        /// </summary>
        private void OnOpenProject(object obj)
        {
            if (IsLoading)
            {
                return;
            }

            if (!File.Exists(ProjectPath))
            {
                var message = string.Format(
                    "The project file \"{0}\" has been moved or deleted. Please try downloading the project again to open it.",
                    Path.GetFileName(ProjectPath));
                MediatorFactory.GetMediator().BroadcastMessage(new ToastMessage
                {
                    Title = "File not found",
                    Text = message,
                    ToastIcon = ToastIcon.Error,
                    ActivationUrl = JalsatroServer.BaseUrl
                });
                return;
            }

            IsLoading = true;

            try
            {
                MediatorFactory.GetMediator().BroadcastMessage("Dismiss");

                ProcessStarter.StartProcess(ProjectPath);
            }
            catch (Exception)
            {
                IsLoading = false;
                return;
            }

            // Not awaited, so this method returns immediately while the wait continues in the
            // background.
            WaitForAppStartup();
        }

        private void OnAnswerNo(object obj)
        {
            Hide();
        }

        private void Hide()
        {
            // Restores the defaults for the next prompt: empty text and starred set back to true.
            QueueManager.Instance.IsOnNewRevisionDescription = false;
            ShowSaveDescription = false;
            EnteredText = string.Empty;
            IsStarred = true;

            MediatorFactory.GetMediator().BroadcastMessage("UserActionComplete");
            OnCloseView(CloseViewEventArgs.Empty);
        }

        private void OnAnswerYes(object obj)
        {
            // PostUpdate only queues background work, so "UploadFinished" (carrying ProjectUUID)
            // and Hide run before the server has answered.
            PostUpdate(ProjectUUID, RevisionUUID, ProjectType, enteredText, IsStarred);

            MediatorFactory.GetMediator().BroadcastMessage("UploadFinished", ProjectUUID);
            Hide();
        }

        /// <summary>
        /// Starts two independent background tasks and hands each to LogHelper.LogOnError. The
        /// first reports analytics events: a promoted-revision event when starred and a description
        /// event when the text is not blank, so both can fire. isMyProject compares the cached
        /// owner with the current user name. The second patches the revision on the server.
        /// ThrowIfNotSucceeded turns a non-success response into a task fault, labelled "Save
        /// Description".
        /// </summary>
        private void PostUpdate(Guid project, Guid revision, AudioProjectType projectType, string description, bool isStarred)
        {
            // report MP events
            LogHelper.LogOnError(
                Task.Run(() =>
                {
                    var isMyProject = ProjectOwner == PersistableApplicationState.Instance.GetCurrentUserName();
                    if (isStarred)
                    {
                        MixpanelManager.Instance.PromotedRevisionPosted(project, revision, projectType.GetReportingIdentifierForType(), isMyProject);
                    }

                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        MixpanelManager.Instance.RevisionDescriptionAdded(project, revision, projectType.GetReportingIdentifierForType(), isMyProject);
                    }
                }),
                Log,
                null);

            // attempt to send description to the server
            LogHelper.LogOnError(
                Task.Run(
                    async () =>
                    {
                        var response = await ApiClient.PatchRevisionAsync(project, revision, description, isStarred);
                        response.ThrowIfNotSucceeded();
                    }),
                Log,
                "Save Description");
        }

        /// <summary>
        /// Contains no await, so it runs to completion on the caller's thread and returns an
        /// already-finished task. It does nothing when an owner is cached. If the project is
        /// unknown, the owner stays null, and any exception is swallowed.
        /// </summary>
        public async Task LoadProjectOwner()
        {
            if (ProjectOwner == null)
            {
                try
                {
                    var projectData = ServiceLocator.Current.GetInstance<ProjectsBusiness>().GetProjectData(ProjectUUID);
                    if (projectData == null)
                    {
                        return;
                    }

                    ProjectOwner = projectData.Owner;
                    ProjectType = projectData.ProjectType;
                }
                catch { }
            }
        }

        public string UserTimelineUrl
        {
            get
            {
                // The result of the bounded wait is ignored. The URL is built from whatever owner
                // is set afterwards.
                LoadProjectOwner().Wait(2000);

                var url = _baseUrl;
                // Without an owner, the bare server base URL is returned instead of the timeline.
                if (ProjectOwner != null)
                {
                    url = string.Format(TimelineUrl, ProjectUUID, ProjectOwner);
                }

                return url;
            }
        }

        /// <summary>
        /// A failure to open the link is logged and not rethrown.
        /// </summary>
        private void OnLaunch(object param)
        {
            var url = UserTimelineUrl;
            try
            {
                url.LaunchLink();
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Launch timeline", ex);
            }
        }

        public DelegateCommand AnswerYes { get; set; }
        public DelegateCommand AnswerNo { get; set; }
        public DelegateCommand LaunchTimeline { get; set; }
        public string Message
        {
            get { return message; }
            set
            {
                if (message == value)
                {
                    return;
                }
                message = value;
                OnPropertyChanged("Message");
            }
        }

        public string EnteredText
        {
            get { return enteredText; }
            set
            {
                if (enteredText == value)
                {
                    return;
                }
                enteredText = value;
                OnPropertyChanged("EnteredText");
            }
        }

        public string TextEntryPrompt
        {
            get { return textEntryPrompt; }
            set
            {
                if (textEntryPrompt == value)
                {
                    return;
                }
                textEntryPrompt = value;
                OnPropertyChanged("TextEntryPrompt");
            }
        }

        public bool ShowSaveDescription
        {
            get { return showSaveDescription; }
            set
            {
                if (showSaveDescription == value)
                {
                    return;
                }
                showSaveDescription = value;
                OnPropertyChanged("ShowSaveDescription");
            }
        }

        public DateTime SaveTime
        {
            get { return _saveTime; }
            set
            {
                if (_saveTime == value)
                {
                    return;
                }
                _saveTime = value;
                OnPropertyChanged("SaveTime");
            }
        }

        public bool IsStarred
        {
            get { return _isStarred; }
            set
            {
                if (_isStarred == value)
                {
                    return;
                }
                _isStarred = value;
                OnPropertyChanged("IsStarred");
            }
        }

        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                // Unlike the other setters, this one and ProjectPath raise a change notification
                // even when the value is unchanged.
                _projectName = value;
                OnPropertyChanged("ProjectName");
            }
        }

        public DelegateCommand OpenProject { get; set; }

        private string _projectPath;

        public string ProjectPath
        {
            get { return _projectPath; }
            set
            {
                _projectPath = value;
                OnPropertyChanged("ProjectPath");
            }
        }
    }
}
