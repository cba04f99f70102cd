/*
 * Lists the samples known to HashManager2 whose local path contains the current user's directory
 * followed by a Samples folder; the filter runs again on every read.
 */
using System.Collections.Generic;
using System.Linq;
using Jalsatro;
using Jalsatro.Api.Models;
using Jalsatro.Extensions;

namespace Jalsatro.WinClient.Business
{
    public class SampleMetadataManager
    {
        public static SampleMetadataManager Instance = new SampleMetadataManager();

        public IEnumerable<KnownSample> AllPremiumSamples
        {
            get
            {
                var diskSamples = HashManager2.Instance.GetAllSamples();
                return diskSamples.Where(pd => pd.LocalPath.Contains($"{JalsatroDirectory.GetCurrentUserDir()}\\{"Samples"}"));
            }       
        }
    }
}
