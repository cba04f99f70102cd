/*
 * Holds the revision and project ids, project name and time reported for a saved session.
 */
using System;

namespace Jalsatro.WinClient.Business
{
    public class SaveSessionResult
    {
        #region Properties

        public Guid RevisionUuid { get; set; }

        public Guid ProjectUuid { get; set; }

        public string ProjectName { get; set; }

        public DateTime SaveTime { get; set; }

        #endregion
    }
}
