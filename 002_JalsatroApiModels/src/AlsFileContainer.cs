/*
 * Describes one uploaded session file by its id, the id before it, its URL and path, hash,
 * required version and size.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class AlsFileContainer
    {
        public Guid Uuid { get; set; }
        /// <summary>
        /// PreviousUuid is not nullable; with no earlier file it reads Guid.Empty.
        /// </summary>
        public Guid PreviousUuid { get; set; }
        public string Url { get; set; }
        public string Path { get; set; }
        public string Hash { get; set; }
        public string RequiredAbletonVersion { get; set; }
        public long FileSize { get; set; }
    }
}
