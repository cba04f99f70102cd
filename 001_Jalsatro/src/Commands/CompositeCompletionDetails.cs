namespace Jalsatro.Commands
{
    /// <summary>
    /// Describes how a composite command ended. IsError is null when there is nothing to report.
    /// </summary>
    public struct CompositeCompletionDetails
    {
        public bool? IsError { get; set; }

        public string Summary { get; set; }
        public string Detail { get; set; }

        public static CompositeCompletionDetails CreateError(string summary, string detail = null)
        {
            return new CompositeCompletionDetails { IsError = true, Summary = summary, Detail = detail };
        }

        /// <summary>
        /// Uses a null IsError rather than false, so "no details" differs from an explicit success.
        /// </summary>
        public static readonly CompositeCompletionDetails None = new CompositeCompletionDetails {
            IsError = null
        };
    }
}
