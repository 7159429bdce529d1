// Stand-in for the game's Sun: sits on the sunlight's GameObject and turns it to shine from the sun body onto the active vessel.
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun Instance;

    /// <summary>The body the light comes from.</summary>
    public CelestialBody sun;
    /// <summary>Unit vector from the active vessel (or the world origin) towards the sun.</summary>
    public Vector3d sunDirection;

    void Awake()
    {
        Instance = this;
    }

    void LateUpdate()
    {
        if (sun == null)
            return;
        Vector3d from = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetWorldPos3D() : new Vector3d(0, 0, 0);
        Vector3d s = sun.position;
        double dx = s.x - from.x, dy = s.y - from.y, dz = s.z - from.z;
        double len = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len <= 0.0)
            return;
        sunDirection = new Vector3d(dx / len, dy / len, dz / len);
        transform.rotation = Quaternion.LookRotation(new Vector3((float)-sunDirection.x, (float)-sunDirection.y, (float)-sunDirection.z));
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
