namespace Jalsatro.Install.Common
{
    /// <summary>
    /// Names under which the desktop client is installed.
    /// </summary>
    public static class PrimaryApplicationIdentity
    {
        /// <summary>
        /// The name users see, e.g. on shortcuts.
        /// </summary>
        public const string ProductDisplayName = "Jalsatro";

        /// <summary>
        /// The client's executable, without ".exe".
        /// </summary>
        public const string ProductAppName = "Jalsatro.WinClient";

        /// <summary>
        /// The folder under local application data that holds the publisher's per-user files.
        /// </summary>
        public const string PublisherName = "Jalsatro";
    }
}
