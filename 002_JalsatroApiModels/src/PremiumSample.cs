/*
 * A premium sample's URL, path, SasId, hash and size, exposed through IPremiumSample and wrapped
 * by PremiumSampleParent.
 */
using System;
using Jalsatro.Interfaces;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class PremiumSample : IPremiumSample
    {
        public string Url { get; set; }
        public string Path { get; set; }
        public string SasId { get; set; }
        public string FileHash { get; set; }
        public long FileSize { get; set; }
    }
}
