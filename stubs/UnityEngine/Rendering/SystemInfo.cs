// Stand-in for Unity's SystemInfo: the capabilities of the stand-in graphics device (a Direct3D 11 class GPU).
namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static int supportedRenderTargetCount => 8;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
