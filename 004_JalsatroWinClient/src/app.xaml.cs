using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Caching;
using System.Linq;
using System.Reactive.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using Autofac;
using Courier;
using HockeyApp;
using HockeyApp.PCL;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Navigation;
using Hardcodet.Wpf.TaskbarNotification;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using Jalsatro.Api;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;
using Jalsatro.WinClient.Extensions;
using Jalsatro.WinClient.Pubnub;
using Jalsatro.WinClient.Toast;
using Jalsatro.WinClient.Update;
using Jalsatro.WinClient.ViewModels;
using Jalsatro.Applications;
using Jalsatro.DriveWatcher;
using Jalsatro.Extensions;
using Jalsatro.Interfaces;
using Jalsatro.Install.Common;
using Jalsatro.Messages;
using Jalsatro.Network;
using BelreVel;
using DeploymentException = System.Deployment.Application.DeploymentException;
using FileIO = Microsoft.VisualBasic.FileIO;

namespace Jalsatro.WinClient
{
    public class App : Application, ICoreApplication
    {
        private const string FavoritesLinkName = "Jalsatro";

        private Version currentVersion;

        private const int DefaultPollDurationSeconds = 3600;

        private const bool SendSettingsWithCrash = false;

        private bool initError;

        private bool skipInitialUpdateCheck = true;

        private static readonly ILog log;

        private readonly Mediator mediator;

        private MainTrayApp taskbarIcon;

        private UpdateChecker updateManager;

        private readonly PersistableApplicationState applicationState;

        private ApiClient apiClient;

        private MainPopup rootPopup;

        private MainViewModel mainViewModel;

        private readonly GlobalCommandViewModel commandViewModel;

        private readonly InstallManager installManager;

        private readonly PubnubClient pubnubClient;

        private bool loggedIn;

        private User currentUser;

        private ProjectsBusiness projectsBusiness;

        private ProjectsViewModel projectsViewModel;

        private SamplesViewModel samplesViewModel;

        private PluginsViewModel pluginsViewModel;

        private MachineBusiness machineBusiness;

        private Window activeAuthWindow;

        private IDisposable balloonEvents;

        private static readonly Func<Version, bool> runAnnouncementForVersion;

        private IDisposable externalChangesNotification;

        private MessageProcessor messageProcessor;

        private Process externalWatcherProcess;

        private readonly DriveStatusWatcher driveStatus;

        private readonly DriveWatcher.DriveWatcher driveWatcherForRemoval;

        private List<string> usersLoggedIn = new List<string>();

        private List<string> knownLongPaths = new List<string>();

        private Task hashingCompleted = Task.Delay(30);

        private static readonly ManualResetEventSlim processingPathsLock;

        private readonly MessageHub messageHub;

        private int _crashCount;

        public PersistableApplicationState ApplicationState
        {
            get 
            {
                return this.applicationState;
            }
        }

        public Version CurrentVersion
        {
            get 
            {
                return this.currentVersion;
            }
        }

        static App()
        {
            App.processingPathsLock = new ManualResetEventSlim(true);
            log = LogManager.GetLogger(typeof(App));
            LogHelper.SetDefaultLog(log);
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            App.runAnnouncementForVersion = InstallManager.CheckAnnouncement();
        }

