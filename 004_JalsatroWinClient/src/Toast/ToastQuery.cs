/*
 * Asks a yes/no question as a toast by broadcasting a new ToastYesNoViewModel through the shared
 * mediator, then awaiting that view model's Result until the answer is set.
 */
using System.Threading.Tasks;
using Courier;
using Jalsatro.Interfaces;
using Jalsatro.WinClient.ViewModels;

namespace Jalsatro.WinClient.Toast
{
    public class ToastQuery : IUserQuery<bool>
    {
        private readonly Mediator mediator;
        public ToastQuery()
        {
            mediator = MediatorFactory.GetMediator();
        }
       
        public async Task<bool> QueryUserAsync(string message, string description = null)
        {
            var vm = new ToastYesNoViewModel(message);
            mediator.BroadcastMessage(vm);
            return await vm.Result;
        }
    }
}
