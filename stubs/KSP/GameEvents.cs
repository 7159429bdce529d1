// Stand-in for the game's GameEvents and its event type EventData<T>, and the global Callback delegate.
using System.Collections.Generic;

public delegate void Callback();

public static class GameEvents
{
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt)
    {
        if (!handlers.Contains(evt))
            handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    public void Fire(T data)
    {
        // A copy, so a handler may add or remove handlers while the event runs.
        foreach (OnEvent h in handlers.ToArray())
            h(data);
    }
}
