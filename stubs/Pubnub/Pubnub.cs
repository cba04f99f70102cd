// Stand-in for the Pubnub push messaging client (PubNubMessaging.Core), which is not served here.
// A push service is not rebuilt: Subscribe connects at once and nothing is ever delivered by
// itself; Unsubscribe disconnects. Only the members the app calls.
using System;

namespace PubNubMessaging.Core
{
    public enum PubnubErrorSeverity
    {
        Info,
        Warn,
        Critical
    }

    public class PubnubClientError
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public PubnubErrorSeverity Severity { get; set; }
        public bool IsDotNetException { get; set; }
        public Exception DetailedDotNetException { get; set; }

        public override string ToString()
        {
            return $"{StatusCode} {Severity}: {Message}";
        }
    }

    public class Pubnub
    {
        public Pubnub(string publishKey, string subscribeKey)
        {
        }

        public string SessionUUID { get; set; }

        public void Subscribe<T>(string channel, Action<T> userCallback, Action<T> connectCallback, Action<PubnubClientError> errorCallback)
        {
            connectCallback((T)(object)$"[1,\"Connected\",\"{channel}\"]");
        }

        public void Unsubscribe<T>(string channel, Action<T> userCallback, Action<T> connectCallback, Action<T> disconnectCallback, Action<PubnubClientError> errorCallback)
        {
            disconnectCallback((T)(object)$"[0,\"Unsubscribed from {channel}\",\"{channel}\"]");
        }
    }
}
