/*
 * Shows one plugin download as a transfer row, adding download-specific behavior to the shared
 * transfer base.
 */
using System.Threading.Tasks;
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
    public class DownloadPluginItemViewModel : TransferProjectItemViewModelBase<DownloadPluginData>
    {
        private readonly DownloadPluginProcess _process;

        public override bool IsPriorityOpen
        {
            get
            {
                // True only while the transfer can neither be deleted nor restarted and its
                // process holds priority.
                return !CanDeleteOrRestartTransfer && Process.HasPriority();
            }
        }

        public override string TransferType
        {
            get
            {
                return "Download";
            }
        }

        public DownloadPluginItemViewModel(DownloadPluginProcess process)
            : base(process)
        {
            _process = process;
            // Any property change on the process, whatever its name, re-raises
            // IndeterminateProgress so the view rereads it.
            _process.PropertyChanged += (sender, e) =>
            {
                OnPropertyChanged("IndeterminateProgress");
            };
        }

        protected override async Task ExecuteRestart(object parameter)
        {
            await base.ExecuteRestart(parameter);

            // Sent only after the base restart has finished.
            Mediator.BroadcastMessage("DownloadRestart");
        }
    }
}
