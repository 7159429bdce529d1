// Stand-in for the game's TimeWarp: the game's physics step length, read from Unity's Time.
using UnityEngine;

public static class TimeWarp
{
    public static float fixedDeltaTime => Time.fixedDeltaTime;
}
