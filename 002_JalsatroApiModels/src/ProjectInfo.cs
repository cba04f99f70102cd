using System;

using Jalsatro.Applications;
using Jalsatro.Interfaces;

namespace Jalsatro.Api.Models
{
    /// <summary>
    /// The ProjectInfo object is used for fiddling around, not for storing/serialization purposes.
    /// </summary>
    public class ProjectInfo : IProjectInfo
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public Guid ProjectUuid { get; set; }
        public Guid RevisionUuid { get; set; }
        /// <summary>
        /// Nullable, since the project may have no parent.
        /// </summary>
        public Guid? ParentUuid { get; set; }
        public bool Collaboration { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Decides which of the session upload calls applies.
        /// </summary>
        public AudioProjectType ProjectType { get; set; }
    }
}
