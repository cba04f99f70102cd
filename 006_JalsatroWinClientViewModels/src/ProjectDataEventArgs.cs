/*
 * Event data carrying one LocalProject, set in the constructor and read-only outside the class.
 */
using System;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.ViewModels
{
    public class ProjectDataEventArgs : EventArgs
    {
        public LocalProject ProjectData { get; private set; }

        public ProjectDataEventArgs(LocalProject data)
        {
            ProjectData = data;
        }
    }
}
