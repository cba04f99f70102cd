/*
 * Holds the function that creates PubNub proxies and calls it again for each GetPubnubProxy. Setup
 * must run first; otherwise GetPubnubProxy throws InvalidOperationException. A later Setup
 * replaces the creator.
 */
using System;

namespace Jalsatro.WinClient.Pubnub
{
    public static class PubnubFactory
    {
        private static Func<IPubnubProxy> _proxyCreator;

        public static IPubnubProxy GetPubnubProxy()
        {
            if (_proxyCreator == null)
            {
                throw new InvalidOperationException("Factory has not been setup");
            }

            return _proxyCreator();
        }

        public static void Setup(Func<IPubnubProxy> proxyCreator)
        {
            _proxyCreator = proxyCreator;
        }
    }
}
