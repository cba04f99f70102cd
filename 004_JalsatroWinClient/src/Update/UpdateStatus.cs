namespace Jalsatro.WinClient.Update
{
    public enum UpdateStatus
    {
        None,
        UpdateRunning,
        StartingUpdate,
        AlreadyUpToDate,
        Error
    }
}
