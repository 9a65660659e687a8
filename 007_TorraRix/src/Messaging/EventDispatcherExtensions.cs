/*
 * Subscribes and unsubscribes handlers on a dispatcher's EventPool event. A plain handler receives
 * every event. A named handler is wrapped in a hook that forwards only events with that name. The
 * hook is recorded per dispatcher in a weak table, so RemoveEventListener with the same name and
 * handler can find it and unsubscribe it. Each add method first removes an identical earlier
 * registration, so adding the same handler twice leaves one subscription.
 */
using System;

namespace TorraRix.Messaging;

public static class EventDispatcherExtensions
{
    // The wrappers that named listeners are subscribed with, so that they can be removed again.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IEventDispatcher, List<(string Name, EventHandler<IEventSource> Handler, EventHandler<IEventSource> Hook)>> namedHooks = new();

    /// <summary>
    /// Registrar um controlador de eventos
    /// </summary>
    public static IEventDispatcher AddEventListener(this IEventDispatcher dispatcher, EventHandler<IEventSource> handler)
    {
        dispatcher.RemoveEventListener(handler);
        dispatcher.EventPool += handler;
        return dispatcher;
    }

    /// <summary>
    /// Registrar um controlador de eventos
    /// </summary>
    public static EventHandler<IEventSource> AddEventListener(this IEventDispatcher dispatcher, string name, EventHandler<IEventSource> handler)
    {
        dispatcher.RemoveEventListener(name, handler);
        EventHandler<IEventSource> hook = (sender, e) =>
        {
            // The hook passes the dispatcher as the sender, not the object that raised the event.
            if (e.Name == name)
                handler.Invoke(dispatcher, e);
        };
        dispatcher.EventPool += hook;
        // The weak table keeps a dispatcher's hook list only while that dispatcher is alive; the
        // lock on the list guards concurrent adds and removes.
        var hooks = namedHooks.GetOrCreateValue(dispatcher);
        lock (hooks) hooks.Add((name, handler, hook));
        // Returning the hook lets a caller unsubscribe it straight from EventPool.
        return hook;
    }


    /// <summary>
    /// Remover controlador de evento
    /// </summary>
    public static IEventDispatcher RemoveEventListener(this IEventDispatcher dispatcher, EventHandler<IEventSource> handler)
    {
        _ = handler ?? throw new ArgumentNullException(nameof(handler));
        dispatcher.EventPool -= handler;
        return dispatcher;
    }

    /// <summary>
    /// Remover controlador de evento
    /// </summary>
    public static IEventDispatcher RemoveEventListener(this IEventDispatcher dispatcher, string name, EventHandler<IEventSource> handler)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));
        _ = handler ?? throw new ArgumentNullException(nameof(handler));
        // Removes any direct subscription of the same handler first, then every recorded hook that
        // matches both the name and the handler.
        dispatcher.EventPool -= handler;
        if (namedHooks.TryGetValue(dispatcher, out var hooks))
            lock (hooks)
                foreach (var entry in hooks.Where(h => h.Name == name && h.Handler == handler).ToList())
                {
                    dispatcher.EventPool -= entry.Hook;
                    hooks.Remove(entry);
                }
        return dispatcher;
    }
}
