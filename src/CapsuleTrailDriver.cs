using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Sits on the trail's own object and updates the trail once a frame, after the engines have
    /// pushed their samples and before the smoke renderer draws it.
    /// </summary>
    public class CapsuleTrailDriver : MonoBehaviour
    {
        void LateUpdate()
        {
            CapsuleTrail.Instance.Tick();
        }

        void OnDestroy()
        {
            CapsuleTrail.Instance.ReleaseRenderer();
        }
    }
}
