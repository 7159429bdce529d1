// Stand-in for Unity's CommandBuffer and RenderTargetIdentifier: a named list of recorded rendering commands. When
// a camera, a light or Graphics.ExecuteCommandBuffer executes it, each command does its bookkeeping (render target,
// temporary targets, clears, blit copies, global properties) and is written to the DrawLog.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        internal readonly BuiltinRenderTextureType Type;
        internal readonly int NameID;
        internal readonly Texture Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            Type = type;
            NameID = -1;
            Texture = null;
        }

        public RenderTargetIdentifier(int nameID)
        {
            Type = BuiltinRenderTextureType.PropertyName;
            NameID = nameID;
            Texture = null;
        }

        public RenderTargetIdentifier(Texture tex)
        {
            Type = tex == null ? BuiltinRenderTextureType.None : BuiltinRenderTextureType.RenderTexture;
            NameID = -1;
            Texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public override string ToString()
        {
            if (Texture != null) return string.IsNullOrEmpty(Texture.name) ? Texture.GetType().Name + " " + Texture.width + "x" + Texture.height : Texture.name;
            if (Type == BuiltinRenderTextureType.PropertyName) return Shader.IdToName(NameID);
            return Type.ToString();
        }
    }

    /// <summary>The state one execution of command buffers runs in.</summary>
    internal sealed class CommandContext
    {
        readonly Dictionary<int, RenderTexture> temporaries = new Dictionary<int, RenderTexture>();

        public Camera Camera;
        public RenderTargetIdentifier Target = BuiltinRenderTextureType.CameraTarget;

        /// <summary>The texture an identifier stands for here; null for the screen or an unknown name.</summary>
        public Texture Resolve(RenderTargetIdentifier id)
        {
            if (id.Texture != null) return id.Texture;
            if (id.Type != BuiltinRenderTextureType.PropertyName) return null;
            return temporaries.TryGetValue(id.NameID, out var rt) ? rt : Shader.Globals.Get<Texture>(id.NameID);
        }

        public void ReleaseTemporary(int nameID)
        {
            if (!temporaries.TryGetValue(nameID, out var rt)) return;
            temporaries.Remove(nameID);
            Object.Destroy(rt);
        }

        /// <summary>Temporaries not released by the buffers go when the camera or execution is done.</summary>
        public void ReleaseAllTemporaries()
        {
            foreach (var rt in temporaries.Values) Object.Destroy(rt);
            temporaries.Clear();
        }

        public void GetTemporary(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
            ReleaseTemporary(nameID);
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = Shader.IdToName(nameID), filterMode = filter };
            rt.Create();
            temporaries[nameID] = rt;
            // Like the engine, the temporary target is also bound as a global texture of that name.
            Shader.Globals.Set(nameID, rt);
        }

        /// <summary>Copies src's pixels into dst (nearest texel when the sizes differ) when both exist.</summary>
        public static void Copy(Texture src, Texture dst)
        {
            if (src == null || dst == null || src == dst || src.GpuPixels == null) return;
            Color[] from = src.GpuPixels, to = dst.Pixels();
            int sw = src.width, sh = src.height, dw = dst.width, dh = dst.height;
            for (int layer = 0; layer < Math.Min(src.LayerCount, dst.LayerCount); layer++)
            {
                int so = layer * sw * sh, d0 = layer * dw * dh;
                if (so + sw * sh > from.Length || d0 + dw * dh > to.Length) break;
                for (int y = 0; y < dh; y++)
                    for (int x = 0; x < dw; x++)
                        to[d0 + y * dw + x] = from[so + y * sh / dh * sw + x * sw / dw];
            }
        }

        public static void Fill(Texture target, Color colour)
        {
            if (target != null) Array.Fill(target.Pixels(), colour);
        }
    }

    public class CommandBuffer
    {
        /// <summary>One recorded command: its kind, what it targets, its material pass, its arguments and what it
        /// does when run (returning the target to log, or null to log the recorded one).</summary>
        sealed class Command
        {
            public string Kind, Target;
            public Material Material;
            public int Pass;
            public object[] Arguments;
            public Func<CommandContext, string> Run;
        }

        readonly List<Command> commands = new List<Command>();

        public string name { get; set; } = "";

        public void Clear() => commands.Clear();

        /// <summary>
        /// Release only empties the list here, so the buffer can still be filled and run again. In
        /// Unity it frees the command buffer itself.
        /// </summary>
        public void Release() => commands.Clear();

        void Add(string kind, string target, Material material, int pass, Func<CommandContext, string> run, params object[] args)
        {
            commands.Add(new Command { Kind = kind, Target = target, Material = material, Pass = pass, Run = run, Arguments = args });
        }

        /// <summary>Runs every command in ctx and writes it to the DrawLog.</summary>
        internal void Execute(CommandContext ctx)
        {
            foreach (var c in commands.ToArray())
                DrawLog.Add(ctx.Camera, name, c.Kind, c.Run(ctx) ?? c.Target, c.Material, c.Pass, c.Arguments);
        }

        public void SetRenderTarget(RenderTargetIdentifier rt) =>
            Add("SetRenderTarget", rt.ToString(), null, 0, ctx =>
            {
                ctx.Target = rt;
                (ctx.Resolve(rt) as RenderTexture)?.Create();
                return null;
            }, rt);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Add("ClearRenderTarget", "", null, 0, ctx =>
            {
                // Only the colour is cleared; clearDepth is recorded and logged but changes
                // nothing in this stub.
                if (clearColor) CommandContext.Fill(ctx.Resolve(ctx.Target), backgroundColor);
                return ctx.Target.ToString();
            }, clearDepth, clearColor, backgroundColor);

        /// <summary>Negative sizes are the camera's pixel size divided by -size.</summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Add("GetTemporaryRT", Shader.IdToName(nameID), null, 0, ctx =>
            {
                // Negative sizes divide Screen.width and Screen.height here, not the executing
                // camera's pixel size as in Unity. They can differ for a camera with a viewport
                // rect or its own target texture.
                int w = width < 0 ? Math.Max(1, Screen.width / -width) : width;
                int h = height < 0 ? Math.Max(1, Screen.height / -height) : height;
                ctx.GetTemporary(nameID, w, h, depthBuffer, filter, format);
                return Shader.IdToName(nameID) + " " + w + "x" + h;
            }, nameID, width, height, depthBuffer, filter, format);

        public void ReleaseTemporaryRT(int nameID) =>
            Add("ReleaseTemporaryRT", Shader.IdToName(nameID), null, 0, ctx => { ctx.ReleaseTemporary(nameID); return null; }, nameID);

        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Blit(new RenderTargetIdentifier(source), dest, mat);

        /// <summary>Copies source's pixels into dest, which is left as the render target.</summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat = null, int pass = -1) =>
            Add("Blit", dest.ToString(), mat, pass, ctx =>
            {
                // The material and pass are only logged; the copy ignores them. Unity draws the
                // source through the material's shader.
                CommandContext.Copy(ctx.Resolve(source), ctx.Resolve(dest));
                ctx.Target = dest;
                return null;
            }, source, dest, mat, pass);

        /// <summary>
        /// Nothing is drawn here; the command only logs the renderer. A null renderer is accepted
        /// here, where Unity throws ArgumentNullException.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) =>
            Add("DrawRenderer", renderer != null ? renderer.gameObject.name : "", material, shaderPass,
                ctx => renderer != null ? renderer.gameObject.name : "(destroyed renderer)", renderer, material, submeshIndex, shaderPass);

        /// <summary>
        /// Nothing is drawn here; the command only logs the mesh. A null mesh is accepted here,
        /// where Unity throws ArgumentNullException.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass,
            MaterialPropertyBlock properties = null) =>
            Add("DrawMesh", mesh != null ? mesh.name : "", material, shaderPass,
                ctx => mesh != null ? mesh.name : "(destroyed mesh)", mesh, matrix, material, submeshIndex, shaderPass, properties);

        /// <summary>
        /// Nothing is drawn here; the command only logs the current render target.
        /// </summary>
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount, MaterialPropertyBlock properties) =>
            Add("DrawProcedural", "", material, shaderPass, ctx => ctx.Target.ToString(),
                matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);

        public void SetGlobalVector(int nameID, Vector4 value) =>
            Add("SetGlobalVector", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.Set(nameID, value); return null; }, nameID, value);

        public void SetGlobalTexture(string name, RenderTargetIdentifier value)
        {
            int nameID = Shader.PropertyToID(name);
            Add("SetGlobalTexture", name, null, 0, ctx =>
            {
                Shader.Globals.Set(nameID, ctx.Resolve(value));
                return name + " = " + value;
            }, nameID, value);
        }
    }
}
