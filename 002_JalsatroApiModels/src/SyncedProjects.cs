/*
 * Wraps the project list that GetSyncedProjectsAsync returns.
 */
using System;
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class SyncedProjects
    {
        public List<SyncedProject> Projects { get; set; }
    }
}
