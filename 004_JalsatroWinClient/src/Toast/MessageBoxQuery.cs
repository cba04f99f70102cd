/*
 * Asks a yes/no question in a blocking message box, then wraps the answer in an already-completed
 * task so callers await it like the toast queries.
 */
using System.Threading.Tasks;
using System.Windows;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Toast
{
    public class MessageBoxQuery : IUserQuery<bool>
    {
        public Task<bool> QueryUserAsync(string message, string description = null)
        {
            var response = MessageBox.Show(message, description ?? "Query", MessageBoxButton.YesNo);
            Task<bool> task = new Task<bool>(() => response == MessageBoxResult.Yes);
            task.RunSynchronously();

            return task;
        }
    }
}
