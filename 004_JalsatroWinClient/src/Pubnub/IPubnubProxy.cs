using System;
using System.Threading.Tasks;

namespace Jalsatro.WinClient.Pubnub
{
    /// <summary>
    /// A connection to the push service for one user channel.
    /// </summary>
    public interface IPubnubProxy
    {
        event EventHandler<PubnubMessageEventArgs> MessageReceived;
        event EventHandler<PubnubErrorEventArgs> ErrorReceived;

        bool IsTransitioning { get; }
        bool IsConnected { get; }
        bool IsDisconnected { get; }

        Task<bool> Connect(string subscribeKey, string userChannel, string machineId);
        void Disconnect();
    }
}
