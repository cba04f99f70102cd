using System;

namespace Jalsatro.WinClient.Update
{
    [Flags]
    public enum StartupActionResult
    {
        None = 0,
        Shutdown = 1,
        Restart = 2
    }
}
