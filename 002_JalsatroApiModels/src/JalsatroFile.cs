/*
 * One file entry with its URL, path, SasId, current and old hashes, size, and an encoding
 * description.
 */
using System;

namespace Jalsatro.Api.Models
{
    /// <summary>
    /// Corresponds to the PremiumSample.Files.X.JalsatroFile api object
    /// </summary>
    [Serializable]
    public class JalsatroFile
    {
        public string Url { get; set; }
        public string Path { get; set; }
        public string SasId { get; set; }
        public string FileHash { get; set; }
        public string OldFileHash { get; set; }
        public long FileSize { get; set; }
        /// <summary>
        /// Encoding is a reference type and stays null until something sets it.
        /// </summary>
        public JalsatroFileEncoding Encoding { get; set; }
    }
}
