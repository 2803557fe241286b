// Stands in for OpenSource.Utilities.WeakEvent of the OpenSource.UPnP library (written for this
// project from its callers in 320): an event whose handlers do not keep their targets alive.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace OpenSource.Utilities
{
    /// <summary>
    /// Handlers are kept through a weak reference to their target (static handlers strongly);
    /// a handler whose target was collected is dropped silently on the next Fire.
    /// </summary>
    public class WeakEvent
    {
        private class Entry
        {
            internal WeakReference Target;
            internal MethodInfo Method;
        }

        private readonly List<Entry> entries = new List<Entry>();

        public void Register(Delegate handler)
        {
            if (handler == null) return;
            lock (entries)
            {
                foreach (Delegate d in handler.GetInvocationList())
                    entries.Add(new Entry { Target = d.Target == null ? null : new WeakReference(d.Target), Method = d.Method });
            }
        }

        public void UnRegister(Delegate handler)
        {
            if (handler == null) return;
            lock (entries)
            {
                foreach (Delegate d in handler.GetInvocationList())
                    entries.RemoveAll(e => e.Method == d.Method && (e.Target == null ? d.Target == null : ReferenceEquals(e.Target.Target, d.Target)));
            }
        }

        /// <summary>Calls every live handler with the given arguments, in registration order.</summary>
        public void Fire(params object[] args)
        {
            List<KeyValuePair<object, MethodInfo>> live = new List<KeyValuePair<object, MethodInfo>>();
            lock (entries)
            {
                entries.RemoveAll(e => e.Target != null && !e.Target.IsAlive);
                foreach (Entry e in entries)
                    live.Add(new KeyValuePair<object, MethodInfo>(e.Target?.Target, e.Method));
            }
            foreach (KeyValuePair<object, MethodInfo> h in live)
            {
                if (h.Key == null && !h.Value.IsStatic) continue;
                try
                {
                    h.Value.Invoke(h.Key, args);
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }
    }
}
