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

        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }

        public RenderTargetIdentifier(Texture tex)
        {
            Type = tex == null ? BuiltinRenderTextureType.None : BuiltinRenderTextureType.RenderTexture;
            NameID = -1;
            Texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) =>
            a.Type == b.Type && a.NameID == b.NameID && ReferenceEquals(a.Texture, b.Texture);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !(a == b);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && this == other;
        public override int GetHashCode() => (int)Type ^ NameID ^ (Texture != null ? Texture.GetInstanceID() : 0);

        public override string ToString()
        {
            if (Texture != null) return string.IsNullOrEmpty(Texture.name) ? Texture.GetType().Name + " " + Texture.width + "x" + Texture.height : Texture.name;
            if (Type == BuiltinRenderTextureType.PropertyName) return Shader.IdToName(NameID);
            return Type.ToString();
        }
    }

    /// <summary>One recorded command (stand-in only): its kind, arguments, what it targets and its material pass.</summary>
    public sealed class BufferCommand
    {
        public string Kind;
        public object[] Arguments;
        public string Target;
        public Material Material;
        public int Pass;
        internal Func<CommandContext, string> Run;

        public override string ToString() => Kind + " " + Target;
    }

    /// <summary>The state one execution of command buffers runs in.</summary>
    internal sealed class CommandContext
    {
        readonly Dictionary<int, RenderTexture> temporaries = new Dictionary<int, RenderTexture>();

        public Camera Camera;
        public RenderTargetIdentifier Target = BuiltinRenderTextureType.CameraTarget;

        public string CameraName => Camera != null ? Camera.name : "";

        /// <summary>The texture an identifier stands for here; null for the screen or an unknown name.</summary>
        public Texture Resolve(RenderTargetIdentifier id)
        {
            if (id.Texture != null) return id.Texture;
            switch (id.Type)
            {
                case BuiltinRenderTextureType.CameraTarget: return Camera != null ? Camera.targetTexture : null;
                case BuiltinRenderTextureType.CurrentActive: return Resolve(Target);
                case BuiltinRenderTextureType.PropertyName:
                    return temporaries.TryGetValue(id.NameID, out var rt) ? rt : Shader.Globals.GetTexture(id.NameID);
                default: return null;
            }
        }

        public string Describe(RenderTargetIdentifier id)
        {
            if (id.Type == BuiltinRenderTextureType.CameraTarget && Camera != null && Camera.targetTexture != null)
                return new RenderTargetIdentifier(Camera.targetTexture).ToString();
            return id.ToString();
        }

        public int ScreenWidth => Camera != null ? Camera.pixelWidth : Screen.width;
        public int ScreenHeight => Camera != null ? Camera.pixelHeight : Screen.height;

        public void GetTemporary(int nameID, RenderTextureDescriptor desc, FilterMode filter)
        {
            ReleaseTemporary(nameID);
            var rt = new RenderTexture(desc) { name = Shader.IdToName(nameID), filterMode = filter };
            rt.Create();
            temporaries[nameID] = rt;
            // Like the engine, the temporary target is also bound as a global texture of that name.
            Shader.Globals.SetTexture(nameID, rt);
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

        /// <summary>Copies src's pixels into dst (nearest texel when the sizes differ) when both have pixels.</summary>
        public static void Copy(Texture src, Texture dst)
        {
            if (src == null || dst == null || src == dst) return;
            var from = src is RenderTexture srt ? (srt.IsCreated() ? srt.GpuPixels : null) : src.GpuPixels;
            if (from == null) return;
            var to = dst is RenderTexture drt ? drt.Pixels() : dst.EnsureGpuPixels();
            Texture.CopyScaled(from, src.width, src.height, to, dst.width, dst.height, Math.Min(src.LayerCount, dst.LayerCount));
        }

        public static void Fill(Texture target, Color colour)
        {
            if (target == null) return;
            var pixels = target is RenderTexture rt ? rt.Pixels() : target.EnsureGpuPixels();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        }
    }

    public class CommandBuffer : IDisposable
    {
        readonly List<BufferCommand> commands = new List<BufferCommand>();

        public string name { get; set; } = "";

        /// <summary>The recorded commands in order (stand-in only).</summary>
        public IReadOnlyList<BufferCommand> Commands => commands;

        public int sizeInBytes => commands.Count * 64;

        public void Clear() => commands.Clear();

        public void Release() => commands.Clear();

        public void Dispose() => Release();

        void Add(string kind, string target, Material material, int pass, Func<CommandContext, string> run, params object[] args)
        {
            commands.Add(new BufferCommand { Kind = kind, Target = target, Material = material, Pass = pass, Run = run, Arguments = args });
        }

        /// <summary>Runs every command in ctx and writes it to the DrawLog.</summary>
        internal void Execute(CommandContext ctx)
        {
            foreach (var c in commands.ToArray())
            {
                string target = c.Run != null ? c.Run(ctx) : c.Target;
                DrawLog.Add(ctx.CameraName, name, c.Kind, target ?? c.Target, c.Material, c.Pass);
                DrawLog.Frame[DrawLog.Frame.Count - 1].Arguments = c.Arguments;
            }
        }

        // Render targets

        public void SetRenderTarget(RenderTargetIdentifier rt) =>
            Add("SetRenderTarget", rt.ToString(), null, 0, ctx => { ctx.Target = rt; Touch(ctx, rt); return ctx.Describe(rt); }, rt);

        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) =>
            Add("SetRenderTarget", rt.ToString(), null, 0, ctx => { ctx.Target = rt; Touch(ctx, rt); return ctx.Describe(rt); }, rt, mipLevel);

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) =>
            Add("SetRenderTarget", color.ToString(), null, 0, ctx => { ctx.Target = color; Touch(ctx, color); return ctx.Describe(color); }, color, depth);

        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            var copy = (RenderTargetIdentifier[])colors.Clone();
            Add("SetRenderTarget", string.Join("+", Array.ConvertAll(copy, c => c.ToString())), null, 0, ctx =>
            {
                ctx.Target = copy.Length > 0 ? copy[0] : depth;
                foreach (var c in copy) Touch(ctx, c);
                return string.Join("+", Array.ConvertAll(copy, c => ctx.Describe(c)));
            }, copy, depth);
        }

        static void Touch(CommandContext ctx, RenderTargetIdentifier id)
        {
            if (ctx.Resolve(id) is RenderTexture rt) rt.Create();
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) =>
            Add("ClearRenderTarget", "", null, 0, ctx =>
            {
                if (clearColor) CommandContext.Fill(ctx.Resolve(ctx.Target), backgroundColor);
                return ctx.Describe(ctx.Target);
            }, clearDepth, clearColor, backgroundColor, depth);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default,
            int antiAliasing = 1, bool enableRandomWrite = false) =>
            Add("GetTemporaryRT", Shader.IdToName(nameID), null, 0, ctx =>
            {
                // Negative sizes are the camera's pixel size divided by -size.
                int w = width < 0 ? Math.Max(1, ctx.ScreenWidth / -width) : width;
                int h = height < 0 ? Math.Max(1, ctx.ScreenHeight / -height) : height;
                var desc = new RenderTextureDescriptor(w, h, format, depthBuffer)
                {
                    msaaSamples = antiAliasing, enableRandomWrite = enableRandomWrite,
                    sRGB = readWrite == RenderTextureReadWrite.sRGB
                };
                ctx.GetTemporary(nameID, desc, filter);
                return Shader.IdToName(nameID) + " " + w + "x" + h;
            }, nameID, width, height, depthBuffer, filter, format, readWrite, antiAliasing, enableRandomWrite);

        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter = FilterMode.Point) =>
            Add("GetTemporaryRT", Shader.IdToName(nameID), null, 0, ctx =>
            {
                ctx.GetTemporary(nameID, desc, filter);
                return Shader.IdToName(nameID) + " " + desc.width + "x" + desc.height;
            }, nameID, desc, filter);

        public void ReleaseTemporaryRT(int nameID) =>
            Add("ReleaseTemporaryRT", Shader.IdToName(nameID), null, 0, ctx => { ctx.ReleaseTemporary(nameID); return null; }, nameID);

        // Copies

        public void Blit(Texture source, RenderTargetIdentifier dest) => BlitCommand(new RenderTargetIdentifier(source), dest, null, -1);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => BlitCommand(new RenderTargetIdentifier(source), dest, mat, -1);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) => BlitCommand(new RenderTargetIdentifier(source), dest, mat, pass);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => BlitCommand(source, dest, null, -1);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => BlitCommand(source, dest, mat, -1);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => BlitCommand(source, dest, mat, pass);

        void BlitCommand(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) =>
            Add("Blit", dest.ToString(), mat, pass, ctx =>
            {
                CommandContext.Copy(ctx.Resolve(source), ctx.Resolve(dest));
                // A blit leaves its destination as the render target.
                ctx.Target = dest;
                return ctx.Describe(dest);
            }, source, dest, mat, pass);

        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) =>
            Add("CopyTexture", dst.ToString(), null, 0, ctx =>
            {
                CommandContext.Copy(ctx.Resolve(src), ctx.Resolve(dst));
                return ctx.Describe(dst);
            }, src, dst);

        // Draws

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) =>
            Add("DrawRenderer", renderer != null ? renderer.gameObject.name : "", material, shaderPass,
                ctx => renderer != null ? renderer.gameObject.name : "(destroyed renderer)", renderer, material, submeshIndex, shaderPass);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null) =>
            Add("DrawMesh", mesh != null ? mesh.name : "", material, shaderPass,
                ctx => mesh != null ? mesh.name : "(destroyed mesh)", mesh, matrix, material, submeshIndex, shaderPass, properties);

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount = 1, MaterialPropertyBlock properties = null) =>
            Add("DrawProcedural", "", material, shaderPass, ctx => ctx.Describe(ctx.Target),
                matrix, material, shaderPass, topology, vertexCount, instanceCount, properties);

        // State

        public void SetViewport(Rect pixelRect) =>
            Add("SetViewport", pixelRect.ToString(), null, 0, null, pixelRect);

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) =>
            Add("SetViewProjectionMatrices", "", null, 0, null, view, proj);

        public void EnableShaderKeyword(string keyword) =>
            Add("EnableShaderKeyword", keyword, null, 0, ctx => { Shader.EnableKeyword(keyword); return keyword; }, keyword);

        public void DisableShaderKeyword(string keyword) =>
            Add("DisableShaderKeyword", keyword, null, 0, ctx => { Shader.DisableKeyword(keyword); return keyword; }, keyword);

        // Globals, set when the buffer runs

        public void SetGlobalFloat(string name, float value) => SetGlobalFloat(Shader.PropertyToID(name), value);
        public void SetGlobalFloat(int nameID, float value) =>
            Add("SetGlobalFloat", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetFloat(nameID, value); return null; }, nameID, value);

        public void SetGlobalInt(string name, int value) => SetGlobalInt(Shader.PropertyToID(name), value);
        public void SetGlobalInt(int nameID, int value) =>
            Add("SetGlobalInt", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetFloat(nameID, value); return null; }, nameID, value);

        public void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) =>
            Add("SetGlobalVector", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetVector(nameID, value); return null; }, nameID, value);

        public void SetGlobalColor(string name, Color value) => SetGlobalColor(Shader.PropertyToID(name), value);
        public void SetGlobalColor(int nameID, Color value) =>
            Add("SetGlobalColor", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetVector(nameID, value); return null; }, nameID, value);

        public void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(Shader.PropertyToID(name), value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) =>
            Add("SetGlobalMatrix", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetMatrix(nameID, value); return null; }, nameID, value);

        public void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(Shader.PropertyToID(name), values);
        public void SetGlobalVectorArray(int nameID, Vector4[] values)
        {
            var copy = (Vector4[])values.Clone();
            Add("SetGlobalVectorArray", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetVectorArray(nameID, copy); return null; }, nameID, copy);
        }

        public void SetGlobalFloatArray(string name, float[] values) => SetGlobalFloatArray(Shader.PropertyToID(name), values);
        public void SetGlobalFloatArray(int nameID, float[] values)
        {
            var copy = (float[])values.Clone();
            Add("SetGlobalFloatArray", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetFloatArray(nameID, copy); return null; }, nameID, copy);
        }

        public void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(Shader.PropertyToID(name), value);
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) =>
            Add("SetGlobalBuffer", Shader.IdToName(nameID), null, 0, ctx => { Shader.Globals.SetBuffer(nameID, value); return null; }, nameID, value);

        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) =>
            Add("SetGlobalTexture", Shader.IdToName(nameID), null, 0, ctx =>
            {
                Shader.Globals.SetTexture(nameID, ctx.Resolve(value));
                return Shader.IdToName(nameID) + " = " + ctx.Describe(value);
            }, nameID, value);
    }
}
