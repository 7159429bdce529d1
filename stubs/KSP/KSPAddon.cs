// Stand-in for the game's KSPAddon attribute: marks a MonoBehaviour the game starts by itself when a scene loads.
using System;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly = -2,
        EveryScene = -1,
        MainMenu = 2,
        Flight = 7
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}
