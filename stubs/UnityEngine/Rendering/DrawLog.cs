// Stand-in only (no Unity counterpart): what the recording renderer "drew" this frame, one record per executed
// command buffer command and per Graphics.Blit, for the host to print.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class DrawRecord
    {
        /// <summary>The camera rendering, or "" outside a camera.</summary>
        public string Camera;
        /// <summary>The command buffer's name, or "" for a Graphics call.</summary>
        public string Buffer;
        /// <summary>The command kind, e.g. "DrawRenderer", "Blit", "SetGlobalVector".</summary>
        public string Command;
        /// <summary>The renderer's GameObject name, the mesh name, the render target or the property name.</summary>
        public string Target;
        /// <summary>The material's shader name, or "" without a material.</summary>
        public string Shader;
        public int Pass;
        /// <summary>The recorded command's arguments (renderer, mesh, material, property block...), or null.</summary>
        public object[] Arguments;
    }

    public static class DrawLog
    {
        public static readonly List<DrawRecord> Frame = new List<DrawRecord>();

        public static void BeginFrame() => Frame.Clear();

        internal static void Add(Camera camera, string buffer, string command, string target, Material material, int pass, object[] args = null)
        {
            Frame.Add(new DrawRecord
            {
                Camera = camera != null ? camera.name : "", Buffer = buffer ?? "", Command = command, Target = target ?? "",
                Shader = material != null && material.shader != null ? material.shader.name : "", Pass = pass, Arguments = args
            });
        }
    }
}
