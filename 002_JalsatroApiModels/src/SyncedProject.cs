/*
 * One synced project with its DAW name and version, plus a nested latest-revision record that
 * carries a uuid, numeric id, username, version number and time.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class SyncedProject
    {
        public Guid Uuid { get; set; }
        public string Name { get; set; }
        public string Daw { get; set; }
        public string Daw_Version { get; set; }
        public LatestRevision Latest_Revision { get; set; }
    }

    [Serializable]
    public class LatestRevision
    {
        public Guid Uuid { get; set; }
        public int Id { get; set; }
        public string Username { get; set; }
        public int Version { get; set; }
        public DateTime At { get; set; }
    }
}
