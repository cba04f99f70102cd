/*
 * Presents an upload process as a transfer item labelled "Upload". It shows stage and progress
 * detail only while the transfer is active, and TransferActive's setter already notifies
 * ShowActivityDetail, so the view refreshes that value.
 */
using Jalsatro.WinClient.Business.Processes;

namespace Jalsatro.WinClient.ViewModels
{
	public class UploadItemViewModel : TransferProjectItemViewModelBase<UploadProjectData>
	{
		private readonly UploadProjectProcess _process;

		public UploadItemViewModel(UploadProjectProcess process) : base(process)
		{
			_process = process;
		}

		public override bool ShowActivityDetail
		{
			get
			{
				return TransferActive;
			}
		}

		public override string TransferType
		{
			get
			{
				return "Upload";
			}
		}
	}
}
