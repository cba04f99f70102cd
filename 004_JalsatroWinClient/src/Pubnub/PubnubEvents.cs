/*
 * Event argument types that carry either a received message string or a client error, plus
 * NotificationInfo, which holds the text, project and revision ids, URL and project type taken
 * from a JSON notification.
 */
using System;
using PubNubMessaging.Core;

namespace Jalsatro.WinClient.Pubnub
{
    public class PubnubMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class PubnubErrorEventArgs : EventArgs
    {
        public PubnubClientError Error { get; set; }
    }

    /// <summary>
    /// Object to hold information extracted from JSON message
    /// </summary>
    public class NotificationInfo
    {
        public string Message { get; set; }
        public Guid ProjectUuid { get; set; }
        public Guid RevisionUuid { get; set; }
        public string Url { get; set; }
        public string ProjectType { get; set; }
    }
}
