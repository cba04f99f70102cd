
/*
 * Builds a DownloadsViewModel using the shared mediator, so it needs no constructor arguments.
 */
namespace Jalsatro.WinClient.ViewModels
{
	public class DesignDownloadsViewModel : DownloadsViewModel
	{
        public DesignDownloadsViewModel()
            : base(MediatorFactory.GetMediator())
		{
		}
	}
}
