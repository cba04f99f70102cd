/*
 * Keeps the observable list of transfer rows in step with TransferManager. Its Added and Removed
 * events are posted to the synchronization context captured at construction, where a row of the
 * matching kind is built or dropped. Adding and removing a row broadcast mediator messages that
 * tell other views which kind of row changed. Rows can also ask to be deleted through a
 * "TransferRemoved" message, which removes the row and then the transfer itself. In design mode no
 * manager events are subscribed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Courier;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.Business;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public class DownloadsViewModel : BaseViewModel
    {
        private readonly ObservableCollection<TransferItemViewModelBase> _currentTransfers = new ObservableCollection<TransferItemViewModelBase>();

        private readonly SynchronizationContext _syncContext;

        private readonly Mediator _mediator;

        public System.Collections.Generic.IEnumerable<TransferItemViewModelBase> CurrentTransfers
        {
            get
            {
                return this._currentTransfers;
            }
        }

        public bool HasRecentTransfers
        {
            get
            {
                // A snapshot array is tested, so the answer is true whenever at least one row is
                // listed.
                return this._currentTransfers.ToArray().Any();
            }
        }

        public DownloadsViewModel(Mediator mediator)
        {
            _mediator = mediator;
            if (!IsInDesignMode)
            {
                // The manager may raise these on a worker thread, so they are handled on the UI
                // thread, where the list is read and changed.
                TransferManager.Instance.Added += (s, e) => _syncContext.Post(_ => OnTransferAdded(s, e), null);
                TransferManager.Instance.Removed += (s, e) => _syncContext.Post(_ => OnTransferRemoved(s, e), null);

                // Captured on the thread building the view model; the handlers above read this
                // field each time an event fires, not when they were subscribed.
                _syncContext = SynchronizationContext.Current;
            }

            _mediator.RegisterForMessage<TransferItemViewModelBase>("TransferRemoved", OnDeleteTransfer);
        }

        private void OnTransferAdded(object sender, TransferManagerEventArgs args)
        {
            var transfers = CurrentTransfers.ToArray();
            // A process that already has a row is ignored, so a repeated Added event adds no
            // second row.
            var transfer = transfers.Any(vm => vm.Process == args.Process);

            if (transfer)
            {
                return;
            }

            // Before a new sample download gets its row, finished sample rows are removed, leaving
            // unfinished ones in place.
            if (args.Process is DownloadSampleProcess)
            {
                var downloadFinishedSampleTransferitems = CurrentTransfers.OfType<DownloadSampleItemViewModel>()
                                            .Where(di => di.Status == CompletionStatus.Completed)
                                            .ToList();

                if (downloadFinishedSampleTransferitems.Any())
                {
                    foreach (var item in downloadFinishedSampleTransferitems)
                    {
                        RemoveTransfer(item);
                    }
                }
            }

            OnProcessProject(args.Process);
        }

        private async void OnTransferRemoved(object sender, TransferManagerEventArgs args)
        {
            // Unforced removals keep the row on screen for ten seconds first; forced ones go at
            // once.
            if (args.Forced == false)
            {
                await Task.Delay(10000);
            }

            // Rows whose process finished with a warning are kept, and a row already removed is
            // simply not found.
            var item = CurrentTransfers.ToArray().FirstOrDefault(vm => vm.Process == args.Process && !vm.Process.FinishedWithWarning);
            if (item != null)
            {
                RemoveTransfer(item);
            }
        }

        private void OnDeleteTransfer(TransferItemViewModelBase vm)
        {
            RemoveTransfer(vm);

            // The row goes first; if the manager then raises Removed for this process,
            // OnTransferRemoved finds nothing left to remove.
            TransferManager.Instance.Remove(vm.Process, false);
        }

        private void OnProcessProject(ICompositeProcess process)
        {
            TransferItemViewModelBase item = null;

            // The type tests run in order and none ends the method, so a process matching none
            // yields no row and nothing is added.
            var downloadProcess = process as DownloadProjectProcess;
            if (downloadProcess != null)
            {
                item = new DownloadItemViewModel(downloadProcess);
            }

            var uploadProcess = process as UploadProjectProcess;
            if (uploadProcess != null)
            {
                item = new UploadItemViewModel(uploadProcess);
            }

            var downloadSampleProcess = process as DownloadSampleProcess;
            if (downloadSampleProcess != null)
            {
                item = new DownloadSampleItemViewModel(downloadSampleProcess);
            }

            var downloadPluginProcess = process as DownloadPluginProcess;
            if (downloadPluginProcess != null)
            {
                item = new DownloadPluginItemViewModel(downloadPluginProcess);
            }

            if (item != null)
            {
                AddTransfer(item);
            }
        }

        public void AddTransfer(TransferItemViewModelBase item)
        {
            if (item == null)
            {
                return;
            }

            Log.Info("Transfer added: " + item.Process.ProjectName);

            _currentTransfers.Add(item);
            OnPropertyChanged("HasRecentTransfers");

            // Project downloads ask the view to scroll, sample rows are broadcast as themselves,
            // and everything else, uploads and plugin downloads included, goes out as
            // "AddUploadItem".
            if (item is DownloadItemViewModel)
            {
                //show new download
                _mediator.BroadcastMessage("ScrollToSynced");
            }
            else if (item is DownloadSampleItemViewModel)
            {
                _mediator.BroadcastMessage(item);
            }
            else
            {
                _mediator.BroadcastMessage("AddUploadItem", item);
            }
        }

        public void RemoveTransfer(TransferItemViewModelBase item)
        {
            // Remove returns false for a row not in the list; only the log entry depends on it,
            // while the notification and broadcasts below are sent either way.
            bool removed = _currentTransfers.Remove(item);

            if (removed)
            {
                Log.Info("Transfer removed: " + item.Process.ProjectName);
            }

            OnPropertyChanged("HasRecentTransfers");

            if (item is DownloadItemViewModel)
            {
                //Deleted a download
                _mediator.BroadcastMessage("DownloadDelete");
                _mediator.BroadcastMessage("RemoveDownloadItem");
            }
            else
            {
                _mediator.BroadcastMessage("RemoveTransferItem", item);
            }
        }
    }
}
