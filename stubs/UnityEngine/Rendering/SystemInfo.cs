// Stand-in for Unity's SystemInfo: the capabilities of the stand-in graphics device (a Direct3D 11 class GPU).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static bool supports3DTextures => true;
        public static bool supportsAsyncGPUReadback => true;
        public static int supportedRenderTargetCount => 8;
        public static int graphicsShaderLevel => 50;
        public static int maxTextureSize => 16384;
        public static bool usesReversedZBuffer => true;
        public static bool graphicsUVStartsAtTop => true;
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName => "Stand-in recording GPU";
        public static string graphicsDeviceVersion => "Direct3D 11.0 [stand-in]";
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static int processorCount => System.Environment.ProcessorCount;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}
