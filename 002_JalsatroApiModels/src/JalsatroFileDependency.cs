/*
 * Describes a file that a session depends on, with its name, size, duration, sample rate and
 * paths. The sample and misc variants differ only in Type, which is an int for samples and a
 * string for misc. SessionUploadResponse holds both kinds in string-keyed maps.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class Dependency
    {
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public long Duration { get; set; }
        public int SampleRate { get; set; }
        public string RelativePath { get; set; }
        public string AbletonCrc { get; set; }
        public string AbsolutePath { get; set; }
    }

    [Serializable]
    public class SampleDependency : Dependency
    {
        public int Type { get; set; }
    }

    [Serializable]
    public class MiscDependency : Dependency
    {
        public string Type { get; set; }
    }
}
