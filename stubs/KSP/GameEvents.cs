// Stand-in for the game's GameEvents and its event types (EventData<T>, EventVoid) and the global Callback delegate.
using System.Collections.Generic;

public delegate void Callback();

public static class GameEvents
{
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();
    readonly string eventName;

    public EventData(string eventName)
    {
        this.eventName = eventName;
    }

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

    public override string ToString() => eventName;
}

public class EventVoid
{
    public delegate void OnEvent();

    readonly List<OnEvent> handlers = new List<OnEvent>();
    readonly string eventName;

    public EventVoid(string eventName)
    {
        this.eventName = eventName;
    }

    public void Add(OnEvent evt)
    {
        if (!handlers.Contains(evt))
            handlers.Add(evt);
    }

    public void Remove(OnEvent evt)
    {
        handlers.Remove(evt);
    }

    public void Fire()
    {
        foreach (OnEvent h in handlers.ToArray())
            h();
    }

    public override string ToString() => eventName;
}
