/*
 * Reports whether a network is available and raises NetworkStatusChanged using the framework's
 * address-changed handler type.
 */
using System.Net.NetworkInformation;

namespace Jalsatro.Interfaces
{
    public interface INetworkDetector
    {
        bool IsNetworkAvailable { get; }
        event NetworkAddressChangedEventHandler NetworkStatusChanged;
    }
}
