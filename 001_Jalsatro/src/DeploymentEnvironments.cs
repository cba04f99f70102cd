namespace Jalsatro
{
    /// <summary>
    /// Define the name of different environments
    /// </summary>
    public static class DeploymentEnvironments
    {
        /// <summary>
        /// Environment names as lower-case strings.
        /// </summary>
        public const string Production = "production";
        public const string Staging = "staging";
    }
}
