/*
 * A single process-wide publish/subscribe hub. Callbacks are stored per event type as plain
 * objects and cast back to Action<T> when an event of that exact type T is published. All access
 * to the listener map goes through one static lock.
 */
using System.Linq;

namespace Scribe.Common.Services;

public class EventAggregator
{
    private static readonly object SyncObject = new();
    public static EventAggregator Instance { get; } = new();

    private System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.List<object>> Listeners { get; } = [];

    private EventAggregator()
    {
    }

    public void Clear()
    {
        lock (SyncObject)
        {
            Listeners.Clear();
        }
    }

    public void Publish<T>(T args)
    {
        var exists = false;
        System.Collections.Generic.List<object> listeners = null;

        lock (SyncObject)
        {
            exists = Listeners.TryGetValue(typeof(T), out listeners);
            if (listeners != null)
            {
                // The list is copied under the lock and the callbacks run outside it, so a
                // callback may subscribe or unsubscribe without changing the list being walked. A
                // callback that throws stops the later ones, and the exception reaches the
                // publisher.
                listeners = listeners.ToList();
            }
        }

        if (exists && listeners != null)
        {
            listeners.ForEach(i => (i as System.Action<T>)?.Invoke(args));
        }
    }

    public void Subscribe<T>(System.Action<T> callback)
    {
        lock (SyncObject)
        {
            if (!Listeners.ContainsKey(typeof(T)))
            {
                // The same callback added twice is called twice, and each Unsubscribe call removes
                // one copy.
                Listeners.Add(typeof(T), []);
            }

            Listeners[typeof(T)].Add(callback);
        }
    }

    public void Unsubscribe<T>(System.Action<T> callback)
    {
        lock (SyncObject)
        {
            if (Listeners.TryGetValue(typeof(T), out var listeners))
            {
                listeners.Remove(callback);
            }
        }
    }
}
