/*
 * Prompts for text through a toast by broadcasting a ToastTextInputViewModel on the mediator and
 * awaiting its Result; it returns EnteredText only when Result is true and null otherwise, so null
 * means the prompt was declined.
 */
using System.Threading.Tasks;
using Courier;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient.Toast
{
    public class ToastTextQuery : IUserQuery<string>
    {
        private readonly Mediator mediator;

        public ToastTextQuery()
        {
            mediator = MediatorFactory.GetMediator();
        }

        public async Task<string> QueryUserAsync(string message, string description = null)
        {
            var vm = new ToastTextInputViewModel(message, description);
            mediator.BroadcastMessage(vm);
            var result = await vm.Result;
            if (!result)
                return null;

            return vm.EnteredText;
        }
    }
}
