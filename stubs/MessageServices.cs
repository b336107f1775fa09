// Stand-in for the message bus of TeamDev.SDK.MVVM: Publish hands the data, synchronously, to
// each subscriber of that message name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamDev.SDK.MVVM
{
    public class MessageServices
    {
        public static MessageServices Current { get; } = new MessageServices();

        private readonly Dictionary<string, List<Action<object>>> subscribers = new Dictionary<string, List<Action<object>>>();

        public void Subscribe(string name, Action<object> handler)
        {
            lock (subscribers)
            {
                if (!subscribers.ContainsKey(name)) subscribers[name] = new List<Action<object>>();
                subscribers[name].Add(handler);
            }
        }

        public void Publish(string name, object sender, object data)
        {
            List<Action<object>> handlers;
            lock (subscribers)
                handlers = subscribers.TryGetValue(name, out var list) ? list.ToList() : new List<Action<object>>();
            foreach (var handler in handlers) handler(data);
        }
    }
}
