/*
 * Creates one Courier.Mediator on the first request and hands back that same instance afterwards.
 */
using System.Collections.Concurrent;

namespace Jalsatro
{
    public static class MediatorFactory
    {
        private static Courier.Mediator mediator;

        public static Courier.Mediator GetMediator()
        {
            return mediator ?? (mediator =new Courier.Mediator());
        }
    }
}
