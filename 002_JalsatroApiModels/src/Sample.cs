/*
 * A supporting data file that adds duration, sample rate and Sas_Id; the debugger shows it by
 * Relative_Path.
 */
using System;
using System.Diagnostics;

namespace Jalsatro.Api.Models
{
    [Serializable]
    [DebuggerDisplay("Sample: {Relative_Path}")]
    public class Sample : SupportingDataFile
    {
        public long Duration { get; set; }
        public int Sample_Rate { get; set; }
        public string Sas_Id { get; set; }
    }
}
