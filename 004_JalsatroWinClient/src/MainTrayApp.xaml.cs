/*
 * Runs the client's tray icon. Each time the tray popup opens, it takes the popup's view model out
 * of settings mode and starts a refresh of synced projects, unless a refresh is already running.
 * In debug builds, extra context-menu entries call the app's singletons directly: they reset
 * stored state, read external changes, wipe simulation data, start simulated transfers, broadcast
 * mediator messages and inject an expired license. Most of these entries then call HoldPopupOpen
 * so the popup stays visible to show the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Jalsatro.Api.Models;
using Jalsatro.WinClient.Business;
using MessageBox = System.Windows.MessageBox;

namespace Jalsatro.WinClient
{
    public partial class MainTrayApp : TaskbarIcon
    {
        public MainTrayApp()
        {
            InitializeComponent();
            // Because the method carries Conditional("DEBUG"), this call is dropped from builds
            // that do not define DEBUG, so release menus contain only the entries defined in
            // markup.
            AddTestCommands();

            TrayPopupOpen += MainTrayApp_TrayPopupOpen;
        }

        private void MainTrayApp_TrayPopupOpen(object sender, RoutedEventArgs e)
        {
            // Resetting this flag makes the popup reopen on its normal view rather than on the
            // settings view a user may have left open.
            UiRoot.ViewModel.IsSettingsActive = false;
            // Guards against starting overlapping refreshes when the popup is opened repeatedly;
            // the returned task is not awaited, so the popup appears at once while projects update
            // in the background.
            if (!ProjectDataManager.Instance.IsUpdatingProjects)
            {
                ProjectDataManager.Instance.UpdateSyncedProjectsAsync();
            }
        }

        public MainPopup UiRoot
        {
            // The as cast yields null if TrayPopup holds any type other than MainPopup.
            get { return (TrayPopup as MainPopup); }
        }

        [Conditional("DEBUG")]
        private void AddTestCommands()
        {
            // Separates the debug entries from the entries defined in markup.
            ContextMenu.Items.Add(new Separator());

            var filesItem = new MenuItem()
            {
                Header = "*Reset Settings",
            };
            filesItem.Click += ResetClick;

            ContextMenu.Items.Add(filesItem);

            var sendExternal = new MenuItem()
            {
                Header = "*Send External",
            };
            sendExternal.Click += (s2, e) =>
            {
                var app = ((App) Application.Current);
                app.ReadExternalChanges();
            };
            ContextMenu.Items.Add(sendExternal);

            ContextMenu.Items.Add(new Separator());

            var resetSims = new MenuItem()
            {
                Header = "*Reset Simulations",
            };
            resetSims.Click += (s2, e) =>
            {
                // The Simulations folder under the current user directory is deleted recursively,
                // then entries under the "Simulations/" prefix are removed from persisted state so
                // the state no longer lists the deleted projects.
                var simDir = Path.Combine(JalsatroDirectory.GetCurrentUserDir(), "Simulations");
                if (Directory.Exists(simDir))
                {
                    Directory.Delete(simDir, true);
                }
                PersistableApplicationState.Instance.RemoveProjects("Simulations/");
            };
            ContextMenu.Items.Add(resetSims);

            var upload = new MenuItem()
            {
                Header = "*Upload",
            };
            upload.Click += (s, e) =>
            {
                // false selects a plain simulated upload and true (below) selects the unsynced
                // variant; the popup is held open only when the simulation reports true.
                if (TransferManager.Instance.SimulateUpload(false))
                    HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(upload);

            var uploadUnsynced = new MenuItem()
            {
                Header = "*Upload Unsynced",
            };
            uploadUnsynced.Click += (s, e) =>
            {
                if (TransferManager.Instance.SimulateUpload(true))
                    HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(uploadUnsynced);

            var download = new MenuItem()
            {
                Header = "*Download",
            };
            download.Click += (s, e) =>
            {
                // Like the upload entries, the flag picks the normal or quick simulated download,
                // and the popup is held only on a true return.
                if (TransferManager.Instance.SimulateDownload(false))
                    HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(download);

            var downloadQuick = new MenuItem()
            {
                Header = "*Download Quick",
            };
            downloadQuick.Click += (s, e) =>
            {
                if (TransferManager.Instance.SimulateDownload(true))
                    HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(downloadQuick);

            var updateSyncedProjectsEvent = new MenuItem()
            {
                Header = "*Update Synced Projects Event",
            };
            updateSyncedProjectsEvent.Click += (s, e) =>
            {
                // Broadcasts the same "UpdateSyncedProjects" string message that mediator
                // listeners receive, so their handling can be triggered without real server
                // activity.
                MediatorFactory.GetMediator().BroadcastMessage("UpdateSyncedProjects");
                HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(updateSyncedProjectsEvent);

            var pasteExternal = new MenuItem() { Header = "*Paste from sample" };
            pasteExternal.Click += (s, e) =>
            {
                if (Clipboard.ContainsAudio())
                {
                    var audioStream = Clipboard.GetAudioStream();
                    using (audioStream)
                    {

                    }
                }
                else if (Clipboard.ContainsFileDropList())
                {
                    var audioPath = Clipboard.GetFileDropList().Cast<string>().ToList();
                }
                else
                {
                    var clipboard = Clipboard.GetDataObject();
                    if (clipboard != null)
                    {
                        var clipFormats = clipboard.GetFormats();
                    }
                }
            };
            ContextMenu.Items.Add(pasteExternal);

            var expiredLicense = new MenuItem() { Header = "*Expired license Event" };
            expiredLicense.Click += (s, e) =>
            {
                // Period_End_At is one second before now, so the license is already expired when
                // UpdatePluginLicenseAsync receives it, which exercises the expired-license path.
                var license = new PluginLicense() { Period_End_At = DateTime.UtcNow.AddSeconds(-1) };
                PluginPlanDataManager.Instance.UpdatePluginLicenseAsync(license);
                HoldPopupOpen(true);
            };
            ContextMenu.Items.Add(expiredLicense);
        }
        /// <summary>
        /// Reset(true) matches the non-soft reset that StartupAction performs when no soft-reset
        /// argument is given.
        /// </summary>
        private void ResetClick(object sender, RoutedEventArgs e)
        {
            ((App) Application.Current).ApplicationState.Reset(true);
        }
    }
}
