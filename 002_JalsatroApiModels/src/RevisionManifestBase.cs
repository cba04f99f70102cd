/*
 * Common base for revision manifests: the revision id plus an abstract accessor that each subclass
 * maps to its own file list.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public abstract class RevisionManifestBase<T> where T : SupportingDataFile
    {
        public string Revision_Uuid { get; set; }

        public abstract List<T> GetDataList();
    }
}
