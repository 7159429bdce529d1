// Stand-in for the game's Planetarium: the solar system's clock and its sun body.
using UnityEngine;

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;

    public CelestialBody Sun;
    /// <summary>Universal time, s; advances with each physics step.</summary>
    public double time;

    void Awake()
    {
        fetch = this;
    }

    void FixedUpdate()
    {
        time += TimeWarp.fixedDeltaTime;
    }

    void OnDestroy()
    {
        if (fetch == this)
            fetch = null;
    }
}
