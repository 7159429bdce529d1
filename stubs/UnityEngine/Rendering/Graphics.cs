// Stand-in for Unity's Graphics: blits that copy pixels (or leave the target when there is no source) and
// immediate execution of command buffers, both written to the DrawLog.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            CommandContext.Copy(source, dest);
            // A blit leaves its destination active; null is the screen.
            RenderTexture.active = dest;
            DrawLog.Add(Camera.current, "", "Blit", dest != null ? new RenderTargetIdentifier(dest).ToString() : "screen", mat, pass);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            var ctx = new CommandContext { Camera = Camera.current };
            buffer.Execute(ctx);
            ctx.ReleaseAllTemporaries();
        }
    }
}
