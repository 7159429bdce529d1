// Stand-in for Unity's QualitySettings: the game's colour space.
namespace UnityEngine
{
    public static class QualitySettings
    {
        /// <summary>The game renders in gamma space.</summary>
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }
}
