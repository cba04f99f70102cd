/*
 * Holds one activity-feed entry plus its nested extra details; GetUsersActivityFeed on the API
 * client returns a list of these.
 */
using System;
using System.Diagnostics;

namespace Jalsatro.Api.Models
{
    /// <summary>
    /// In the debugger, an entry shows as its Type followed by its Message.
    /// </summary>
    [DebuggerDisplay("Activity: {Type} {Message}")]
    public class ActivityInfo
    {
        public string By { get; set; }
        public ActivityInfoExtra Extra { get; set; }
        public string Message { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// Timestamp is not nullable, so an entry that never had it set reads DateTime.MinValue.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string Type { get; set; }
        public string Uuid { get; set; }
    }

    public class ActivityInfoExtra
    {
        public string CreatorName { get; set; }
        public string ManifestUrl { get; set; }
        public string Name { get; set; }
        public Guid ProjectUuid { get; set; }
        /// <summary>
        /// RevisionUuid can be null, while an unset ProjectUuid reads Guid.Empty.
        /// </summary>
        public Guid? RevisionUuid { get; set; }
        public string Url { get; set; }
        public string VanityName { get; set; }
        public string ProjectType { get; set; }
    }
}
