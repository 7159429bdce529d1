using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>The cost settings of the raymarched smoke, taken from the tuning.</summary>
    public struct SmokeQuality
    {
        /// <summary>Share of the screen resolution the smoke is drawn at.</summary>
        public float renderScale;
        /// <summary>Raymarch step count relative to the default.</summary>
        public float marchScale;
        /// <summary>Light march steps for samples near the camera.</summary>
        public float lightNear;
        /// <summary>Light march steps for the rest of the trail.</summary>
        public float lightFull;

        /// <summary>The settings in force now, each held to a workable range.</summary>
        public static SmokeQuality Current
        {
            get
            {
                return new SmokeQuality
                {
                    renderScale = Mathf.Clamp(SmokeTuning.RenderScale, 0.25f, 1f),
                    marchScale = Mathf.Clamp(SmokeTuning.MarchScale, 0.1f, 4f),
                    lightNear = Mathf.Max(Mathf.Round(SmokeTuning.LightStepsNear), 1f),
                    lightFull = Mathf.Max(Mathf.Round(SmokeTuning.LightStepsFull), 1f),
                };
            }
        }
    }
}
