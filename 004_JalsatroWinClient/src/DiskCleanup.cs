using Courier;
using log4net;
using CommonServiceLocator;
using Jalsatro.Api.Models;
using Jalsatro.Messages;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;
using Jalsatro.WinClient.Converters;
using Jalsatro.WinClient.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Jalsatro.Api;

namespace Jalsatro.WinClient
{
    /// <summary>
    /// Walks the user through freeing space for one stalled download: move the data folder, or
    /// delete local projects, and reports the outcome through the query's completion action.
    /// </summary>
    public class DiskCleanup
    {
        private static readonly ILog Log = LogManager.GetLogger("DiskCleanup");
        private readonly Action<bool> _notifyProcess;
        private readonly DownloadProjectProcess _process;
        private readonly Mediator _mediator;
        private readonly SettingsViewModel _settings;
        private readonly string _projectName;
        private readonly long _spaceNeeded;

        public DiskCleanup(DownloadProjectProcess process, LowDiskSpaceQueryMessage query, SettingsViewModel settings)
        {
            _process = process;
            _settings = settings;
            _mediator = MediatorFactory.GetMediator();
            _notifyProcess = query.CompletionAction;
            _projectName = query.ProjectName;
            _spaceNeeded = query.SpaceNeeded;
        }

        private void KillProcess()
        {
            // The waiting caller is told the download failed before the process is dropped, so it
            // never waits on a removed process.
            _notifyProcess(false);
            TransferManager.Instance.Remove(_process, true);
        }

        private void RestartProcess()
        {
            if (_process == null) return;

            var projectInfo = new ProjectInfo
            {
                ProjectUuid = _process.Data.ProjectUuid,
                RevisionUuid = _process.Data.RevisionUuid,
                ProjectType = _process.ProjectType,
                Path = _process.SessionFilePath
            };
            
            // Broadcasting the project info queues a fresh download, using the same project,
            // revision, type and session file as the killed process.
            _mediator.BroadcastMessage(projectInfo);
        }

        public async Task TryLowDiskSpaceMitigationAsync()
        {
            // 1. Ask to move the jalsatroFolder to a different drive.
            var moveResult = MessageBox.Show(string.Format("Insufficient disk space is available to download the project {0}. Would you like to move your Jalsatro folder to another drive?", _projectName),
                "Low Disk Space", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

            if (moveResult == MessageBoxResult.Yes)
            {
                // The download is stopped before the folder moves so it does not keep writing into
                // the old location.
                KillProcess();

                // 2. If yes, move the jalsatroFolder, then reenqueue the process if its not null.
                bool result = await MoveJalsatroFolder();
                if (result)
                    RestartProcess();
            }
            else if (moveResult == MessageBoxResult.No)
            {
                // 3. If no, find the projects you have that are consuming the most space and offer to clean them.
                bool result = await CleanExistingProjects();
                // The caller learns here whether the cleanup freed enough space; on Cancel it is
                // told it failed.
                _notifyProcess(result);
            }
            else
            {
                _notifyProcess(false);
            }
        }

        private async Task<bool> MoveJalsatroFolder()
        {
            // The command runs first; its error state is read straight afterwards to choose
            // between retrying and awaiting the move.
            _settings.OutOfJalsatro.ChangeJalsatroFolder.Execute(null);
            // 3. If the jalsatroFolder move returns an error, give the error and ask if you should try to move the folder again.
            if (_settings.OutOfJalsatro.HasFolderError)
            {
                if (MessageBox.Show(_settings.OutOfJalsatro.FolderErrorMessage + "\nClick Ok to try again.", "Error", 
                    MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
                {
                    // Retries go on until the user cancels the error box or a move succeeds.
                    return await MoveJalsatroFolder();
                }
            }
            // If there is no error get the result of the JalsatroFolderMoved Task
            else
            {
                // A failed move with no folder error re-runs the command without asking the user.
                bool result = await _settings.JalsatroFolderMoved;
                // 4. If you can't make the move, try the move again.
                if (!result)
                    return await MoveJalsatroFolder();

                return true;
            }

            return false;
        }

        private async Task<bool> CleanExistingProjects()
        {
            bool showCleanupDialog = false;

            // Grab local sizes for measuring
            var projectSizes = (await ServiceLocator.Current.GetInstance<ProjectsBusiness>().GetLocalProjectSizesAsync()).ToList();
            
            // if there are any projects
            if (projectSizes.Any())
            {
                // total size of local projects downloaded
                var projectsLocalSize = projectSizes.Sum(ps => ps.SizeOnDisk);
            
                // if the total size of the local projects is bigger than total space needed
                if (projectsLocalSize > _spaceNeeded)
                {
                    // Ask to clean
                    var cleanupResult = MessageBox.Show(
                        string.Format("You currently have {0} projects using {1} synced with Jalsatro. Would you like to select some projects to remove?", 
                            projectSizes.Count(), projectsLocalSize.GetAsDataSize()),  
                        "Low Disk Space", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    showCleanupDialog = cleanupResult == MessageBoxResult.Yes;
                }
            }

            if (showCleanupDialog)
            {
                var cleanupViewModel = new ProjectCleanupViewModel(projectSizes, _spaceNeeded);

                // 5. Bring up a container window for the list of selectable projects from step 3.
                var window = new HostWindow { ViewModel = cleanupViewModel };

                window.ShowDialog();

                // 6. If the user doesn't cancel, delete the folders for the selected projects.
                if (cleanupViewModel.ProjectsToDelete != null && cleanupViewModel.ProjectsToDelete.Any())
                {
                    // Space is measured before and after deletion so success reflects what was
                    // really freed, not the sizes reported for each project.
                    long original = LocalDiskSpace.GetFolderTotalBytes(JalsatroDirectory.GetCurrentUserDir());

                    foreach (var project in cleanupViewModel.ProjectsToDelete)
                    {
                        if (project.FilesToDelete != null)
                        {
                            foreach (var file in project.FilesToDelete)
                            {
                                try
                                {
                                    // A file that cannot be deleted is logged and skipped so the
                                    // rest of the selection is still removed.
                                    File.Delete(file);
                                }
                                catch (Exception e)
                                {
                                    LogHelper.ExceptionHandled(Log, e);
                                }
                            }
                        }

                        if (project.FoldersToDelete != null)
                        {
                            foreach (var folder in project.FoldersToDelete)
                            {
                                try
                                {
                                    Directory.Delete(folder, true);
                                }
                                catch (Exception e)
                                {
                                    LogHelper.ExceptionHandled(Log, e);
                                }
                            }
                        }
                    }

                    var current = LocalDiskSpace.GetFolderTotalBytes(JalsatroDirectory.GetCurrentUserDir());

                    // 7. Succeed only if enough space was freed.
                    if ((original - current) > _spaceNeeded)
                        return true;
                }
            }

            return false;
        }
    }
}
