/*
 * Declares a view model that adds nothing to what BaseViewModel provides.
 */
namespace Jalsatro.WinClient.ViewModels
{
    public class CollectAndSaveViewModel : BaseViewModel
    {
    }
}
