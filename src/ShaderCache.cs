using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>The shaders loaded from the bundle and the noise volumes made from them.</summary>
    public static class ShaderCache
    {
        public static Shader PlumeCoreShader;
        public static Shader HeatHazeShader;
        /// <summary>Lays the reduced-resolution smoke over the camera image.</summary>
        public static Shader CompositeShader;
        /// <summary>Fills the noise volumes: pass 0 the smooth noise, pass 1 the cellular noise.</summary>
        public static Shader NoiseShader;

        public static RenderTexture NoiseTexture;
        public static RenderTexture WorleyTexture;
        /// <summary>Whether the noise volume got its mip chain.</summary>
        public static bool NoiseMipsOk;

        /// <summary>Size of the smooth noise volume; its mip chain has log2(128) = 7 levels below the top.</summary>
        public const int NoiseSize = 128;
        public const int WorleySize = 64;

        /// <summary>
        /// Makes both noise volumes once, drawn by the noise shader when the bundle has it.
        /// </summary>
        public static void CreateNoise()
        {
            if (NoiseTexture == null || !NoiseTexture.IsCreated())
                NoiseTexture = MakeVolume("RaymarchedPlumeTrails noise", NoiseSize, RenderTextureFormat.R8, 0);
            if (WorleyTexture == null || !WorleyTexture.IsCreated())
                WorleyTexture = MakeVolume("RaymarchedPlumeTrails worley", WorleySize, RenderTextureFormat.ARGB32, 1);
            NoiseMipsOk = NoiseTexture != null && NoiseTexture.IsCreated() && NoiseTexture.useMipMap;
        }

        static RenderTexture MakeVolume(string name, int size, RenderTextureFormat format, int pass)
        {
            if (!SystemInfo.SupportsRenderTextureFormat(format))
            {
                Debug.LogWarning("[PlumeTrails] " + name + ": render texture format " + format + " not supported");
                return null;
            }
            var rt = new RenderTexture(size, size, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name,
                dimension = TextureDimension.Tex3D,
                volumeDepth = size,
                useMipMap = true,
                autoGenerateMips = false,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Repeat,
                hideFlags = HideFlags.HideAndDontSave,
            };
            if (!rt.Create())
            {
                Debug.LogWarning("[PlumeTrails] " + name + " could not be created");
                Object.Destroy(rt);
                return null;
            }
            if (NoiseShader != null)
            {
                var material = new Material(NoiseShader) { hideFlags = HideFlags.HideAndDontSave };
                if (material.passCount > pass)
                {
                    Graphics.Blit(null, rt, material, pass);
                    rt.GenerateMips();
                }
                Object.Destroy(material);
            }
            return rt;
        }
    }
}
