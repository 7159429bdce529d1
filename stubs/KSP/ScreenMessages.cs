// Stand-in for the game's ScreenMessages: messages shown on screen for a while; here they are kept in Posted and printed.
using System;
using System.Collections.Generic;

public enum ScreenMessageStyle
{
    UPPER_LEFT,
    UPPER_CENTER,
    UPPER_RIGHT,
    LOWER_CENTER
}

public class ScreenMessage
{
    public string message;
    /// <summary>s on screen.</summary>
    public float duration;
    public ScreenMessageStyle style;

    public ScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        this.message = message;
        this.duration = duration;
        this.style = style;
    }
}

public static class ScreenMessages
{
    /// <summary>Stand-in only: every message posted, in order.</summary>
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        var msg = new ScreenMessage(message, duration, style);
        Posted.Add(msg);
        Console.WriteLine("[SCREEN] " + message);
        return msg;
    }
}
