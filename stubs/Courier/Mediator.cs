// Stand-in for the Courier messaging library (Courier.Mediator), which is not served here.
// Only the members this code base calls. A broadcast reaches, synchronously and on the caller's
// thread, every handler registered under its key whose payload type is the broadcast's type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Courier
{
    public class Mediator : IDisposable
    {
        private readonly List<Tuple<string, Type, Delegate>> _handlers = new List<Tuple<string, Type, Delegate>>();

        public void RegisterForMessage(string message, Action callback)
        {
            Add(message, null, callback);
        }

        public void RegisterForMessage<T>(string message, Action<T> callback)
        {
            Add(message, typeof(T), callback);
        }

        public void RegisterForMessage<T>(Action<T> callback)
        {
            Add(typeof(T).FullName, typeof(T), callback);
        }

        public void BroadcastMessage(string message)
        {
            foreach (var handler in Find(message, null))
                ((Action)handler)();
        }

        public void BroadcastMessage<T>(string message, T parameter)
        {
            foreach (var handler in Find(message, typeof(T)))
                ((Action<T>)handler)(parameter);
        }

        public void BroadcastMessage<T>(T parameter)
        {
            BroadcastMessage(typeof(T).FullName, parameter);
        }

        public void Dispose()
        {
            lock (_handlers)
                _handlers.Clear();
        }

        private void Add(string message, Type type, Delegate callback)
        {
            lock (_handlers)
                _handlers.Add(Tuple.Create(message, type, callback));
        }

        private List<Delegate> Find(string message, Type type)
        {
            lock (_handlers)
                return _handlers.Where(h => h.Item1 == message && h.Item2 == type).Select(h => h.Item3).ToList();
        }
    }
}
