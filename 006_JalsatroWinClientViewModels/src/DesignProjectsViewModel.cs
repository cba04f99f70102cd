/*
 * Fills a projects view model with six fixed sample projects so the list has content without any
 * live data source. It passes null to the base constructor and adds each entry through
 * AddSyncProject. Each project has a name, an owner of either "current" or "other", and a Modified
 * time set relative to the clock at construction.
 */
using System;

namespace Jalsatro.WinClient.ViewModels
{
    public class DesignProjectsViewModel : ProjectsViewModel
    {
        public DesignProjectsViewModel()
            : base(null)
        {
            // Offsets run from 30 minutes to 14000 minutes (nearly ten days) before now, so the
            // sample covers both recent and older modification times.
            AddSyncProject(new LocalProjectData
            {
                Name = "My Project 1",
                Modified = DateTime.Now.AddMinutes(-30),
                Owner = "other"
            });

            AddSyncProject(new LocalProjectData
            {
                Name = "Great-song",
                Modified = DateTime.Now.AddMinutes(-50),
                Owner = "current"
            });

            AddSyncProject(new LocalProjectData
            {
                Name = "Just Noise",
                Modified = DateTime.Now.AddMinutes(-14000),
                Owner = "other"
            });

            AddSyncProject(new LocalProjectData
            {
                Name = "Dope beats",
                Modified = DateTime.Now.AddMinutes(-1800),
                Owner = "current"
            });

            AddSyncProject(new LocalProjectData
            {
                Name = "Song 1",
                Modified = DateTime.Now.AddMinutes(-5000),
                Owner = "current"
            });

            AddSyncProject(new LocalProjectData
            {
                Name = "Song 2",
                Modified = DateTime.Now.AddMinutes(-3000),
                Owner = "current"
            });
        }
    }
}
