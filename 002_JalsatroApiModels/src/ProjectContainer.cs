/*
 * Holds two project lists, collaborations and projects, each null until something assigns it.
 */
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    public class ProjectContainer
    {
        public List<ProjectInfo> Collaborations { get; set; }
        public List<ProjectInfo> Projects { get; set; }
    }
}
