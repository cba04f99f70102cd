using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Courier;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;
using Jalsatro.Messages;
using Jalsatro.Network;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;
using Jalsatro.WinClient.Pubnub;
using Jalsatro.WinClient.Toast;
using Jalsatro.WinClient.Update;
using Jalsatro.WinClient.ViewModels;
using log4net;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// Receives the messages that the business parts and view models broadcast for the
    /// application, and hands each to the app, its views or the transfer manager.
    /// </summary>
    public class MessageHub
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageHub));

        /// <summary>
        /// Settings views, as SettingsViewModel.SelectedView numbers them.
        /// </summary>
        private const int AccountSettings = 0, OutOfJalsatroSettings = 1, IgnoredFoldersSettings = 2, UnsyncedProjectsSettings = 3;

        private readonly ICoreApplication _app;
        private readonly TaskbarInteractions _taskbar;
        private readonly Mediator _mediator = MediatorFactory.GetMediator();
        private ToastMessage _shownToast;

        public MessageHub(ICoreApplication app, TaskbarInteractions taskbar)
        {
            _app = app;
            _taskbar = taskbar;

            _mediator.RegisterForMessage<User>(user => _app.RunAsyncOnUi(async () => await _app.Login(user)));
            _mediator.RegisterForMessage("Logout", () => _app.RunAsyncOnUi(_app.CompleteLogout));
            _mediator.RegisterForMessage("AuthFailure", _app.Logout);
            _mediator.RegisterForMessage<ClientState>(state => _app.RunAsyncOnUi(() => _app.ChangeDisplayIcon(state.Status)));

            _mediator.RegisterForMessage<ToastMessage>(toast => _app.RunAsyncOnUi(() => ShowToastMessage(toast)));
            _mediator.RegisterForMessage<NotificationInfo>(n => _app.RunAsyncOnUi(() => ShowToastMessage(new ToastMessage
            {
                Title = "Jalsatro", Text = n.Message, ToastIcon = ToastIcon.Info, ActivationUrl = n.Url
            })));
            _mediator.RegisterForMessage<ToastYesNoViewModel>(vm => _app.RunAsyncOnUi(() => ShowQueryBalloon(vm, new ToastYesNoMessage())));
            _mediator.RegisterForMessage<ToastTextInputViewModel>(vm => _app.RunAsyncOnUi(() => ShowQueryBalloon(vm, new ToastTextInputMessage())));
            _mediator.RegisterForMessage<GenericQueryMessage>(query => _app.RunAsyncOnUi(() => ShowQuery(query)));
            _mediator.RegisterForMessage<LowDiskSpaceQueryMessage>(query => _app.RunAsyncOnUi(async () =>
                await new DiskCleanup(query.Process as DownloadProjectProcess, query, _app.Settings).TryLowDiskSpaceMitigationAsync()));
            _mediator.RegisterForMessage<FolderQueryMessage>(query => _app.RunAsyncOnUi(() => ChooseFolder(query)));

            _mediator.RegisterForMessage<ProjectInfo>(project => TransferManager.Instance.Download(
                _app.ApplicationState.GetCurrentUserName(), project.ProjectUuid, project.RevisionUuid, project.ProjectType));
            _mediator.RegisterForMessage<ReuploadProjectInfo>(Reupload);
            _mediator.RegisterForMessage<PremiumSample>(sample => TransferManager.Instance.DownloadSamples(new List<PremiumSample> { sample }));
            _mediator.RegisterForMessage<IEnumerable<PremiumSample>>(samples => TransferManager.Instance.DownloadSamples(samples.ToList()));
            _mediator.RegisterForMessage<Sample>(sample => TransferManager.Instance.DownloadSamples(new List<PremiumSample> { new PremiumSample { FileHash = sample.File_Hash } }));
            _mediator.RegisterForMessage<TransferItemViewModelBase>(transfer => _app.RunAsyncOnUi(() =>
            {
                _app.Activities.ShowNotifications = true;
                _taskbar.HoldPopupOpen(true);
            }));
            _mediator.RegisterForMessage("DownloadSampleComplete", () => _app.RunAsyncOnUi(_app.InitLocalSamplesList));
            _mediator.RegisterForMessage("DeletePluginLicense", PluginPlanDataManager.Instance.DeletePluginLicense);

            _mediator.RegisterForMessage("ManualUpdate", async () => ShowUpdateStatus(await _app.UpdateManager.ManualCheckForUpdate()));
            _mediator.RegisterForMessage("ShowAbout", () => _app.RunAsyncOnUi(() => ShowWindow(new AboutWindow())));
            _mediator.RegisterForMessage("ShowSettings", OnShowSettings);
            _mediator.RegisterForMessage<int>("ShowSettings", view => ShowSettings(view));
            _mediator.RegisterForMessage("ShowProfile", () => ShowSettings(AccountSettings));
            _mediator.RegisterForMessage("ShowChangeLocation", () => ShowSettings(OutOfJalsatroSettings));
            _mediator.RegisterForMessage("ShowIgnoredFolders", () => ShowSettings(IgnoredFoldersSettings));
            _mediator.RegisterForMessage("ShowUnsyncProjects", () => ShowSettings(UnsyncedProjectsSettings));
            _mediator.RegisterForMessage("Upgrade", () => $"{JalsatroServer.BaseUrl}/upgrade".LaunchLink());
            _mediator.RegisterForMessage<string>("ShowInBrowser", projectId => $"{JalsatroServer.BaseUrl}/studio/{projectId}".LaunchLink());
            _mediator.RegisterForMessage<ProjectsViewModel>("ShowProjectScan", projects => _app.RunAsyncOnUi(() =>
                ShowWindow(new HostWindow { ViewModel = new ProjectScanViewModel(projects), Title = "Find Projects" })));

            _mediator.RegisterForMessage("UserActionComplete", () => _app.RunAsyncOnUi(_taskbar.ClosePopup));
            _mediator.RegisterForMessage("Dismiss", () => _app.RunAsyncOnUi(_taskbar.ClosePopup));
            _mediator.RegisterForMessage("DownloadRestart", () => _app.RunAsyncOnUi(() => _taskbar.HoldPopupOpen(true)));
            _mediator.RegisterForMessage("ScrollToSynced", () => _app.RunAsyncOnUi(() => _taskbar.Popup?.ScrollToSynced()));
            _mediator.RegisterForMessage("ScrollToUnsynced", () => _app.RunAsyncOnUi(() => _taskbar.Popup?.ScrollToUnsynced()));

            _mediator.RegisterForMessage("MissingSamples", () => _app.RunAsyncOnUi(() => ShowToastMessage(new ToastMessage
            {
                Title = "Missing Samples", ToastIcon = ToastIcon.Warning, ActivationAction = ShowCollectInstructions,
                Text = "Some samples of your project could not be found, so they were not uploaded. Click for how to collect them into the project."
            })));
            _mediator.RegisterForMessage("ShowAbletonCollect", () => _app.RunAsyncOnUi(ShowCollectInstructions));
            _mediator.RegisterForMessage<string>("MissingProject", path => _app.RunAsyncOnUi(() => ShowToastMessage(new ToastMessage
            {
                Title = "Project Not Opened", ToastIcon = ToastIcon.Warning, Text = "The project could not be opened: " + path
            })));
            _mediator.RegisterForMessage<string>("MissingPlugin", path => _app.RunAsyncOnUi(() => ShowToastMessage(new ToastMessage
            {
                Title = "Plugin Not Installed", ToastIcon = ToastIcon.Warning, Text = "The plugin installer could not be started: " + path
            })));
        }

        /// <summary>
        /// Shows a toast as a balloon on the tray icon; a click on it runs its activation.
        /// </summary>
        public void ShowToastMessage(ToastMessage toast)
        {
            _shownToast = toast;
            _taskbar.ShowBalloon(toast.Title, toast.Text, toast.ToastIcon);
        }

        public void BalloonNotificationClicked(string balloonEvent)
        {
            var toast = _shownToast;
            _shownToast = null;
            if (toast == null)
                return;
            try
            {
                if (toast.ActivationAction != null)
                    toast.ActivationAction();
                else if (!string.IsNullOrEmpty(toast.ActivationUrl))
                    toast.ActivationUrl.LaunchLink();
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(Log, "Toast activation", e);
            }
        }

        public void BalloonNotificationClosed(string balloonEvent)
        {
            _shownToast = null;
        }

        public void OnShowSettings()
        {
            ShowSettings(AccountSettings);
        }

        /// <summary>
        /// Broadcasts the state to the connection manager and the tray icon.
        /// </summary>
        public void UpdateClientState(ClientState state)
        {
            _mediator.BroadcastMessage(state);
        }

        private void ShowSettings(int view)
        {
            _app.RunAsyncOnUi(() =>
            {
                var main = _taskbar.Popup?.ViewModel;
                if (main == null)
                    return;
                _app.Settings.SelectedView = view;
                main.IsSettingsActive = true;
                _taskbar.HoldPopupOpen(true);
            });
        }

        private void ShowQueryBalloon(ToastYesNoViewModel query, FrameworkElement view)
        {
            view.DataContext = query;
            query.ActionCompleted += (s, e) => _taskbar.CloseBalloon();
            _taskbar.ShowCustomBalloon(view);
        }

        /// <summary>
        /// Asks in the popup when it is there, else in a message box.
        /// </summary>
        private void ShowQuery(GenericQueryMessage query)
        {
            if (_app.HasMainView && _app.ShowQuery(query))
            {
                _taskbar.HoldPopupOpen(true);
                return;
            }
            query.CompletionAction(MessageBox.Show(query.Message, "Jalsatro", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        /// <summary>
        /// Tells the outcome of a manual update check; an update that starts shows itself.
        /// </summary>
        private void ShowUpdateStatus(UpdateStatus status)
        {
            string text;
            switch (status)
            {
                case UpdateStatus.AlreadyUpToDate:
                    text = "Jalsatro is up to date.";
                    break;
                case UpdateStatus.UpdateRunning:
                    text = "An update check is already running.";
                    break;
                case UpdateStatus.Error:
                    text = "Jalsatro could not check for updates. Please try again later.";
                    break;
                default:
                    return;
            }
            _app.RunAsyncOnUi(() => ShowToastMessage(new ToastMessage
            {
                Title = "Check for Updates", Text = text, ToastIcon = status == UpdateStatus.Error ? ToastIcon.Warning : ToastIcon.Info
            }));
        }

        private static void ChooseFolder(FolderQueryMessage query)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = query.CurrentFolder, Description = query.Warning })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    query.OnFolderChosen(dialog.SelectedPath);
            }
        }

        private static void Reupload(ReuploadProjectInfo reupload)
        {
            var project = ProjectDataManager.Instance.GetProjectData(reupload.ProjectUuid);
            if (project?.FilePath != null)
                ProjectsBusiness.UploadCreatedOrChangedProject(project.FilePath);
        }

        private void ShowWindow(Window window)
        {
            _app.EnableLinks(window);
            window.Show();
        }

        private static void ShowCollectInstructions()
        {
            MessageBox.Show("To upload samples that are kept outside the project folder, open the project in Ableton Live, choose File > Collect All and Save, and save the project again.",
                "Collect Samples", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
