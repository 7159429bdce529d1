// Stand-in for Unity's rendering enums (UnityEngine and UnityEngine.Rendering) that the mod and the stand-in use.
namespace UnityEngine
{
    /// <summary>
    /// Only the listed members exist in this stub, at Unity's numbers; Unity's enums have more,
    /// such as ColorSpace.Linear.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }

    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RHalf = 15, R8 = 16 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum LightType { Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }

    public enum ColorSpace { Gamma = 0 }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardAlpha = 17, BeforeImageEffects = 18, AfterEverything = 20 }

    public enum LightEvent { AfterScreenspaceMask = 3 }

    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum TextureDimension { Tex2D = 2, Tex3D = 3 }

    public enum AmbientMode { Skybox = 0, Flat = 3 }

    public enum BuiltinRenderTextureType { PropertyName = -4, RenderTexture = -2, None = 0, CameraTarget = 2 }
}
