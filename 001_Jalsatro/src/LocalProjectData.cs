/*
 * Describes one locally known project: its identity, files, owner, type, revisions and sync and
 * monitoring state. Two instances are equal when they have the same ProjectUuid and the same Files
 * in the same order. SessionFileData compares files by FilePath alone. ClientSettingsDatabase
 * relies on this equality to replace duplicates.
 */
namespace Jalsatro
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jalsatro.Applications;

    public class LocalProjectData
    {
        public Guid ProjectUuid { get; set; }
        public List<SessionFileData> Files { get; set; }
        public string Owner { get; set; }
        public AudioProjectType ProjectType { get; set; }
        public string Name { get; set; }
        public DateTime Modified { get; set; }
        public List<string> LocalUsers { get; set; }
        public string Url { get; set; }
        public ProjectSyncState SyncState { get; set; }
        public List<Guid> RevisionIds { get; set; }
        public List<Guid> PendingRevisionIds { get; set; }
        public ProjectMonitoringState MonitoringState { get; set; }
        public Guid LatestServerRevisionUuid { get; set; }

        public LocalProjectData()
        {
            // Lists start empty, so a newly constructed instance never has null collections.
            this.Files = new List<SessionFileData>();
            this.RevisionIds = new List<Guid>();
            this.PendingRevisionIds = new List<Guid>();
            this.LocalUsers = new List<string>();
        }

        protected bool Equals(LocalProjectData other)
        {
            // SequenceEqual depends on order: files [a, b] and [b, a] make otherwise identical
            // projects unequal.
            return this.ProjectUuid.Equals(other.ProjectUuid) && Files.SequenceEqual(other.Files);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check, so a derived type never equals a base instance.
            if (obj.GetType() != this.GetType()) return false;
            return this.Equals((LocalProjectData)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplication by 397 wrap on overflow instead of throwing.
            unchecked
            {
                // The hash uses only ProjectUuid, so projects that are equal always hash the same.
                return this.ProjectUuid.GetHashCode() * 397;
            }
        }
    }
}
