/*
 * Full details of one project revision: identity, owner, creation time, path, collaboration flag,
 * current and previous revision ids, total size, project type and grouped files. It implements
 * IProjectInfo and is what RetrieveProjectAsync returns.
 */
using System;

using Jalsatro.Applications;
using Jalsatro.Interfaces;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class ProjectDetails : IProjectInfo
    {
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public int CreatorId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Path { get; set; }
        public bool Collaboration { get; set; }
        public Guid RevisionUuid { get; set; }
        /// <summary>
        /// When there is no previous revision, this reads Guid.Empty.
        /// </summary>
        public Guid PreviousRevisionUuid { get; set; }
        public long TotalSize { get; set; }
        public AudioProjectType ProjectType { get; set; }
        public FilesContainer Files { get; set; }
    }
}
