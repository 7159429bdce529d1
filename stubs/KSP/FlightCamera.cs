// Stand-in for the game's FlightCamera: the flight scene's camera rig (fetch) and its main camera.
using UnityEngine;

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;

    public Camera mainCamera;

    void Awake()
    {
        fetch = this;
        mainCamera = GetComponentInChildren<Camera>();
    }

    void OnDestroy()
    {
        if (fetch == this)
            fetch = null;
    }
}
