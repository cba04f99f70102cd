namespace Jalsatro
{
    public enum ProjectMonitoringState
    {
        /// <summary>
        /// Indicates no monitoring status has been set; calling the API is required.
        /// </summary>
        None,

        /// <summary>
        /// Indicates the project wants to be monitored, and should be included.
        /// </summary>
        Monitor,

        /// <summary>
        /// Indicates the project does not want to be monitored, and should be skipped.
        /// </summary>
        DoNotMonitor
    }
}
