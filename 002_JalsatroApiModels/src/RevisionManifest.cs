/*
 * The sample manifest for a revision; GetDataList hands back the Samples list itself, or null if
 * it was never set.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class RevisionManifest : RevisionManifestBase<Sample>
    {
        public List<Sample> Samples { get; set; }

        public override List<Sample> GetDataList()
        {
            return Samples;
        }
    }
}
