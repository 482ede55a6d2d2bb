/*
 * Routes events by their exact static type: Subscribe files a handler in a per-type list, and
 * Publish calls each handler for a non-null event. A handler that throws is logged and does not
 * stop the others.
 */
using System;
using System.Collections.Generic;

namespace REPOForge
{
    /// <summary>
    /// Plugin bus: modules publish typed events, others subscribe, so the
    /// core doesn't hard-depend on any particular feature implementation.
    /// </summary>
    public static class PluginBus
    {
        /// <summary>
        /// Keyed by typeof(T), so an event published as a base type does not reach subscribers of a
        /// derived type.
        /// </summary>
        private static readonly Dictionary<Type, List<Delegate>> _subs = new();

        public static void Subscribe<T>(Action<T> handler)
        {
            var t = typeof(T);
            if (!_subs.TryGetValue(t, out var list))
            {
                list = new List<Delegate>();
                _subs[t] = list;
            }
            // Adding the same handler twice makes it run twice; Unsubscribe removes one copy.
            list.Add(handler);
        }

        public static void Unsubscribe<T>(Action<T> handler)
        {
            if (_subs.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        public static void Publish<T>(T evt)
        {
            if (evt == null || !_subs.TryGetValue(typeof(T), out var list)) return;
            // Iterates a snapshot, so handlers may subscribe or unsubscribe while an event is
            // being published.
            foreach (var d in list.ToArray())
            {
                try { ((Action<T>)d)(evt); }
                catch (Exception ex) { Plugin.Log.LogError($"Bus handler for {typeof(T).Name} threw: {ex}"); }
            }
        }
    }
}
