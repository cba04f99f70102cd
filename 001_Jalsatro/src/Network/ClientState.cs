namespace Jalsatro.Network
{
    /// <summary>
    /// The sync state of the client as broadcast to and from the connection manager.
    /// </summary>
    public class ClientState
    {
        public DisplayStatus Status { get; set; }

        public bool IsNetworkAvailable { get; set; }
    }
}
