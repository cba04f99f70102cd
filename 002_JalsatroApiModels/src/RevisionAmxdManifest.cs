/*
 * The Amxd manifest for a revision; GetDataList hands back the Amxd_Files list itself, or null if
 * it was never set.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class RevisionAmxdManifest : RevisionManifestBase<Amxd>
    {
        public List<Amxd> Amxd_Files { get; set; }

        public override List<Amxd> GetDataList()
        {
            return Amxd_Files;
        }
    }
}
