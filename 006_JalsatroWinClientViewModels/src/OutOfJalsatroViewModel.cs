/*
 * Backs the settings screen for the Jalsatro folder and the sync preferences. The two toggles read
 * and write PersistableApplicationState directly and report each change to Mixpanel on a
 * background task. Changing the folder takes two steps. GetNewUserJalsatroFolder checks for active
 * downloads and running supported applications, then broadcasts a FolderQueryMessage whose
 * callback is ApplyNewJalsatroPath. That callback checks disk space, moves the folder, updates the
 * FL Studio options and saves the new path. The result of a move is exposed through
 * JalsatroFolderMoved, which is backed by a TaskCompletionSource that each folder-change attempt
 * replaces.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Business;
using Jalsatro.Extensions;
using Jalsatro.Messages;

namespace Jalsatro.WinClient.ViewModels
{
    public class OutOfJalsatroViewModel : BaseViewModel
    {
        private ObservableCollection<OutOfJalsatroSaveProjectDataViewModel> projects;

        public ObservableCollection<OutOfJalsatroSaveProjectDataViewModel> Projects
        {
            get { return projects; }
            set
            {
                if(projects == value)
                    return;

                projects = value;
                OnPropertyChanged();
            }
        }

        private string _jalsatroFolder;
        private readonly IApplicationState _applicationState;

        public string JalsatroFolder
        {
            get { return _jalsatroFolder; }
            internal set
            {
                if (_jalsatroFolder == value)
                    return;
                _jalsatroFolder = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each change, clearing included, notifies both this property and HasFolderError and
        /// starts another seven-second clear. Once the message is empty, that clear sets the same
        /// value again and the equality guard ends the chain.
        /// </summary>
        public string FolderErrorMessage
        {
            get => _folderErrorMessage;
            set
            {
                if (_folderErrorMessage == value)
                    return;

                _folderErrorMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasFolderError));
                ClearFolderError();
            }
        }

        /// <summary>
        /// Waits 7000 ms, then blanks the message through the setter. Earlier delays are not
        /// cancelled, so a message set 5 seconds after a previous one is cleared about 2 seconds
        /// later by the older delay.
        /// </summary>
        private async void ClearFolderError()
        {
            await Task.Delay(7000);
            FolderErrorMessage = string.Empty;
        }

        public bool IsOutOfJalsatroOn
        {
            get
            {
                // Reads the stored flag on every get instead of caching it, so the binding shows
                // the persisted value whenever PropertyChanged fires.
                return PersistableApplicationState.Instance.GetSaveOutOfJalsatro();
            }
            set
            {
                var oldValue = PersistableApplicationState.Instance.GetSaveOutOfJalsatro();

                if(value == oldValue)
                    return;
                
                // Writes the negation of the current stored flag, which equals value only because
                // the guard above has already returned when they match. The analytics call sends
                // "ask_me" when the option is turned on and "jalsatro_folder_only" when it is
                // turned off, and failures are only logged.
                PersistableApplicationState.Instance.SetOutOfJalsatroMonitoring(!IsOutOfJalsatroOn);
                Task.Run(() => MixpanelManager.Instance.SyncPreferenceChanged(value ? "ask_me" : "jalsatro_folder_only")).LogOnError(Log);
                
                OnPropertyChanged();
                // The stored flag is already updated when this broadcast goes out.
                MediatorFactory.GetMediator().BroadcastMessage("OutOfJalsatroChanged");
            }
        }

        public DelegateCommand UnsyncedProjects { get; private set; }
        public DelegateCommand IgnoredFolders { get; private set; }
        public DelegateCommand ChangeJalsatroFolder { get; private set; }
        public DelegateCommand AutoSync { get; private set; }
        public bool IsAutoSync
        {
            get
            {
                return PersistableApplicationState.Instance.GetAutoSync();
            }
            set
            {
                var oldValue = PersistableApplicationState.Instance.GetAutoSync();

                if (value == oldValue)
                    return;

                // Same toggle pattern as IsOutOfJalsatroOn: relies on the guard above ensuring value
                // differs from the stored state.
                PersistableApplicationState.Instance.SetAutoSync(!IsAutoSync);
                // Analytics runs on a background task; a failure is logged and does not affect the
                // toggle.
                Task.Run(() => MixpanelManager.Instance.AutoSyncPreferenceChanged(value)).LogOnError(Log);

                OnPropertyChanged();
            }
        }

        public bool HasFolderError => !string.IsNullOrEmpty(FolderErrorMessage);

        /// <summary>
        /// The false passed here is the task's state object, not a result, so the task stays
        /// incomplete until a folder change finishes. Each attempt swaps in a new instance, so
        /// JalsatroFolderMoved must be read after the command starts to observe that attempt.
        /// </summary>
        private TaskCompletionSource<bool> _jalsatroFolderMoved = new TaskCompletionSource<bool>(false);
        private string _folderErrorMessage = string.Empty;

        public Task<bool> JalsatroFolderMoved => _jalsatroFolderMoved.Task;
        public OutOfJalsatroViewModel(IApplicationState applicationState)
        {
            _applicationState = applicationState;
            Projects = new ObservableCollection<OutOfJalsatroSaveProjectDataViewModel>();
            IgnoredFolders = new DelegateCommand(OnShowIgnoredFolders, new LogPackage("ShowIgnoredFolders", Log));
            UnsyncedProjects = new DelegateCommand(OnShowUnsyncedProjects, new LogPackage("ShowUnsyncedProjects", Log));
            // The folder change command is enabled only while QueueManager reports an empty queue.
            ChangeJalsatroFolder = new DelegateCommand(GetNewUserJalsatroFolder, _ => QueueManager.Instance.IsEmpty, new LogPackage("Change Folder", Log));

            // This command only turns auto sync on; turning it off goes through the IsAutoSync
            // setter.
            AutoSync = new DelegateCommand(_ => IsAutoSync = true, new LogPackage("AutoSync On", Log));
        }

        private void GetNewUserJalsatroFolder(object param)
        {
            // The new task is created before the checks below, so an attempt stopped by those
            // checks still leaves a fresh, incomplete task in JalsatroFolderMoved.
            _jalsatroFolderMoved = new TaskCompletionSource<bool>();
            
            if (TransferManager.Instance.ActiveTransfers.Any())
            {
                MessageBox.Show("Downloads are in progress.");
                return;
            }
            
            // Stops at the first supported application found running and names it in the message.
            foreach (var app in ExternalProcess.AllSupportedApplications)
            {
                if (!ExternalProcess.IsApplicationRunning(app)) continue;
                MessageBox.Show($"Please close {app.DisplayName} before changing folder.");
                return;
            }

            // Clears any previous error before the picker is shown.
            FolderErrorMessage = string.Empty;

            // The picker calls ApplyNewJalsatroPath with the chosen path; the current folder is
            // passed as the starting location.
            MediatorFactory.GetMediator().BroadcastMessage(new FolderQueryMessage(ApplyNewJalsatroPath, JalsatroFolder)
            {
                Warning = "Relocating the Jalsatro folder will also move\nall projects contained within it."
            });
        }

        private void ApplyNewJalsatroPath(string path)
        {
            // The trailing separator is trimmed so GetFileName returns the last folder name:
            // "D:\Music\" gives "Music" rather than an empty string.
            var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            var original = JalsatroFolder;

            // Compares the free space at the target with the total size of the current folder. On
            // failure the picker opens again with the same callback, so the user comes back here
            // with a new choice.
            if (!LocalDiskSpace.CheckSpace(path, LocalDiskSpace.GetFolderTotalBytes(original)))
            {
                var message =
                    $"Not enough disk space is available to move the projects\nin your Jalsatro folder to \"{path}\"\n\nPlease select a location on a different drive or delete\nsome projects before moving.";

                MediatorFactory.GetMediator().BroadcastMessage(new FolderQueryMessage(ApplyNewJalsatroPath, JalsatroFolder)
                {
                    Warning = message
                });
                return;
            }

            var username = _applicationState.GetCurrentUserName();
            var userFolderName = JalsatroDirectory.Instance.GetDirectoryNameForUser(username);
            // Makes the final path end in the per-user folder. Choosing "D:\Music" when the user
            // folder name is not "Music" (case ignored) gives "D:\Music\<user folder name>";
            // choosing the user folder itself keeps the path unchanged.
            if (!string.Equals(folderName, userFolderName, StringComparison.CurrentCultureIgnoreCase))
                path = Path.Combine(path, userFolderName);

            try
            {
                // An IOException from the move is handled here without rethrowing, so the FL
                // Studio update and the path save below still run. The toast's action opens both
                // the new and the old folder so the user can finish moving files by hand.
                try
                {
                    JalsatroDirectory.SetCurrentUserFolderOverride(path);
                }
                catch (IOException ioe)
                {
                    Log.Error("Error in folder data move", ioe);
                    MediatorFactory.GetMediator().BroadcastMessage(new ToastMessage
                    {
                        Text = $"An error occurred while moving files to the new Jalsatro folder. Please move the remaining files from {original}.",
                        Title = "Error",
                        ToastIcon = ToastIcon.Error,
                        ActivationAction = () =>
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(path);
                                System.Diagnostics.Process.Start(original);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.ExceptionHandled(Log, "Failed to launch folders after move", ex);
                            }
                        }
                    });
                }

                ExternalProcess.FlStudio.SetJalsatroFolderAsAppOptions(path, original);

                //Save path preference
                _applicationState.SetCustomJalsatroFolderPath(path, username);
                // Re-read from JalsatroDirectory rather than using path, so the property shows the
                // folder actually in effect.
                JalsatroFolder = JalsatroDirectory.GetCurrentUserDir();

                // Completes the exposed task when the folder move does: true only when the move
                // ran to completion, false if it faulted or was cancelled.
                JalsatroDirectory.FolderMoveCompleted.ContinueWith(t =>
                {
                    _jalsatroFolderMoved.TrySetResult(!(t.IsFaulted || t.IsCanceled));
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation reports false without a toast, while any other failure is logged,
                // shown in an error toast and also reported as false.
                _jalsatroFolderMoved.TrySetResult(false);
            }
            catch (Exception e)
            {
                Log.Error("Error in folder change", e);
                MediatorFactory.GetMediator().BroadcastMessage(new ToastMessage
                {
                    Text = "An error occurred updating the Jalsatro folder and it has been reverted to its previous value.",
                    Title = "Error",
                    ToastIcon = ToastIcon.Error,
                });
                
                _jalsatroFolderMoved.TrySetResult(false);
            }
        }

        private void OnChangeLocation(object obj)
        {
            MediatorFactory.GetMediator().BroadcastMessage("ShowChangeLocation");
        }

        private void OnShowIgnoredFolders(object obj)
        {
            MediatorFactory.GetMediator().BroadcastMessage("ShowIgnoredFolders");
        }

        private void OnShowUnsyncedProjects(object obj)
        {
            MediatorFactory.GetMediator().BroadcastMessage("ShowUnsyncProjects");
        }
    }
}
