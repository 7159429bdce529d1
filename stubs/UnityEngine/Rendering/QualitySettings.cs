// Stand-in for Unity's QualitySettings: the game's colour space and shadow settings.
namespace UnityEngine
{
    public static class QualitySettings
    {
        /// <summary>The game renders in gamma space.</summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
    }
}
