// Stand-in for the game's TimeWarp: the game's step lengths and warp rate, read from Unity's Time.
using UnityEngine;

public static class TimeWarp
{
    public static float fixedDeltaTime => Time.fixedDeltaTime;

    public static float deltaTime => Time.deltaTime;

    /// <summary>Physics warp runs the game faster by Unity's time scale.</summary>
    public static float CurrentRate => Time.timeScale;
}
