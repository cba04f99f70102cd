/*
 * The reply to a session-file upload: file name, hash, project and revision ids, plus string-keyed
 * dependency maps, with samples in Dependencies and other files in Misc. Both maps stay null until
 * something sets them.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    public class SessionUploadResponse
    {
        public string Filename { get; set; }
        public string Hash { get; set; }
        public Guid PreviousRevisionUuid { get; set; }
        public Guid ProjectUuid { get; set; }
        public Guid Uuid { get; set; }
        public Dictionary<string, SampleDependency> Dependencies { get; set; }
        public Dictionary<string, MiscDependency> Misc { get; set; }
    }
}
