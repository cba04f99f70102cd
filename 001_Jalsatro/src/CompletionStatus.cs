namespace Jalsatro
{
    /// <summary>
    /// Final outcome of a queued command or composite process.
    /// </summary>
    public enum CompletionStatus
    {
        Completed,
        Cancelled,
        Failed,
        Expired,
        /// <summary>
        /// The process is not finished and is to be run again.
        /// </summary>
        Continue
    }
}
