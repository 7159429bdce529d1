// Stand-in for the game's ScreenMessages: messages shown on screen for a while; here they are printed.
using System;

public enum ScreenMessageStyle
{
    UPPER_LEFT
}

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[SCREEN] " + message);
    }
}
