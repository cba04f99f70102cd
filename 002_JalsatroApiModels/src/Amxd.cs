/*
 * A supporting data file of the Amxd kind; all its fields come from SupportingDataFile.
 */
using System;
using System.Diagnostics;

namespace Jalsatro.Api.Models
{
    [Serializable]
    [DebuggerDisplay("Amxd: {Relative_Path}")]
    public class Amxd : SupportingDataFile
    {
    }
}
