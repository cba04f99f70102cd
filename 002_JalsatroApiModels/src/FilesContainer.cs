/*
 * Groups a project's files into session, misc and sample lists; each list stays null until
 * something assigns it.
 */
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    public class FilesContainer
    {
        public List<JalsatroFile> Session { get; set; }
        public List<JalsatroFile> Misc { get; set; }
        public List<JalsatroFile> Samples { get; set; }
    }
}
