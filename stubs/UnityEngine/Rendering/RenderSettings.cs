// Stand-in for Unity's RenderSettings (scene ambient light) and SphericalHarmonicsL2 (the ambient probe).
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>Nine real spherical harmonics coefficients per colour channel; Evaluate sums them with the
    /// standard basis, so AddAmbientLight(c) evaluates to c in every direction.</summary>
    public struct SphericalHarmonicsL2
    {
        const float Y0 = 0.282095f, Y1 = 0.488603f, Y2 = 1.092548f, Y20 = 0.315392f, Y22 = 0.546274f;
        float[] c;

        float[] Coefficients => c ?? (c = new float[27]);

        public void AddAmbientLight(Color color)
        {
            var k = Coefficients;
            k[0] += color.r / Y0;
            k[9] += color.g / Y0;
            k[18] += color.b / Y0;
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            var k = Coefficients;
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                var d = directions[i].normalized;
                var y = new[]
                {
                    Y0, Y1 * d.y, Y1 * d.z, Y1 * d.x, Y2 * d.x * d.y, Y2 * d.y * d.z, Y20 * (3f * d.z * d.z - 1f),
                    Y2 * d.x * d.z, Y22 * (d.x * d.x - d.y * d.y)
                };
                float r = 0f, g = 0f, b = 0f;
                for (int j = 0; j < 9; j++)
                {
                    r += k[j] * y[j];
                    g += k[9 + j] * y[j];
                    b += k[18 + j] * y[j];
                }
                results[i] = new Color(r, g, b, 1f);
            }
        }
    }
}

namespace UnityEngine
{
    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);

        /// <summary>The flat ambient colour; the same value as ambientSkyColor.</summary>
        public static Color ambientLight => ambientSkyColor;

        /// <summary>For Flat ambient the sky colour times the intensity in every direction; otherwise no skybox
        /// has been baked into a probe here, so it is empty.</summary>
        public static SphericalHarmonicsL2 ambientProbe
        {
            get
            {
                var probe = new SphericalHarmonicsL2();
                if (ambientMode == AmbientMode.Flat) probe.AddAmbientLight(ambientSkyColor * ambientIntensity);
                return probe;
            }
        }
    }
}
