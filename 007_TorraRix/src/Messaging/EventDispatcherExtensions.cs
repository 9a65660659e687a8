using System;

namespace TorraRix.Messaging;

public static class EventDispatcherExtensions
{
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
            if (e.Name == name)
                handler.Invoke(dispatcher, e);
        };
        dispatcher.EventPool += hook;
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
        dispatcher.EventPool -= handler;
        return dispatcher;
    }
}
