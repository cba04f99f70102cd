using System.Net.NetworkInformation;
using Jalsatro.Interfaces;

namespace Jalsatro.Network
{
    /// <summary>
    /// Network availability of this machine, as the system reports it.
    /// </summary>
    public class NetworkDetector : INetworkDetector
    {
        public bool IsNetworkAvailable => NetworkInterface.GetIsNetworkAvailable();

        public event NetworkAddressChangedEventHandler NetworkStatusChanged
        {
            add { NetworkChange.NetworkAddressChanged += value; }
            remove { NetworkChange.NetworkAddressChanged -= value; }
        }
    }
}
