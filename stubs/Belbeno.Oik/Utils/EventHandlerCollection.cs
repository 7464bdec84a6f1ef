// Stand-in for Belbeno.Oik.Utils.EventHandlerCollection of the Belbeno.Oik SDK: a list of handlers raised in order.
using System;
using System.Collections.Generic;

namespace Belbeno.Oik.Utils
{
    public class EventHandlerCollection
    {
        private readonly List<Action> _handlers = new List<Action>();

        public void AddHandler(Action handler)
        {
            _handlers.Add(handler);
        }

        public void Raise()
        {
            foreach (var handler in _handlers)
            {
                handler();
            }
        }
    }
}
