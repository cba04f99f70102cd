/*
 * Shared base for Sample and Amxd that holds the absolute and relative paths, size, name and hash,
 * and is exposed as ISampleData.
 */
using System;

using Jalsatro.Applications;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public abstract class SupportingDataFile : ISampleData
    {
        public string Absolute_Path { get; set; }
        public string Relative_Path { get; set; }
        public long File_Size { get; set; }
        public string File_Name { get; set; }
        public string File_Hash { get; set; }
    }
}
