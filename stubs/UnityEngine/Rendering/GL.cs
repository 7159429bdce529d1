// Stand-in for Unity's GL: clearing the active render target and the projection matrix as the GPU uses it.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class GL
    {
        /// <summary>Fills RenderTexture.active with backgroundColor when clearColor is set (the screen keeps no
        /// pixels).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor) CommandContext.Fill(RenderTexture.active, backgroundColor);
        }

        /// <summary>The stand-in device is Direct3D-like: reversed depth in 0..1 and, when rendering into a texture,
        /// an upside-down y.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            var m = proj;
            for (int c = 0; c < 4; c++)
            {
                if (renderIntoTexture) m[1, c] = -m[1, c];
                m[2, c] = -0.5f * m[2, c] + 0.5f * m[3, c];
            }
            return m;
        }
    }
}
