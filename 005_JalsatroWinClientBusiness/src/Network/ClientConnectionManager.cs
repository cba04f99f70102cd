using System;
using System.Reactive.Subjects;
using CommonServiceLocator;
using Jalsatro.Interfaces;

namespace Jalsatro.Network
{
    /// <summary>
    /// The sync state of the client: on hold while the user pauses syncing, offline without a
    /// network. Takes ClientState broadcasts (Paused or Normal) from the mediator, keeps a pause
    /// across starts, and tells its observers every change.
    /// </summary>
    public class ClientConnectionManager : IObservable<ClientState>
    {
        private static readonly Lazy<ClientConnectionManager> _instance = new Lazy<ClientConnectionManager>(() => new ClientConnectionManager());

        private readonly Subject<ClientState> _states = new Subject<ClientState>();
        private readonly INetworkDetector _networkDetector;
        private readonly IApplicationState _applicationState;

        public static ClientConnectionManager Instance => _instance.Value;

        public event Action<ClientState> StateChanged = s => { };

        private ClientConnectionManager()
        {
            _networkDetector = ServiceLocator.Current.GetInstance<INetworkDetector>();
            _applicationState = ServiceLocator.Current.GetInstance<IApplicationState>();
            IsOnHold = _applicationState.GetTransfersDisabled();
            _networkDetector.NetworkStatusChanged += (s, e) => Publish();
            MediatorFactory.GetMediator().RegisterForMessage<ClientState>(OnClientState);
        }

        public bool IsOnHold { get; private set; }

        public bool IsNetworkAvailable => _networkDetector.IsNetworkAvailable;

        private void OnClientState(ClientState state)
        {
            if (state.Status == DisplayStatus.Offline)
                return;
            IsOnHold = state.Status == DisplayStatus.Paused;
            _applicationState.SetTransfersDisabled(IsOnHold);
            Publish();
        }

        private void Publish()
        {
            var available = IsNetworkAvailable;
            var state = new ClientState
            {
                Status = !available ? DisplayStatus.Offline : IsOnHold ? DisplayStatus.Paused : DisplayStatus.Normal,
                IsNetworkAvailable = available
            };
            StateChanged(state);
            _states.OnNext(state);
        }

        public IDisposable Subscribe(IObserver<ClientState> observer)
        {
            return _states.Subscribe(observer);
        }
    }
}
