// Stand-in for Unity's RenderSettings (scene ambient light) and SphericalHarmonicsL2 (the ambient probe).
using System;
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

        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set => Coefficients[rgb * 9 + coefficient] = value;
        }

        public void Clear() => c = new float[27];

        /// <summary>A copy that shares no storage with this one.</summary>
        internal SphericalHarmonicsL2 Copy() => new SphericalHarmonicsL2 { c = (float[])Coefficients.Clone() };

        public void AddAmbientLight(Color color)
        {
            var k = Coefficients;
            k[0] += color.r / Y0;
            k[9] += color.g / Y0;
            k[18] += color.b / Y0;
        }

        internal static void Basis(Vector3 d, float[] y)
        {
            y[0] = Y0;
            y[1] = Y1 * d.y;
            y[2] = Y1 * d.z;
            y[3] = Y1 * d.x;
            y[4] = Y2 * d.x * d.y;
            y[5] = Y2 * d.y * d.z;
            y[6] = Y20 * (3f * d.z * d.z - 1f);
            y[7] = Y2 * d.x * d.z;
            y[8] = Y22 * (d.x * d.x - d.y * d.y);
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            var y = new float[9];
            var k = Coefficients;
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                Basis(directions[i].normalized, y);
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

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            var result = new SphericalHarmonicsL2();
            var k = lhs.Coefficients;
            for (int i = 0; i < 27; i++) result.Coefficients[i] = k[i] * rhs;
            return result;
        }
    }
}

namespace UnityEngine
{
    public static class RenderSettings
    {
        static SphericalHarmonicsL2 customProbe;

        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Light sun { get; set; }
        public static Material skybox { get; set; }

        /// <summary>The flat ambient colour; the same value as ambientSkyColor.</summary>
        public static Color ambientLight
        {
            get => ambientSkyColor;
            set => ambientSkyColor = value;
        }

        /// <summary>For Flat and Trilight ambient the probe follows the colours (sky above, equator at the
        /// horizon, ground below, times the intensity); otherwise it is the probe last set.</summary>
        public static SphericalHarmonicsL2 ambientProbe
        {
            get
            {
                if (ambientMode == AmbientMode.Flat)
                {
                    var flat = new SphericalHarmonicsL2();
                    flat.AddAmbientLight(ambientSkyColor * ambientIntensity);
                    return flat;
                }
                return ambientMode == AmbientMode.Trilight ? ProjectTrilight() : customProbe.Copy();
            }
            set => customProbe = value.Copy();
        }

        /// <summary>Projects the three-colour gradient onto the harmonics over an even spread of directions.</summary>
        static SphericalHarmonicsL2 ProjectTrilight()
        {
            const int Samples = 512;
            var result = new SphericalHarmonicsL2();
            result.Clear();
            var y = new float[9];
            float weight = 4f * Mathf.PI / Samples;
            for (int i = 0; i < Samples; i++)
            {
                // Fibonacci sphere.
                float up = 1f - 2f * (i + 0.5f) / Samples;
                float ring = Mathf.Sqrt(1f - up * up);
                float angle = i * 2.3999632f;
                var d = new Vector3(ring * Mathf.Cos(angle), up, ring * Mathf.Sin(angle));
                Color radiance = up >= 0f ? Color.Lerp(ambientEquatorColor, ambientSkyColor, up) : Color.Lerp(ambientEquatorColor, ambientGroundColor, -up);
                radiance *= ambientIntensity;
                SphericalHarmonicsL2.Basis(d, y);
                for (int j = 0; j < 9; j++)
                {
                    result[0, j] += radiance.r * y[j] * weight;
                    result[1, j] += radiance.g * y[j] * weight;
                    result[2, j] += radiance.b * y[j] * weight;
                }
            }
            return result;
        }
    }
}
