/*
 * Exposes the application-wide menu commands and the Pause/Resume sync label. Exit, updates,
 * about, settings, profile and upgrade only broadcast a string through the shared mediator. The
 * folder, help and notifications commands start an external process or link. Send-logs zips log
 * files to the desktop and announces the result with a toast. SyncStatus follows
 * ClientConnectionManager's on-hold state: the toggle command sets it, and StateChanged events set
 * it on the UI dispatcher. A network-availability subscription re-checks whether the toggle can
 * run, and Dispose ends that subscription.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Courier;
using log4net.Appender;
using Jalsatro.Extensions;
using Jalsatro.Network;
using BelreVel;

namespace Jalsatro.WinClient.ViewModels
{
    public class GlobalCommandViewModel : BaseViewModel, IDisposable
    {
        private const string PauseText = "Pause Syncing";
        private const string ResumeText = "Resume Syncing";

        public DelegateCommand Exit { get; private set; }
        public DelegateCommand CheckForUpdates { get; private set; }
        public DelegateCommand SendLogs { get; set; }
        public DelegateCommand About { get; private set; }
        public DelegateCommand Settings { get; private set; }
        public DelegateCommand OpenJalsatroFolder { get; private set; }
        public DelegateCommand Profile { get; private set; }
        public DelegateCommand Help { get; private set; }
        public System.Windows.Input.ICommand Logout { get; set; }
        public DelegateCommand ToggleSync { get; private set; }
        public DelegateCommand PrepUpgrade { get; private set; }
        public DelegateCommand Notifications { get; private set; }

        private readonly Mediator mediator;

        public GlobalCommandViewModel()
        {
            // The lambda reads mediator when it runs, not when it is built, so it uses the
            // instance assigned further down in this constructor.
            Exit = new DelegateCommand(_ =>
            {
                mediator.BroadcastMessage("Exit");
            }, new LogPackage("Exit", Log));

            CheckForUpdates = new DelegateCommand(OnCheckForUpdates, new LogPackage("Update Now", Log));
            SendLogs = new DelegateCommand(OnSendLogs, new LogPackage("Send log", Log));
            About = new DelegateCommand(OnShowAbout, new LogPackage("About", Log));
            Settings = new DelegateCommand(OnShowSettings, new LogPackage("Settings", Log));
            OpenJalsatroFolder = new DelegateCommand(_ =>
            {
                var folder = JalsatroDirectory.GetCurrentUserDir();
                try
                {
                    System.Diagnostics.Process.Start(folder);
                }
                catch (Exception exception)
                {
                    Log.Error(string.Format("Failed to open jalsatro folder at \"{0}\"", folder), exception);
                }
            }, new LogPackage("Open Jalsatro folder", Log));
            Profile = new DelegateCommand(OnShowProfile, new LogPackage("Profile", Log));
            Help = new DelegateCommand(_ => @"https://support.helpdesk.example".LaunchLink(), new LogPackage("Profile", Log));

            PrepUpgrade = new DelegateCommand(OnPrepUpgrade);

            ToggleSync = new DelegateCommand(OnToggleSync, CanToggleSync, new LogPackage("Toggle sync", Log));

            // Projects each connection state to IsNetworkAvailable and drops repeated values. It
            // moves to the dispatcher and re-queries ToggleSync.CanExecute only when availability
            // actually flips. Any exception from that call is swallowed.
            _networkStatus =
              ClientConnectionManager.Instance.Select(cs => cs.IsNetworkAvailable)
                 .DistinctUntilChanged()
                 .ObserveOnDispatcher()
                 .Subscribe((_) =>
                 {
                     try
                     {
                         ToggleSync.CanExecute(null);
                     }
                     catch { }
                 });

            ClientConnectionManager.Instance.StateChanged += SyncStateChanged;
            mediator = MediatorFactory.GetMediator();

            // The label starts as PauseText from the field initializer and switches to the resume
            // text here if the client is already on hold at construction.
            if (ClientConnectionManager.Instance.IsOnHold)
            {
                SyncStatus = ResumeText;
            }

            Notifications = new DelegateCommand(_ => System.Diagnostics.Process.Start(JalsatroServer.BaseUrl));
        }

        /// <summary>
        /// Flushes buffered appenders, then tries Diagnostics.ZipLogs on the desktop and falls back
        /// to building the zip by hand. If no log files are found, it logs that and returns without
        /// a toast. Both successful paths end with the same toast, and any failure along the way,
        /// including the broadcast, is logged by the outer catch.
        /// </summary>
        private void OnSendLogs(object obj)
        {
            try
            {
                try
                {
                    // Flushing first pushes buffered events into the log files before they are
                    // zipped. A failure here is ignored so that packaging still goes ahead.
                    foreach (BufferingAppenderSkeleton appender in log4net.LogManager.GetRepository().GetAppenders().OfType<BufferingAppenderSkeleton>().ToArray())
                    {
                        appender?.Flush();
                    }
                }
                catch
                {
                }

                var path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                try
                {
                    var filename = Diagnostics.ZipLogs("JalsatroWindowsClientLog.zip", path);
                    log.InfoFormat("Full path to log file: {0}", filename);
                }
                catch (Exception ex)
                {
                    LogHelper.ExceptionHandled(Log, "Diagnostic logging", ex);
                    var logFilePaths = LogHelper.GetLogFilePaths();
                    if (logFilePaths.Any())
                    {
                        using (var zipFile = new Ionic.Zip.ZipFile())
                        {
                            foreach (var logFilePath in logFilePaths)
                            {
                                var fileInfo = new FileInfo(logFilePath);
                                log.InfoFormat("Full directory to log file: {0}", fileInfo.DirectoryName);
                                // The second argument is the folder inside the archive, so every
                                // file lands under a directory named after today's date in
                                // yyyyMMdd form.
                                zipFile.AddFile(logFilePath, string.Format("{0:yyyyMMdd}", DateTime.Today));
                            }
                            // Uses the same file name that ZipLogs is given, so the toast text is
                            // correct whichever path produced the archive.
                            zipFile.Save(Path.Combine(path, "JalsatroWindowsClientLog.zip"));
                        }
                    }
                    else
                    {
                        log.InfoFormat("Log file not found at {0}", string.Join(";", LogHelper.LogFileNames));
                        return;
                    }
                }
                mediator.BroadcastMessage(new ToastMessage
                {
                    Title = "Please send us your logs!",
                    Text =
                        string.Format(
                            "Your most recent Jalsatro logs have been saved on your desktop to a file called {0}. Please email this file to support@helpdesk.example. Thank you.",
                            "JalsatroWindowsClientLog.zip")
                });
            }
            catch (Exception ex)
            {
                log.Error("Error trying to package up logs", ex);
            }
        }

        /// <summary>
        /// Static logger for this type, used by the send-logs path.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(GlobalCommandViewModel)); 

        private void OnCheckForUpdates(object obj)
        {
            mediator.BroadcastMessage("ManualUpdate");
        }

        private void OnShowAbout(object obj)
        {
            mediator.BroadcastMessage("ShowAbout");
        }

        private void OnShowSettings(object obj)
        {
            mediator.BroadcastMessage("ShowSettings");
        }

        private void OnShowProfile(object obj)
        {
            mediator.BroadcastMessage("ShowProfile");
        }

        private void OnPrepUpgrade(object obj)
        {
            this.mediator.BroadcastMessage("Upgrade");
        }

        /// <summary>
        /// Pausing is always allowed. Resuming from hold requires the network: on hold without
        /// network gives false, on hold with network gives true, and not on hold gives true.
        /// </summary>
        public bool CanToggleSync(object arg)
        {
            return ClientConnectionManager.Instance.IsOnHold
                ? ClientConnectionManager.Instance.IsNetworkAvailable
                : true;
        }

        /// <summary>
        /// Ignores the state argument and re-reads IsOnHold. The label update runs synchronously on
        /// the UI dispatcher because it raises a property change. When no WPF Application exists,
        /// it runs inline instead.
        /// </summary>
        private void SyncStateChanged(ClientState state)
        {
            // onhold means that we should prompt a resume
            var resyncAction = new Action(() =>
            {
                if (ClientConnectionManager.Instance.IsOnHold)
                {
                    SyncStatus = ResumeText;
                }
                else
                {
                    SyncStatus = PauseText;
                }
            });

            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(resyncAction);
                }
                else
                {
                    resyncAction();
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, ex);
            }
        }

        private string _syncStatus = PauseText;

        public string SyncStatus
        {
            get { return _syncStatus; }
            set
            {
                // Skips the notification when the text is unchanged, so repeated state events
                // don't cause repeated UI updates.
                if (_syncStatus == value)
                {
                    return;
                }

                _syncStatus = value;
                OnPropertyChanged("SyncStatus");
            }
        }

        /// <summary>
        /// Handles click event on the Sync button.
        /// </summary>
        /// <param name="param">The parameter.</param>
        private void OnToggleSync(object param)
        {
            // Broadcasts the opposite state through the mediator and sets the label at once,
            // without waiting for a StateChanged event.
            if (ClientConnectionManager.Instance.IsOnHold)
            {
                // start syncing - we come out of pause
                this.mediator.BroadcastMessage(new ClientState { Status = DisplayStatus.Normal });
                SyncStatus = PauseText;
            }
            else
            {
                // we need to pause everything
                this.mediator.BroadcastMessage(new ClientState { Status = DisplayStatus.Paused });
                
                // UI status changes complete
                SyncStatus = ResumeText;
            }
        }

        #region IDisposable

        /// <summary>
        /// Subscription handle for the network-availability stream set up in the constructor.
        /// </summary>
        private readonly IDisposable _networkStatus;

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the subscription; the finalizer call passes
        /// false and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && _networkStatus != null)
            {
                _networkStatus.Dispose();
            }
        }

        /// <summary>
        /// Finalizes this instance.
        /// </summary>
        ~GlobalCommandViewModel()
        {
            Dispose(false);
        }

        #endregion IDisposable
    }
}
