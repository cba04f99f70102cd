/*
 * The outer object of the RetrieveSampleAsync reply, holding a single Sample.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class PremiumSampleParent
    {
        public PremiumSample Sample { get; set; }
    }
}
