using System.Threading.Tasks;
using CommonServiceLocator;
using Jalsatro.Commands;
using Jalsatro.Interfaces;

namespace Jalsatro.WinClient.Business.Commands
{
    /// <summary>
    /// Holds a queued command until the network is available, then starts it; the command's
    /// completion passes through unchanged.
    /// </summary>
    public class NetworkSensitiveCommandDecorator : CommandDecorator, IQueuedCommand
    {
        private const int NetworkCheckMilliseconds = 1000;

        private readonly INetworkDetector _networkDetector;

        public NetworkSensitiveCommandDecorator(IQueuedCommand command) : base(command)
        {
            _networkDetector = ServiceLocator.Current.GetInstance<INetworkDetector>();
        }

        async void IQueuedCommand.Start()
        {
            while (!_networkDetector.IsNetworkAvailable)
            {
                await Task.Delay(NetworkCheckMilliseconds);
            }
            Start();
        }

        protected override CompletionStatus? ShouldComplete(CompletionStatus status)
        {
            return status;
        }
    }
}
