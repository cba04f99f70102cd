// Stand-in for the Mixpanel.NET analytics client, which is not served here. An analytics
// service is not rebuilt: these classes log what they are given and send nothing. Only the
// members MixpanelManager calls.
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace Mixpanel.NET.Events
{
    public class MixpanelEvent
    {
        public MixpanelEvent(string name, IDictionary<string, object> properties)
        {
            Event = name;
            Properties = properties;
        }

        public string Event { get; }

        public IDictionary<string, object> Properties { get; }
    }

    public class MixpanelTracker
    {
        private static readonly ILog Log = LogManager.GetLogger("Mixpanel");

        public MixpanelTracker(string token)
        {
        }

        public bool Track(MixpanelEvent @event)
        {
            Log.InfoFormat("Track {0} {1}", @event.Event, string.Join(", ", @event.Properties.Select(p => p.Key + "=" + p.Value)));
            return true;
        }
    }
}

namespace Mixpanel.NET.Engage
{
    public class MixpanelEngage
    {
        private static readonly ILog Log = LogManager.GetLogger("Mixpanel");

        public MixpanelEngage(string token)
        {
        }

        public bool Set(string distinctId, IDictionary<string, object> setProperties)
        {
            Log.InfoFormat("Set {0}: {1}", distinctId, string.Join(", ", setProperties.Select(p => p.Key + "=" + p.Value)));
            return true;
        }

        public bool Increment(string distinctId, IDictionary<string, object> incrementProperties)
        {
            Log.InfoFormat("Increment {0}: {1}", distinctId, string.Join(", ", incrementProperties.Select(p => p.Key + "=" + p.Value)));
            return true;
        }
    }
}