        public App()
        {
            try
            {
                BasicConfigurator.Configure();
                XmlConfigurator.Configure();
                ContainerBuilder builder = new ContainerBuilder();
                try
                {
                    ShutdownOtherInstances();
                    this.applicationState = PersistableApplicationState.Instance;
                }
                catch (Exception exception)
                {
                    LogHelper.ExceptionHandled(App.log, "Failed to load settings", exception);
                    ShutdownOtherInstances();
                    this.applicationState = PersistableApplicationState.Instance;
                }
                builder.RegisterInstance(this.applicationState).As<IApplicationState>();
                base.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App.OnDispatcherUnhandledException);
                AppDomain.CurrentDomain.FirstChanceException += new EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs>(App.DomainFirstChanceException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(App.DomainUnhandledException);
                StartupAction startupAction = new StartupAction();
                LogHelper.LogOnError(startupAction.ExecuteAction(Environment.GetCommandLineArgs()).ContinueWith(delegate(Task<StartupActionResult> t)
                {
                    StartupActionResult result = t.Result;
                    if (result == StartupActionResult.Shutdown)
                    {
                        App.log.Debug("Shutting down from StartupAction");
                        base.Dispatcher.BeginInvoke(new Action(this.Shutdown), System.Windows.Threading.DispatcherPriority.Normal);
                        return;
                    }
                    if (result.HasFlag(StartupActionResult.Restart))
                    {
                        App.log.Debug("Restarting from StartupAction");
                        InstallManager.LaunchThisAsExe(AppParameters.GetAppLaunchArguments(true));
                        base.Dispatcher.BeginInvoke(new Action(this.Shutdown), System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }), App.log);
                SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(this.SystemPowerModeChanged);
                this.driveStatus = new DriveStatusWatcher(new Action(this.EndExternalWatcherForRestart));
                driveWatcherForRemoval = new DriveWatcher.DriveWatcher();
                driveWatcherForRemoval.DriveRemoveRequest += new EventHandler<DriveEventArgs>(this.DriveRemoveRequest);
                string versionString = null;
                try
                {
                    versionString = this.applicationState.GetLatestVersion();
                    Version installingVersion = AppParameters.ParseVersionFromArguments(Environment.GetCommandLineArgs());
                    if (installingVersion != null)
                    {
                        versionString = installingVersion.ToString();
                    }
                }
                catch
                {
                }
                if (string.IsNullOrEmpty(versionString))
                {
                    versionString = "Unavailable";
                }
                IHockeyClientConfigurable configurable = HockeyClientWPFExtensions.Configure(HockeyClient.Current, "YOUR_HOCKEYAPP_APP_ID");
                try
                {
                    global::HockeyApp.PCL.HockeyClientPCLExtensions.Configure(HockeyClient.Current, new HockeyPlatformHelperWPF
                    {
                        AppVersion = versionString
                    });
                }
                catch (Exception exception1)
                {
                    LogHelper.ExceptionHandled(App.log, exception1);
                }
                HockeyClientConfigurationExtensions.SetExceptionDescriptionLoader(configurable, new Func<Exception, string>(App.GetCrashExceptionDescription));
                try
                {
                    HockeyClientWPFExtensions.SendCrashesAsync(HockeyClient.Current, true).ContinueWith(delegate(Task t)
                    {
                        if (t.Exception != null)
                        {
                            App.log.Error("Error trying to send crashes", t.Exception);
                        }
                    });
                }
                catch (Exception exception2)
                {
                    App.log.Error("Error trying to send crashes", exception2);
                }
                mediator = MediatorFactory.GetMediator();
                builder.RegisterInstance(mediator).AsSelf();
                mediator.RegisterForMessage("Exit", new Action(this.Shutdown));
                this.messageHub = new MessageHub(this, new TaskbarInteractions(() => this.taskbarIcon));
                PubnubFactory.Setup(() => new PubnubProxy());
                pubnubClient = new PubnubClient(mediator);
                builder.RegisterInstance(this.pubnubClient).AsSelf();
                builder.RegisterType<WebClientFactory>().As<IFactory<IWebClient>>();
                builder.RegisterType<ProcessStarter>().As<IProcessStarter>();
                builder.RegisterType<NetworkDetector>().As<INetworkDetector>();
                MappingConfiguration.Configure();
                installManager = new InstallManager(new Action(this.Shutdown), s => MessageBox.Show(s, "Jalsatro Install", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes);
                JalsatroDirectory.SetEnvironment(DeploymentDetector.GetDeploymentEnvironment());
                JalsatroDirectory.SetBaseFolderOverride(applicationState.GetCustomJalsatroFolderPath(null));
                JalsatroDirectory.JalsatroDirectoryChanged += UpdateJalsatroDirectoryWatcher;
                messageProcessor = new MessageProcessor();
                IEnumerable<string> protocolArgs = Environment.GetCommandLineArgs().Where(s => s.Contains("jalsatro:"));
                if (protocolArgs.Any())
                {
                    foreach (string protocolArg in protocolArgs)
                    {
                        messageProcessor.WriteProtocolMessage(protocolArg);
                    }

                    if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Count() > 1)
                    {
                        throw new ApplicationException("Protocol argument sent to other instance.");
                    }
                }

                InitalizeApi(versionString);
                builder.RegisterInstance(apiClient).As<IApiClient>();
                builder.RegisterInstance(new ProjectsBusiness(applicationState, mediator, apiClient));
                builder.RegisterInstance(new ProcessFactory());
                builder.RegisterInstance(new PluginPlanBusiness(apiClient));
                var container = builder.Build();
                var locator = new AutofacServiceLocator(container);
                ServiceLocator.SetLocatorProvider(() => locator);
                commandViewModel = new GlobalCommandViewModel();
                TransferManager.SetUiContext(SynchronizationContext.Current);
                mediator.RegisterForMessage<string>("AddToJalsatroFileWatcher", AddOutOfJalsatroWatcher);
                mediator.RegisterForMessage<string>("SaveToJalsatro", SaveOutOfJalsatroProject);
            }
            catch (Exception exception3)
            {
                initError = true;
                App.log.Fatal("App failed to initialize.", exception3);
                if (runAnnouncementForVersion != null)
                {
                    runAnnouncementForVersion(null);
                }
            }
        }

        private void DriveRemoveRequest(object sender, DriveEventArgs e)
        {
            LogHelper.AppEvent(log, "Request to remove drive {0} received.", e.Drive);
            EndExternalWatcherForRestart();
            e.Cancel = false;
        }

        private void AddOutOfJalsatroWatcher(string filePath)
        {
            string folder = Path.GetDirectoryName(filePath);
            AddToOutOfJalsatroFileWatchers(filePath, folder);
        }

        private static string GetCrashExceptionDescription(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                if (lastExceptions.Any())
                {
                    sb.AppendLine(string.Join("\n", lastExceptions));
                }
                else
                {
                    sb.AppendLine("No exception details");
                }

                try
                {
                    sb.AppendLine();
                    string[] jalsatroFolders = new[]
                    {
                        JalsatroDirectory.GetRootDir(),
                        JalsatroDirectory.GetRootDotJalsatroDir(),
                        JalsatroDirectory.GetCurrentUserDir(),
                        JalsatroDirectory.GetCurrentUserDotJalsatroDir()
                    };
                    sb.AppendLine(string.Join(";", jalsatroFolders.Distinct()));
                }
                catch
                {
                }

                try
                {
                    sb.AppendLine();
                    sb.AppendLine(LogHelper.GetRecentLogLines());
                }
                catch
                {
                }
            }
            catch
            {
            }
            return sb.ToString();
        }

        private void InitalizeApi(string versionString)
        {
            apiClient = new ApiClient(applicationState, versionString);
            apiClient.Initialize();
        }

        public void Logout()
        {
            Dispatcher.Invoke(delegate
            {
                mainViewModel.User.LogoutCommand.Execute(null);
            });
        }

        public void CompleteLogout()
        {
            LogHelper.AppEvent(log, "Logging out ", currentUser.GetUsername());
            MixpanelManager.Instance.LoggedOut(applicationState.GetMachineId());
            foreach (Window window in Windows.OfType<Window>().ToList())
            {
                window.Close();
            }

            taskbarIcon.ClosePopupFromCode();
            taskbarIcon.TrayPopup = null;
            taskbarIcon.TrayLeftMouseDown += TrayClickedOnLoggedOut;
            CreateRootPopup(true);
            loggedIn = false;
            currentUser = null;
            EndFileWatching();
            pubnubClient.Disconnect();
            LogHelper.AppEvent(log, "Pubnub disconnect: {0}", !pubnubClient.IsConnected);
            messageProcessor.Suspend();
            machineBusiness = null;
            LegacyProjectMetadataManager.Instance.DataFolder = null;
            ClientSettingsDatabase.Instance.Reset();
            Settings.OutOfJalsatro.Projects.Clear();
            Settings.UnsyncedProjects.Projects.Clear();
            Settings.IgnoredFolders.Projects.Clear();
            ClearQueue();
            ShowAuthentication();
        }

        private void TrayClickedOnLoggedOut(object sender, RoutedEventArgs e)
        {
            LogHelper.UserInput(log, "Show Authentication", "Tray");
            ShowAuthentication();
        }

        private BitmapImage GetIconSource(string resourceKey)
        {
            return FindResource(resourceKey) as BitmapImage;
        }

        public void RunOnUi(Action action)
        {
            Dispatcher.Invoke(action);
        }

        public void RunAsyncOnUi(Action action)
        {
            Dispatcher.BeginInvoke(action);
        }

        public bool ShowQuery(GenericQueryMessage query)
        {
            return rootPopup.ShowQuery(query);
        }

        public bool HasMainView
        {
            get { return rootPopup != null; }
        }

        public User CurrentUser
        {
            get { return currentUser; }
        }

        public UpdateChecker UpdateManager
        {
            get { return updateManager; }
        }

        public void InitLocalProjectsList()
        {
            if (projectsViewModel == null)
            {
                return;
            }

            ProjectDataManager.Instance.IsUpdatingProjects = true;
            projectsViewModel.Initialize(Current.Dispatcher, VerifyUploadOfflineChanges).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    LogHelper.ExceptionUnhandled(log, t.Exception);
                }

                if (applicationState.GetSaveOutOfJalsatro())
                {
                    StartOutOfJalsatroFileWatchers();
                    UpdateOutOfJalsatroSettingsProjcetList();
                }

                ProjectDataManager.Instance.IsUpdatingProjects = false;
            });
        }

        private void UpdateOutOfJalsatroSettingsProjcetList()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Settings.OutOfJalsatro.Projects.Clear();
                Settings.UnsyncedProjects.Projects.Clear();
                Settings.IgnoredFolders.Projects.Clear();
                foreach (var localProject in ProjectDataManager.Instance.AllLocalProjects.ToList())
                {
                    var saveData = new OutOfJalsatroSaveProjectDataViewModel
                    {
                        Project = localProject
                    };

                    saveData.OnMonitorStateChanged += ToggleFileWatcher;
                    Settings.OutOfJalsatro.Projects.Add(saveData);
                    Settings.UnsyncedProjects.Projects.Add(saveData);
                    Settings.IgnoredFolders.Projects.Add(saveData);
                }
            });
        }

        public void InitLocalSamplesList()
        {
            if (samplesViewModel != null)
            {
                try
                {
                    samplesViewModel.Initialize(Current.Dispatcher);
                }
                catch (Exception exception)
                {
                    LogHelper.ExceptionHandled(log, exception);
                }
            }
        }

        private async Task<bool> VerifyUploadOfflineChanges(IEnumerable<ProjectData> projects)
        {
            if (projects == null || !projects.Any())
                return false;

            MessageBoxResult result = await Task.Run(() => MessageBox.Show(
                string.Format("{0} new projects have been detected in your Jalsatro folder. Would you like to upload these changes to Jalsatro now?",
                    projects.Count()),
                "Offline Changes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question));

            if (result == MessageBoxResult.Yes)
                return true;

            MessageBoxResult question = await Task.Run(() => MessageBox.Show(
                string.Format("These projects were added:{1}{0}\n\nUpload changes?",
                    string.Join("\n• ", projects.Select(pd => pd.Path)),
                    "\n• "),
                "Offline Changes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation)
                );

            return question == MessageBoxResult.Yes;
        }

        public async Task Login(User user)
        {
            if (loggedIn)
            {
                return;
            }

            loggedIn = true;
            currentUser = user;
            string username = user.GetUsername();
            LogHelper.AppEvent(log, "Logged in as {0}", username);
            ClientSettingsDatabase.Instance.Initialize(username);
            Task projectsLoading = ProjectDataManager.Instance.InitializeProjectDataAsync()
                .ContinueWith(async t =>
                {
                    if (!ProjectDataManager.Instance.AllProjects.Any())
                    {
                        await LegacyProjectMetadataManager.Instance.InitializeProjectDataAsync();
                    }
                }).Unwrap();
            Task pluginsLoading = PluginPlanDataManager.Instance.InitializePluginsDataAsync();
            UserInfo userInfo = applicationState.GetUserInfo();
            try
            {
                MixpanelManager.Instance.LoggedIn(user.Id.ToString(), userInfo.Email, applicationState.GetMachineId(), username);
            }
            catch (Exception exception)
            {
                LogHelper.ExceptionHandled(log, "Mixpanel login", exception);
            }
            taskbarIcon.TrayLeftMouseDown -= TrayClickedOnLoggedOut;
            string customPath = applicationState.GetCustomJalsatroFolderPath(username);
            try
            {
                JalsatroDirectory.SetActiveUser(username, customPath);
                JalsatroDirectory.Verify();
                LogHelper.AppEvent(log, "User Jalsatro directory set {0}", JalsatroDirectory.GetCurrentUserDir());
            }
            catch (IOException ioException)
            {
                LogHelper.ExceptionHandled(log, ioException);
                Dispatcher.BeginInvoke(new Action(() => NotifyMissingJalsatroFolder(customPath)));
                try
                {
                    try
                    {
                        JalsatroDirectory.SetCurrentUserFolderOverride(null);
                    }
                    catch (IOException)
                    {
                    }
                    JalsatroDirectory.Verify();
                    LogHelper.AppEvent(log, "Falling back to user Jalsatro directory in {0}", JalsatroDirectory.GetRootDir());
                }
                catch (Exception exception1)
                {
                    LogHelper.ExceptionHandled(log, exception1);
                }
            }
            try
            {
                MigrateLegacyFolders();
            }
            catch
            {
            }
            taskbarIcon.TrayPopup = rootPopup;
            await projectsLoading;
            await pluginsLoading;
            InitializeFileWatching();
            await pubnubClient.Connect(userInfo.SubKey, userInfo.UserChannel, applicationState.GetMachineId());
            LogHelper.AppEvent(log, "Pubnub connect: {0}", pubnubClient.IsConnected);
            try
            {
                if (!usersLoggedIn.Contains(username))
                {
                    usersLoggedIn.Add(username);

                    LogHelper.LogOnError(hashingCompleted.ContinueWith(t =>
                    {
                        TransferManager.Instance.StartAllSavedTransfers();

                        if (!TransferManager.Instance.HasActiveTransfers)
                        {
                            //clean sample cache only if there are no other transfers starting
                            Jalsatro.WinClient.Business.Processes.UploadProjectProcess.CleanSampleCache();
                        }
                        InitLocalSamplesList();

                    }), log, "Loading saved queue items");
                }
            }
            catch (Exception exception3)
            {
                LogHelper.ExceptionHandled(App.log, "Queue reload", exception3);
            }
            try
            {
                messageProcessor.ReadMessages();
            }
            catch (Exception exception4)
            {
                LogHelper.ExceptionHandled(App.log, "Message reload", exception4);
            }
            var newToast = new ToastMessage
            {
                Title = "Logged In",
                Text = "User: " + username,
                ToastIcon = ToastIcon.Info
            };
            mediator.BroadcastMessage(newToast);
            var isFirstLogin = applicationState.GetFirstLogin();
            InitLocalProjectsList();
            InitLocalSamplesList();
            InitPluginPlansList();
            mainViewModel.ActivateMainView();
            mainViewModel.Settings.Refresh(true);
            machineBusiness = new MachineBusiness();
            SendInstallationReport();
            LogMemory();
            SetFlStudioSearchPath().ContinueWith(t =>
            {
                LogHelper.ExceptionUnhandled(log, "FL Studio search paths", t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
            if (isFirstLogin)
            {
                LogHelper.AppEvent(log, "First login for ", username);
                TutorialWindow tutorialWindow = new TutorialWindow();
                EnableLinks(tutorialWindow);
                tutorialWindow.ShowDialog();
            }
            LogHelper.AppEventDetail(log, "Login process complete");
            try
            {
                await TempFileManager.Instance.CleanupAsync();
            }
            catch (Exception exception5)
            {
                LogHelper.ExceptionHandled(log, "Temp cleanup.", exception5);
            }
            string userFolder = JalsatroDirectory.GetCurrentUserDir();
            if (!LocalDiskSpace.CheckSpace(userFolder, 104857600L))
            {
                messageHub.ShowToastMessage(new ToastMessage
                {
                    Title = "Low Disk Space",
                    Text = string.Format("Space on drive {0} is running low and may cause some Jalsatro operations to fail. Consider moving your Jalsatro folder to another drive or clearing some disk space.", Directory.GetDirectoryRoot(userFolder)),
                    ToastIcon = ToastIcon.Warning,
                    ActivationAction = messageHub.OnShowSettings
                });
            }
        }

        private void InitPluginPlansList()
        {
            this.pluginsViewModel.Initialize(Current.Dispatcher).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    LogHelper.ExceptionUnhandled(App.log, t.Exception);
                }
            });
        }

        private void StartOutOfJalsatroFileWatchers()
        {
            foreach (var projectData in ProjectDataManager.Instance.AllLocalProjects.ToList())
            {
                if (projectData.MonitoringState == ProjectMonitoringState.None
                    && projectData.IsSyncedProject)
                    projectData.MonitoringState = ProjectMonitoringState.Monitor;

                if (projectData.MonitoringState == ProjectMonitoringState.Monitor
                    && !PersistableApplicationState.Instance.GetOutOfJalsatroIgnoreList().Any(
                    x => projectData.ProjectFolder.IsSubPathOf(x)))
                {
                    var folder = projectData.ProjectFolder;

                    if (folder != null && Directory.Exists(folder))
                    {

                        foreach (var file in projectData.FilePaths)
                        AddToOutOfJalsatroFileWatchers(file, folder);
                    }
                }
            }
        }

        public void ToggleOutOfJalsatroFileWatcher(LocalProject projectData)
        {
            string filePath = projectData.FilePath;

            if (projectData.MonitoringState == ProjectMonitoringState.Monitor)
            {
                string folder = projectData.ProjectFolder;
                AddToOutOfJalsatroFileWatchers(filePath, folder);
            }
            else
            {
                IEnumerable<FileWatchingManager> watchers = FileWatchingManager.Watchers
                .Where(f => f.WatchedFiles.Contains(filePath));

                FileWatchingManager[] fileWatchingManagers = watchers as FileWatchingManager[] ?? watchers.ToArray();

                RemoveToOutOfJalsatroFileWatchers(fileWatchingManagers);
            }
        }

        private void RemoveToOutOfJalsatroFileWatchers(IEnumerable<FileWatchingManager> watchers)
        {
            foreach (var manager in watchers)
            {
                FileWatchingManager.RemoveWatcher(manager);
                manager.Dispose();
            }
        }

        private void AddToOutOfJalsatroFileWatchers(string filePath, string folder)
        {
            LogHelper.AppEventDetail(log, string.Format("Adding watcher for {0} in {1}", filePath, folder));

            FileWatchingManager manager = FileWatchingManager.GetOrCreate(() => new LocalFileSystemWatcher(), folder);
            manager.AddSpecificFileToWatch(filePath);
        }

        private async Task SetFlStudioSearchPath()
        {
            var folder = JalsatroDirectory.GetCurrentUserDir();
            bool? updated;
            try
            {
                updated = ExternalProcess.FlStudio.SetJalsatroFolderAsAppOptions(folder);
                if (updated.HasValue && updated.Value
                    && ExternalProcess.IsApplicationRunning(ExternalProcess.FlStudio))
                {
                    messageHub.ShowToastMessage(new ToastMessage
                    {
                        Title = "Restart FL Studio",
                        Text = "Search path settings for FL Studio need to be updated to include your Jalsatro folder. Please restart FL Studio.",
                        ToastIcon = ToastIcon.Warning
                    });
                    await ExternalProcess.WaitForApplicationExitAsync(ExternalProcess.FlStudio);
                    updated = ExternalProcess.FlStudio.SetJalsatroFolderAsAppOptions(folder);
                }
            }
            catch (Exception e)
            {
                LogHelper.ExceptionHandled(log, e);
                updated = false;
            }

            if (updated.GetValueOrDefault() == false && updated.HasValue)
            {
                log.WarnFormat("Failed to set FL Studio search path for Jalsatro folder {0}.", folder);
            }
        }

        private void MigrateLegacyFolders()
        {
            bool noPrompt = false;
            foreach (var user in applicationState.GetAllUsers().Except(new[] { applicationState.GetPrimaryUser() }))
            {
                if (MigrateUserLegacyFolder(user, noPrompt))
                {
                    noPrompt = true; //once someone has been prompted, we'll skip prompts about closing ableton while moving folders
                }
            }
            if (!string.IsNullOrEmpty(applicationState.GetPrimaryUser()))
            {
                MigrateUserLegacyFolder(applicationState.GetPrimaryUser(), noPrompt);
            }
        }

        public void LogMemory()
        {
            Task.Run(() =>
                {
                    try
                    {
                        using (var process = Process.GetCurrentProcess())
                        {
                            var managedMemory = System.GC.GetTotalMemory(true) / 1024.0 / 1024.0;
                            var totalMemory = process.PrivateMemorySize64 / 1024.0 / 1024.0;
                            App.log.DebugFormat("MEMORY STATUS - total: {0:F3} MB, managed: {1:F3} MB",
                                totalMemory, managedMemory);
                        }
                    }
                    catch
                    {
                    }
                }).ContinueWith(t => LogHelper.ExceptionHandled(log, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public void RunPeriodicOperations()
        {
            this.LogMemory();
            this.SendInstallationReport();
            this.ReadExternalChanges();
            if (this.loggedIn)
            {
                this.InitializeFileWatching();
            }
        }

        private void SendInstallationReport()
        {
            if (this.machineBusiness == null) return;
            this.machineBusiness.SendInstallationReport();
        }


        private bool MigrateUserLegacyFolder(string username, bool noPrompt)
        {
            if (JalsatroDirectory.GetRootDir().ContainsFolderName(username))
            {
                if (!noPrompt && ExternalProcess.IsApplicationRunning(ExternalProcess.Ableton))
                {
                    MessageBox.Show("Some Jalsatro user folders need to be moved. Please close Ableton and then click OK to continue. " +
                                    "Leaving Ableton open during this process may cause errors and require moving files manually after completion.", "Ableton Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                string legacyFolder = Path.Combine(JalsatroDirectory.GetRootDir(), username);
                string primaryUserFolder = null;
                if (username == applicationState.GetPrimaryUser())
                {
                    primaryUserFolder = Path.GetDirectoryName(JalsatroDirectory.GetRootDir());
                }
                string newUserFolder = JalsatroDirectory.Instance.GetDefaultDirectory(username, primaryUserFolder);
                var newToast = new ToastMessage();
                newToast.Title = "Jalsatro Folder Updated";
                newToast.ToastIcon = ToastIcon.Info;
                if (DirectoryTransfer.MoveUserFolder(legacyFolder, newUserFolder))
                {
                    try
                    {
                        Directory.Delete(legacyFolder, true);
                    }
                    catch { }
                    newToast.Text = string.Format("Files for user {0} have been moved from {1} to {2}.", username, legacyFolder, newUserFolder);
                    newToast.ActivationAction = () =>
                                                {
                                                    try
                                                    {
                                                        Process.Start(newUserFolder);
                                                    }
                                                    catch { }
                                                };
                }
                else
                {
                    newToast.Text = string.Format("Conflicts occurred moving files for user {0}. Please move remaining files from {1} to {2}.", username, legacyFolder, newUserFolder);
                    newToast.ActivationAction = () =>
                    {
                        try
                        {
                            Process.Start(newUserFolder);
                            Process.Start(legacyFolder);
                        }
                        catch { }
                    };
                }
                mediator.BroadcastMessage(newToast);
                return true;
            }
            return false;
        }

        private void NotifyMissingJalsatroFolder(string directory)
        {
            mediator.BroadcastMessage(new ToastMessage
                                                    {
                                                        Text = "It looks like your Jalsatro folder is missing. Please make sure the specified path is available: " + directory,
                                                        Title = "Error finding your Jalsatro folder",
                                                        ToastIcon = ToastIcon.Error
                                                    });
        }

        private void InitializeFileWatching()
        {
            this.EndFileWatching();

            FileWatchingManager manager =
                FileWatchingManager.GetOrCreate(() => new LocalFileSystemWatcher());
            manager.PreviousFailureWasFixed += (dtw) =>
                                                  {
                                                      mediator.BroadcastMessage(new ToastMessage
                                                                                    {
                                                                                        Text =
                                                                                            string.Format(
                                                                                                "We found your jalsatro directory at {0}",
                                                                                                dtw),
                                                                                        Title = "Found jalsatro directory",
                                                                                        ToastIcon = ToastIcon.Info
                                                                                    }
                                                          );
                                                  };
            manager.ErrorFindingRootDirectory += this.NotifyMissingJalsatroFolder;

            this.StartExternalWatcher();
        }

        private void StartExternalWatcher()
        {
            if (externalWatcherProcess != null)
            {
                return;
            }

            LogHelper.LogOnError(Task.Run(() =>
                {
                    try
                    {
                        LogHelper.AppEvent(log, "Starting watcher for outside Jalsatro");
                        externalWatcherProcess = ExternalFunctions.CreateUtilityProcess(ExternalFunctions.GenerateArgsWatch(JalsatroDirectory.GetRootDir(), JalsatroDirectory.GetCurrentUserDir()));
                        externalWatcherProcess.EnableRaisingEvents = true;
                        externalWatcherProcess.Exited += this.RestartWatcherProcess;
                        externalWatcherProcess.OutputDataReceived += this.OnDataReceived;
                        externalWatcherProcess.BeginOutputReadLine();
                        this.driveStatus.Start();
                    }
                    catch (Exception exception)
                    {
                        LogHelper.ExceptionHandled(log, "External watcher setup", exception);
                    }
                }), log);
        }

        private void EndExternalWatcherForRestart()
        {
            if (externalWatcherProcess == null)
            {
                return;
            }

            //Give the process a chance to clean up, then kill it.
            externalWatcherProcess.StandardInput.WriteLine("exit");
            if (!externalWatcherProcess.WaitForExit(1000))
            {
                externalWatcherProcess.Kill();
            }
        }

        private class FileChange
        {
            public string Path { get; set; }

            public bool IsNew { get; set; }

            public int ChangeWindow { get; set; }

            public bool IsMatch(FileChange data)
            {
                if ((Path != data.Path))
                {
                    return false;
                }

                if ((IsNew != data.IsNew))
                {
                    return false;
                }

                return (ChangeWindow <= 0 && data.ChangeWindow <= 0 || ChangeWindow == data.ChangeWindow);
            }
        }
        
        private async void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                return;
            }

            var fullUtilMessage = e.Data.Split('|');

            log.Debug(string.Format("Received {0} from external", string.Join(";", fullUtilMessage)));

            if (fullUtilMessage[0] == "NewSaveLocation" && fullUtilMessage.Length == 2)
            {
                string rawPathMessage = fullUtilMessage[1].Split(';')[0];
                var rawPath = UnicodeFunctions.ByteArrayStringToString(rawPathMessage);

                try
                {
                    if (!processingPathsLock.Wait(5000))
                    {
                        log.Warn("Timed out waiting to lock outside Jalsatro file processing.");
                    }
                    processingPathsLock.Reset();

                    LogHelper.AppEventDetail(log, string.Format("Got path {0} from utility", rawPath));

                    if (!PersistableApplicationState.Instance.GetSaveOutOfJalsatro())
                    {
                        var compareFilePath = rawPath.GetFullPath();
                        if (!ProjectDataManager.Instance.AllTrackedProjectFilePaths.Contains(compareFilePath)
                            && !PathRecentlyUsed(compareFilePath, e.Data))
                        {
                            ReportExternalChange(false, rawPath);
                        }
                    }
                    else
                    {
                        // notification about a new path
                        if (PathRecentlyUsed(rawPath, e.Data))
                        {
                            App.log.InfoFormat("Ignoring repeat saved outside of Jalsatro notification for: {0}", rawPath);
                            return;
                        }
                        if (rawPath.IsLongPathOfAnyForm())
                        {
                            log.InfoFormat("Long path change seen at: {0}", rawPath);
                            if (knownLongPaths.Contains(rawPath))
                            {
                                return;
                            }
                            knownLongPaths.Add(rawPath);
                            messageHub.ShowToastMessage(new ToastMessage
                            {
                                Title = "Path Too Long",
                                ToastIcon = ToastIcon.Warning,
                                Text = string.Format("Jalsatro detected a change in file \"{0}\" which cannot be processed because the file path is longer than the maximum allowed in Windows. " +
                                "Try moving this project to another folder to track it.", rawPath.Split('\\').LastOrDefault())
                            });
                            return;
                        }
                        string filePath = rawPath.GetFullPath();
                        filePath = await CheckAlternatePaths(filePath);
                        if (filePath == null)
                        {
                            return;
                        }
                        if (filePath != rawPath && PathRecentlyUsed(filePath, e.Data))
                        {
                            App.log.InfoFormat("Ignoring repeat saved outside of Jalsatro notification for: {0}", filePath);
                            return;
                        }
                        App.log.InfoFormat("Project saved outside of Jalsatro Folder: {0}",
                            filePath);
                        if (JalsatroDirectory.GetCurrentUserDir().ContainsFile(filePath) ||
                            JalsatroDirectory.GetCurrentUserDotJalsatroDir().ContainsFile(filePath) ||
                            filePath.Contains(JalsatroDirectory.GetCurrentUserDir()))
                        {
                            App.log.InfoFormat("Path in dot jalsatro: {0}", filePath);
                            return;
                        }

                        if (PersistableApplicationState.Instance.GetOutOfJalsatroIgnoreList().Any(x => filePath.IsSubPathOf(x)))
                        {
                            App.log.InfoFormat("Path in ignored Directory list: {0}", filePath);
                            return;
                        }
                        await this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.taskbarIcon.HoldPopupOpen(true);
                        }));

                        if (ProjectDataManager.Instance.AllTrackedProjectFilePaths.Contains(filePath))
                        {
                            App.log.InfoFormat("Path already tracked: {0}", filePath);
                            return;
                        }
                        LocalProject project = this.projectsViewModel.CreateProject(filePath);
                        this.mediator.BroadcastMessage("AddOutOfJalsatro", project);
                    }
                }
                finally
                {
                    processingPathsLock.Set();
                }
            }
        }

        private bool PathRecentlyUsed(string filePath, object data)
        {
            return MemoryCache.Default.AddOrGetExisting(filePath, data, DateTimeOffset.UtcNow.AddSeconds(10)) != null;
        }

        private static async Task<string> CheckAlternatePaths(string filePath)
        {
            if (File.Exists(filePath))
            {
                return filePath;
            }

            log.Debug(string.Format("Checking alternate files for {0}", filePath));

            await Task.Delay(2000);

            string secondary = filePath;
            string folder = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileName(filePath);
            try
            {
                string alternate = folder.GetAllFilesInFolderSafe(fileName).FirstOrDefault(File.Exists);
                if (alternate != null)
                {
                    secondary = alternate;
                }
            }
            catch (Exception exception)
            {
                log.Warn("Backup external path check", exception);
            }
            if (!File.Exists(secondary))
            {
                await Task.Delay(10000);
                string tertiary = secondary;
                try
                {
                    string alternate = folder.GetAllFilesInFolderSafe(fileName).FirstOrDefault(File.Exists);
                    if (alternate != null)
                    {
                        tertiary = alternate;
                    }
                }
                catch (Exception exception)
                {
                    log.Warn("Backup external path check", exception);
                }
                if (!File.Exists(tertiary))
                {
                    App.log.InfoFormat("Path does not exist: {0}", filePath);
                    return null;
                }
	               return tertiary;
            }

            return secondary;
        }

        private void SaveOutOfJalsatroProject(string filePath)
        {
            App.log.InfoFormat("Uploading: {0}", filePath);

            ProjectsBusiness.UploadCreatedOrChangedProject(filePath);
            LocalProject projectData = projectsBusiness.GetOrCreateProjectData(filePath);
            projectData.MonitoringState =
                PersistableApplicationState.Instance.GetSaveOutOfJalsatro()
                ? ProjectMonitoringState.Monitor
                : ProjectMonitoringState.DoNotMonitor;

            var saveData = new OutOfJalsatroSaveProjectDataViewModel { Project = projectData };
            saveData.OnMonitorStateChanged += ToggleFileWatcher;

            List<OutOfJalsatroSaveProjectDataViewModel> projectList =
                             Settings.OutOfJalsatro.Projects.OrderBy(p => p.Project.Name).ToList();

            projectList.Insert(0, saveData);
            Settings.OutOfJalsatro.Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>(projectList);
            Settings.UnsyncedProjects.Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>(projectList);
            Settings.IgnoredFolders.Projects.Insert(0, saveData);
            this.mediator.BroadcastMessage("AddToSyncedProjectList", projectData);
            this.mediator.BroadcastMessage("ScrollToProject", projectData.ProjectUuid);

            taskbarIcon.HoldPopupOpen(true);
        }

        private async void RestartWatcherProcess(object sender, EventArgs e)
        {
            int numTries = _crashCount;
            _crashCount++;
            if (numTries > 10)
            {
                return;
            }
            LogHelper.AppEvent(log, "Preparing watcher restart for outside Jalsatro. Waiting...");
            await Task.Delay(10000);
            LogHelper.AppEventDetail(log, "Done waiting to restart watcher for outside Jalsatro");
            if (externalWatcherProcess?.HasExited == true)
            {
                try
                {
                    if (externalWatcherProcess != null)
                    {
                        externalWatcherProcess.OutputDataReceived -= this.OnDataReceived;
                    }
                }
                catch { }
                LogHelper.AppEventDetail(log, "Shutting down watcher");
                externalWatcherProcess?.Dispose();
                externalWatcherProcess = null;
                LogHelper.AppEventDetail(log, "Old watcher ended");
                this.StartExternalWatcher();
            }
        }

        private static void ReportExternalChange(bool isNew, string path)
        {
            string appName = path.GetApplicationForFile().ReportingIdentifier;
            if (isNew)
            {
                LogHelper.AppEvent(log, "Reporting external creation: {0}", path);
                MixpanelManager.Instance.ExternalProjectCreated(appName);
            }
            else
            {
                LogHelper.AppEvent(log, "Reporting external change: {0}", path);
                MixpanelManager.Instance.ExternalProjectChanged(appName);
            }
        }

        public void ReadExternalChanges()
        {
            if (externalWatcherProcess != null)
            {
                externalWatcherProcess.StandardInput.WriteLine("exit");
            }

            var reports = Directory.GetFiles(JalsatroDirectory.GetRootDotJalsatroDir(), "*.chgext");
            foreach (var report in reports)
            {
                File.Delete(report);
                string reported = report.ChangeExtension(".reportext");
                try
                {
                    File.Move(report, reported);
                }
                catch
                {
                    try
                    {
                        File.Move(report, reported);
                    }
                    catch
                    {
                        continue;
                    }
                }
                File.Delete(reported);
            }
        }

        private void EndFileWatching()
        {
            LogHelper.AppEvent(log, "Ending file watchers for outside Jalsatro and local");
            
            FileWatchingManager.DeleteAll();
            LogHelper.AppEventDetail(log, "Ended local file watchers");

            if (this.externalChangesNotification != null)
            {
                this.externalChangesNotification.Dispose();
            }

            if (this.externalWatcherProcess != null)
            {
                try
                {
                    this.externalWatcherProcess.Exited -= this.RestartWatcherProcess;
                    this.externalWatcherProcess.StandardInput.WriteLine("exit");
                    if (!this.externalWatcherProcess.WaitForExit(500))
                    {
                        this.externalWatcherProcess.Kill();
                    }
                    LogHelper.AppEventDetail(log, "Ended file watchers for outside Jalsatro");
                }
                catch (Exception exception)
                {
                    LogHelper.ExceptionHandled(log, exception);
                }
                this.externalWatcherProcess.Dispose();
                this.externalWatcherProcess = null;
                driveStatus.Stop();
            }
        }

        private void MoveExistingProjects(string oldJalsatroFolder, String newJalsatroFolder)
        {
            JalsatroDirectory.Verify();
            try
            {
                FileIO.FileSystem.MoveDirectory(oldJalsatroFolder, newJalsatroFolder, FileIO.UIOption.AllDialogs);
            }
            catch (Exception ex)
            {
                App.log.Error("Error occurred moving Jalsatro folder data.", ex);
                throw new IOException("Error occurred moving Jalsatro folder data.", ex);
            }
            JalsatroDirectory.FinalizeMove();
        }

        private async void UpdateJalsatroDirectoryWatcher(object sender, JalsatroDirectoryChangedEventArgs e)
        {
            EndFileWatching();
            LogHelper.AppEventDetail(log, "Folder changed from {0} to {1}", e.OldJalsatroFolder, e.NewJalsatroFolder);

            if (!e.IsReset && !string.Equals(e.OldJalsatroFolder, e.NewJalsatroFolder, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    LogHelper.AppEventDetail(log, "Moving directory from {0} to {1}", e.OldJalsatroFolder, e.NewJalsatroFolder);
                    MoveExistingProjects(e.OldJalsatroFolder, e.NewJalsatroFolder);
                    await projectsBusiness.UpdateMovedProjects(e.OldJalsatroFolder, e.NewJalsatroFolder);
                }
                catch (Exception exception)
                {
                    LogHelper.ExceptionHandled(log, "Updating project data for new Jalsatro folder", exception);
                }
            }
            InitializeFileWatching();
            InitLocalProjectsList();
            InitLocalSamplesList();
            try
            {
                if (applicationState.GetShowInExplorerFavorites())
                {
                    ShortcutHelper.ResetFavoriteLinkTarget(FavoritesLinkName, e.NewJalsatroFolder);
                }
            }
            catch (Exception exception)
            {
                App.log.Error("Failed to move Jalsatro folder link in favorites.", exception);
            }
        }

        private static void ShutdownOtherInstances()
        {
            Process currentProcess = Process.GetCurrentProcess();
            App.log.Debug(string.Format("Proc {0} shutting down other instances", currentProcess.Id));
            InstallManager.ShutdownInstances(currentProcess.ProcessName, currentProcess.Id);
        }

        private void SetStartupState(bool start)
        {
            var shortcutHelper = new ShortcutHelper(installManager.PrimaryInstallLocation);
            if (start)
            {
                shortcutHelper.AddAsStartupItem();
            }
            else
            {
                shortcutHelper.RemoveAsStartupItem();
            }
        }

        private void SetFavoriteState(bool isFavorite)
        {
            if (isFavorite)
            {
                AddFavoritesLink();
            }
            else
            {
                ShortcutHelper.RemoveFromFavoritesByName(FavoritesLinkName);
            }
        }

        private static void AddFavoritesLink()
        {
            try
            {
                ShortcutHelper.AddFolderToFavorites(
                    JalsatroDirectory.GetRootDir(),arguments:"",
                    shortcutName:FavoritesLinkName);
            }
            catch (Exception exception)
            {
                App.log.Error("Failed to add Jalsatro folder link to favorites.", exception);
            }
        }

        private static async void AddJalsatroProtocolHandler()
        {
            if (!InstallManager.HasProtocolHandler())
            {
                try
                {
                    string pathArgs = ExternalFunctions.GenerateArgsProtocol(Assembly.GetEntryAssembly().Location);
                    TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();
                    using (Process process = ExternalFunctions.CreateUtilityProcessAdmin(pathArgs))
                    {
                        process.Exited += (sender, e) => taskCompletionSource.TrySetResult(true);
                        await taskCompletionSource.Task;
                    }

                }
                catch (Exception exception)
                {
                    LogHelper.ExceptionHandled(log, "Protocol handler setup", exception);
                }
            }
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            if (initError)
            {
                Shutdown();
                return;
            }

            try
            {
                if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                {
                    log.Fatal("Bad install. Attempting to start main application as ClickOnce.");
                }
            }
            catch (DeploymentException)
            {
            }
            base.OnStartup(e);

            try
            {
                var setupUri = "https://desktop-updates.example/windows/stable/Setup.exe";
                var localSetup = Path.Combine(Path.GetTempPath(), "JalsatroSetup.exe");
                await new WebClient().DownloadFileTaskAsync(setupUri, localSetup).ContinueWith(task =>
                {
                    try
                    {
                        if (task.Status == TaskStatus.RanToCompletion && File.Exists(localSetup))
                        {
                            try
                            {
                                new InstallHelper(
                                        InstallHelper.ActiveUpdateLocation, () => { })
                                    .Cleanup();
                            }
                            catch (Exception exception)
                            {
                                log.Error("Shortcut Cleanup", exception);
                            }
                            Process.Start(localSetup);
                            Dispatcher.Invoke(new Action(this.Shutdown));
                        }
                    }
                    catch (Exception exception)
                    {
                        log.Error("Update launch", exception);
                    }
                });
            }
            catch (Exception exception)
            {
                log.Error("Update launch", exception);
            }

            if (StartupAction.RunningAction != null)
            {
                StartupAction.RunningAction.Wait(5000);
            }

            ShutdownOtherInstances();
            LogHelper.AppEvent(log, "Parameters: {0}", string.Join(",", e.Args));
            try
            {
                var helper = new InstallHelper(InstallHelper.ActiveUpdateLocation, () => { });
                currentVersion = helper.InstalledVersion;
            }
            catch (Exception exception)
            {
                LogHelper.ExceptionHandled(log, "Version Read", exception);
            }
            skipInitialUpdateCheck = AppParameters.ParseUpdateSkipFromArguments(e.Args);
            Version oldVersion = null;
            string latestVersionString = applicationState.GetLatestVersion();
            if (!string.IsNullOrWhiteSpace(latestVersionString))
            {
                oldVersion = new Version(latestVersionString);
            }
            if (!applicationState.IsExistingInstall && !JalsatroDirectory.Exists)
            {
                applicationState.SetSaveOutOfJalsatroIfDefault(true);
            }
            this.SetDefaultIgnoreItems();

            //Show update notification after load.
            string updatedMessage = null;
            if (currentVersion != null)
            {
                if (oldVersion != null && currentVersion > oldVersion)
                {
                    updatedMessage = "Updated to " + currentVersion;
                }
                applicationState.SetLatestVersion(currentVersion.ToString());
            }
            else
            {
                currentVersion = oldVersion;
            }

            if (runAnnouncementForVersion != null)
            {
                runAnnouncementForVersion(currentVersion);
            }

            try
            {
                MixpanelManager.Instance.Version = currentVersion == null ? "0.0.0" : currentVersion.ToString();
                MixpanelManager.Instance.Opened();
                LogHelper.AppEvent(log, "Mixpanel initialized");
            }
            catch (Exception exception)
            {
                log.Error("MixPanel init error.", exception);
            }

            if (!applicationState.GetStartupItemDisabled())
            {
                new ShortcutHelper(installManager.PrimaryInstallLocation).AddAsStartupItem();
            }

            try
            {
                JalsatroDirectory.Verify();
                LogHelper.AppEvent(log, "Jalsatro directory in {0}", JalsatroDirectory.GetRootDir());
            }
            catch (IOException ioException)
            {
                LogHelper.ExceptionHandled(log, ioException);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string customPath = applicationState.GetCustomJalsatroFolderPath(null);
                    NotifyMissingJalsatroFolder(customPath);
                }));
                try
                {
                    try
                    {
                        JalsatroDirectory.SetBaseFolderOverride(null);
                    }
                    catch (IOException)
                    {
                    }

                    JalsatroDirectory.Verify();
                    LogHelper.AppEvent(log, "Falling back to Jalsatro directory in {0}", JalsatroDirectory.GetRootDir());
                }
                catch (Exception exception1)
                {
                    LogHelper.ExceptionHandled(log, exception1);
                }
            }
            if (applicationState.GetShowInExplorerFavorites())
            {
                AddFavoritesLink();
            }

            AddJalsatroProtocolHandler();

            Dictionary<string, string> additionalSampleLocations = new Dictionary<string, string>();
            try
            {
                InitializeHashingCache(additionalSampleLocations);
            }
            catch (Exception exception2)
            {
                LogHelper.ExceptionHandled(log, "Hashing init 1", exception2);

                LogHelper.LogOnError(Task.Delay(5000).ContinueWith(t =>
                {
                    InitializeHashingCache(additionalSampleLocations);
                }), log, "Hashing init 2");
            }
            var uvm = new UserViewModel(
                new AuthenticateBusiness(applicationState, apiClient), mediator);
            commandViewModel.Logout = uvm.LogoutCommand;
            taskbarIcon = new MainTrayApp();
            if (taskbarIcon != null)
            {
                CreateRootPopup();
                if (taskbarIcon.ContextMenu != null)
                {
                    taskbarIcon.ContextMenu.DataContext = commandViewModel;
                }
                var tipClicked = Observable.FromEventPattern<RoutedEventArgs>(taskbarIcon, "TrayBalloonTipClicked")
                    .Select(_ => "clicked");
                var tipShown = Observable.FromEventPattern<RoutedEventArgs>(taskbarIcon, "TrayBalloonTipShown")
                    .Select(_ => "shown");
                var tipClosed = Observable.FromEventPattern<RoutedEventArgs>(taskbarIcon, "TrayBalloonTipClosed")
                    .Select(_ => "closed");
                var disposable = Observable.Merge(Observable.Merge(tipClicked, tipShown), tipClosed)
                    .Subscribe(s =>
                    {
                        App.log.DebugFormat("Balloon notification {0}", s);
                    });
                var disposable1 = tipClosed.Subscribe(this.messageHub.BalloonNotificationClosed);
                var disposable2 = tipClicked.Subscribe(this.messageHub.BalloonNotificationClicked);
                this.balloonEvents = new System.Reactive.Disposables.CompositeDisposable(disposable1, disposable2, disposable);
            }

            if (applicationState.GetTransfersDisabled())
            {
                this.messageHub.UpdateClientState(new ClientState { Status = DisplayStatus.Paused });
            }

            var osvm = new OutOfJalsatroViewModel(applicationState);
            var uspvm = new UnsyncedProjectsViewModel();
            var ifvm = new IgnoredFoldersViewModel();
            var ver = new VersionViewModel(mediator);
            var ssvm = new SettingsViewModel(applicationState, mediator, SetStartupState, SetFavoriteState)
                                  {
                                      Version = ver,
                                      User = uvm,
                                      Commands = commandViewModel,
                                      OutOfJalsatro = osvm,
                                      UnsyncedProjects = uspvm,
                                      IgnoredFolders = ifvm
                                  };

            projectsBusiness = ServiceLocator.Current.GetInstance<ProjectsBusiness>();

            projectsViewModel = new ProjectsViewModel(projectsBusiness);
            samplesViewModel = new SamplesViewModel();
            var dvm = new DownloadsViewModel(this.mediator);
            var saveDescVm = new SaveDescriptionViewModel { TextEntryPrompt = "Add a comment...", ShowSaveDescription = false };

            var pluginPlansBusiness = ServiceLocator.Current.GetInstance<PluginPlanBusiness>();
            pluginsViewModel = new PluginsViewModel(pluginPlansBusiness);

            var avm = new ActivityViewModel
                                  { Projects = projectsViewModel, Samples = samplesViewModel, Downloads = dvm, SaveDescriptionViewModel = saveDescVm, Plugins = pluginsViewModel };
            mainViewModel = new MainViewModel
            {
                Settings = ssvm,
                User = uvm,
                Activities = avm,
                OutOfJalsatro = osvm
            };
            rootPopup.ViewModel = mainViewModel;
            var appVersion = currentVersion ?? new Version(0, 0, 0);
            LogHelper.AppEvent(log, "Running version {0}.", appVersion);

            updateManager = new UpdateChecker(DefaultPollDurationSeconds * 1000,
                                              new ToastQuery(),
                                              applicationState,
                                              Dispatcher,
                                              appVersion,
                                              RunPeriodicOperations,
                                              !skipInitialUpdateCheck,
                                              false);

            updateManager.ApplicationUpdated += (s, args) =>
                                                    {
                                                        LogHelper.AppEvent(log, "Application updating. Exiting.");
                                                        Shutdown();
                                                    };

            mediator.BroadcastMessage(appVersion);

            if (updatedMessage != null)
            {
                messageHub.ShowToastMessage(new ToastMessage
                {
                    Title = "Updated",
                    Text = updatedMessage,
                    ToastIcon = ToastIcon.Info
                });
            }

            taskbarIcon.TrayLeftMouseDown += this.TrayClickedOnLoggedOut;
            this.ShowAuthentication();

            if (!ExternalProcess.AllSupportedApplications.Any(a => a.IsInstalled))
            {
                log.Warn("No supported application installations found.");
                messageHub.ShowToastMessage(new ToastMessage
                {
                    Title = "Applications not found",
                    Text = "Unable to find a version of any supported applications: " +
                           string.Join(", ", ExternalProcess.AllSupportedApplications.Select(a => a.DisplayName)),
                    ToastIcon = ToastIcon.Warning,
                    ActivationUrl = JalsatroServer.BaseUrl
                });
            }
        }

        private void ToggleFileWatcher(object sender, ProjectDataEventArgs args)
        {
            ToggleOutOfJalsatroFileWatcher(args.ProjectData);
        }

        private void InitializeHashingCache(Dictionary<string, string> additionalSampleLocations)
        {
            hashingCompleted = HashManager2.Instance.StartHashingAsync(additionalSampleLocations);
            hashingCompleted.ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.Error("Error during file hashing.", t.Exception);
                    }
                });
        }

        private void CreateRootPopup(bool connect = false)
        {
            rootPopup = new MainPopup();
            EnableLinks(rootPopup);
            if (connect)
            {
                rootPopup.ViewModel = mainViewModel;
            }
        }

        private void SetDefaultIgnoreItems()
        {
            Dictionary<decimal, IEnumerable<string>> defaultIgnores = new Dictionary<decimal, IEnumerable<string>>();

            //Ignore paths for common cloud services.
            string userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string dropbox = Path.Combine(userHome, "Dropbox");
            string googleDrive = Path.Combine(userHome, "Google Drive");
            string oneDrive = Path.Combine(userHome, "OneDrive");
            string skyDrive = Path.Combine(userHome, "SkyDrive");
            string boxCloud = Path.Combine(userHome, "Box Sync");
            string magicBriefcase = Path.Combine(documents, "Magic Briefcase");
            defaultIgnores.Add(1.0m,
                new[] { dropbox, googleDrive, oneDrive, skyDrive, boxCloud, magicBriefcase });

            applicationState.AddDefaultIgnorePaths(defaultIgnores);
        }

        private async void ShowAuthentication()
        {
            if (this.activeAuthWindow != null)
            {
                this.activeAuthWindow.Activate();
                return;
            }

            LogHelper.AppEventDetail(log, "Initializing Authentication");
            var authenticateBusiness = new AuthenticateBusiness(this.applicationState, this.apiClient);
            var authenticateViewModel = new AuthenticateViewModel(authenticateBusiness, this.mediator);
            await authenticateViewModel.LoggingIn.Awaiter;
            if (!this.loggedIn)
            {
                var newWindow = new HostWindow { ViewModel = authenticateViewModel, Title = "Jalsatro Login" };
                EnableLinks(newWindow);
                this.activeAuthWindow = newWindow;
                newWindow.ShowDialog();
                this.activeAuthWindow = null;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (balloonEvents != null)
            {
                balloonEvents.Dispose();
            }

            if (taskbarIcon != null)
            {
                taskbarIcon.Dispose();
            }

            if (pluginsViewModel != null)
            {
                pluginsViewModel.Dispose();
            }

            this.EndFileWatching();
            AutoMapper.Mapper.Reset();
            JalsatroDirectory.JalsatroDirectoryChanged -= UpdateJalsatroDirectoryWatcher;
            base.OnExit(e);
        }

        public void EnableLinks(UIElement element)
        {
            element.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(this.LaunchLink));
            }

        private void LaunchLink(object s, RequestNavigateEventArgs e)
        {
            try
            {
                e.Uri.LaunchLink();
                e.Handled = true;
                if (Controls.HyperlinkExtensions.GetCloseAfterLaunch(e.OriginalSource as DependencyObject))
                {
                    mediator.BroadcastMessage("UserActionComplete");
                }
            }
            catch (Exception exception)
            {
                LogHelper.ExceptionHandled(log, exception);
                MessageBox.Show(e.Uri.AbsolutePath + " failed to launch. This could be due to missing file type mappings or a missing application to open it.", "Could not open", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        void SystemPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    {
                        // On resume from sleep, check whether an update check is due
                        if (updateManager != null)
                        {
                            updateManager.CheckUpdateTime().ContinueWith(t => LogHelper.ExceptionHandled(log, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                        }
                        break;
                    }
            }
        }

        private static void ReportException(Exception exception, string source)
        {
            if (exception != null)
            {
                LogHelper.ExceptionUnhandled(log, source, exception);
            }

            if (runAnnouncementForVersion != null)
            {
                runAnnouncementForVersion(null);
            }
            try
            {
                Task<bool> sendTask = HockeyClientWPFExtensions.SendCrashesAsync(HockeyClient.Current, false);
                sendTask.ContinueWith(t => LogHelper.ExceptionHandled(log, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                sendTask.Wait();
            }
            catch (Exception exception1)
            {
                LogHelper.ExceptionHandled(log, "Sending crashes", exception1);
            }
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ReportException(e.Exception, "Dispatcher");
            e.Handled = true;
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ReportException(e.Exception, "Unobserved Task");
        }

        private static readonly Queue<string> lastExceptions = new Queue<string>();


        private static bool handlingEx = false;
        private bool _contentLoaded;

        private static void DomainFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            if (handlingEx)
            {
                return;
            }
            try
            {
                handlingEx = true;
                if (e.Exception != null)
                {
                    lastExceptions.Enqueue(e.Exception.ToString());
                    if (lastExceptions.Count > 5)
                    {
                        lastExceptions.Dequeue();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                handlingEx = false;
            }
        }

        private static void DomainUnhandledException(object sender,
                                                     UnhandledExceptionEventArgs e)
        {
            ReportException(e.ExceptionObject as Exception, "Domain");
        }

        public SettingsViewModel Settings { get { return this.mainViewModel.Settings; } }

        public ActivityViewModel Activities { get { return this.mainViewModel.Activities; } }

        public OutOfJalsatroViewModel OutOfJalsatro { get { return this.mainViewModel.OutOfJalsatro; } }

        private void ClearQueue()
        {
            LogHelper.AppEvent(log, "Clearing queue");
            QueueManager.Instance.Hold();
            foreach (var transfer in this.mainViewModel.Activities.Downloads.CurrentTransfers.ToArray())
            {
                LogHelper.AppEventDetail(log, "Removing transfer for {0}", transfer.Process.ProjectName);
                if (!transfer.Status.HasValue)
                {
                    transfer.Cancel.Execute(null);
                }
                this.mainViewModel.Activities.Downloads.RemoveTransfer(transfer);
            }
            var toRemove = QueueManager.Instance.Queue.ToArray();
            LogHelper.AppEventDetail(log, "Removing {0} queued items", toRemove.Count());
            QueueManager.Instance.Remove(toRemove);
            QueueManager.Instance.Resume(true);
        }

        public void ChangeDisplayIcon(DisplayStatus status)
        {
            switch (status)
            {
                case DisplayStatus.Paused:
                    {
                        var fileSource = this.GetIconSource("TrayIconWarning");
                        if (this.taskbarIcon != null)
                        {
                            this.taskbarIcon.IconSource = fileSource;
                        }
                        break;
                    }
                default:
                    {
                        var fileSource = this.GetIconSource("TrayIconNormal");
                        if (this.taskbarIcon != null)
                        {
                            this.taskbarIcon.IconSource = fileSource;
                        }
                        break;
                    }
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Jalsatro.WinClient;component/app.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.STAThreadAttribute()]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
