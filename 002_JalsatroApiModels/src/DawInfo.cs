/*
 * Identifies one installed DAW build by its version string, bit width and file hash.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class DawInfo
    {
        public string Version { get; set; }
        public int Bits { get; set; }
        public string FileHash { get; set; }
    }
}
