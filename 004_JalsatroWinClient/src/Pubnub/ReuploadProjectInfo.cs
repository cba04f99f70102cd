/*
 * Carries the project GUID from a reupload push message. ToString formats it as "ProjectUUID: "
 * followed by the GUID.
 */
using System;

namespace Jalsatro.WinClient.Pubnub
{
    public class ReuploadProjectInfo
    {
        public Guid ProjectUuid { get; set; }

        public override string ToString()
        {
            return String.Format("ProjectUUID: {0}", ProjectUuid);
        }
    }
}
