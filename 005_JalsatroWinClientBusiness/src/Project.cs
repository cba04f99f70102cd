/*
 * Holds a project's name, path, type, optional UUID, collaboration flag and last update time.
 */
using System;

namespace Jalsatro.WinClient.Business
{
    public class Project
    {
        public bool IsCollaboration { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Name { get; set; }
        public string ProjectPath { get; set; }
        public Guid? ProjectUuid { get; set; }
        public Jalsatro.Applications.AudioProjectType ProjectType { get; set; }
    }
}
