using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
  /// <summary>
  /// One region of heat rising from an engine: a capsule from <b>origin</b> along unit
  /// vector <b>dir</b>, <b>length</b> long, radius <b>radius0</b> at the nozzle opening
  /// out to <b>radius1</b>. <b>strength</b> is 0..1.
  /// </summary>
  public struct HazeSource
  {
    public Vector3 origin;
    public Vector3 dir;
    public float length;
    public float radius0;
    public float radius1;
    public float strength;
    public float time; // when it was last reported, Time.time
  }

  /// <summary>
  /// Where the heat haze gets its regions from; each engine reports its own by id.
  /// </summary>
  public static class HeatHazeRegistry
  {
    /// <summary>
    /// Keyed by engine id, so a new report from the same engine replaces its old entry instead of
    /// adding a second one.
    /// </summary>
    static readonly Dictionary<int, HazeSource> sources = new Dictionary<int, HazeSource>();

    public static void Report(int id, Vector3 origin, Vector3 dir, float length,
      float radius0, float radius1, float strength)
    {
      // The direction is normalized here, so everything reading a source can treat dir as a unit
      // vector.
      sources[id] = new HazeSource
      {
        origin = origin,
        dir = dir.normalized,
        length = length,
        radius0 = radius0,
        radius1 = radius1,
        strength = strength,
        time = Time.time
      };
    }

    /// <summary>
    /// Called when an engine stops.
    /// </summary>
    public static void Clear(int id)
    {
      sources.Remove(id);
    }

    /// <summary>
    /// The sources still alive; those not reported for 0.3 s are dropped, weak ones skipped.
    /// </summary>
    public static int Collect(List<HazeSource> into)
    {
      into.Clear();
      // Expired ids are only noted during the loop and removed after it, because the dictionary
      // cannot change while it is enumerated. The list is only allocated when something has
      // expired.
      List<int> dead = null;
      foreach (var pair in sources)
      {
        if (Time.time - pair.Value.time > 0.3f)
        {
          if (dead == null)
            dead = new List<int>();
          dead.Add(pair.Key);
          continue;
        }
        // Weak sources stay registered but are not returned, so they come back once their strength
        // rises.
        if (pair.Value.strength > 0.01f)
          into.Add(pair.Value);
      }
      if (dead != null)
        foreach (int id in dead)
          sources.Remove(id);
      // This is the number of sources returned, which can be more than the eight the renderer
      // draws.
      return into.Count;
    }
  }

  /// <summary>
  /// Draws the heat haze: for every scene camera the screen is copied and a quad is
  /// drawn over the part the haze sources cover. Nothing is drawn while no source is live.
  /// </summary>
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  public class HeatHazeRenderer : MonoBehaviour
  {
    const CameraEvent Stage = CameraEvent.BeforeImageEffects;
    static readonly int SrcId = Shader.PropertyToID("_RaymarchedPlumeTrailsHazeSrc");

    static readonly string[] SceneCameraNames =
    { "Camera 00", "Camera 01", "Camera 1", "Camera 0" };

    readonly Dictionary<Camera, CommandBuffer> buffers = new Dictionary<Camera, CommandBuffer>();
    readonly List<HazeSource> active = new List<HazeSource>();
    /// <summary>
    /// Eight slots, matching the cap in LateUpdate. Only the first count entries are rewritten each
    /// frame.
    /// </summary>
    readonly Vector4[] vecA = new Vector4[8];
    readonly Vector4[] vecB = new Vector4[8];
    readonly Vector4[] vecC = new Vector4[8];

    Material material;
    Mesh quad;
    MaterialPropertyBlock block;
    float logTimer;
    bool loggedOnce;

    void Awake()
    {
      block = new MaterialPropertyBlock();
      quad = new Mesh
      {
        name = "RaymarchedPlumeTrails haze quad",
        vertices = new[]
        {
          new Vector3(-1, -1, 0),
          new Vector3(-1, 1, 0),
          new Vector3(1, 1, 0),
          new Vector3(1, -1, 0)
        },
        triangles = new[] { 0, 1, 2, 0, 2, 3 },
        // The shader moves the vertices on the GPU, so the CPU bounds need to stay
        // huge or the quad gets culled.
        bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f)
      };
    }

    /// <summary>
    /// A destroyed camera compares equal to null, so its buffer is only released, not detached.
    /// </summary>
    void OnDestroy()
    {
      foreach (var pair in buffers)
      {
        if (pair.Key != null)
          pair.Key.RemoveCommandBuffer(Stage, pair.Value);
        pair.Value.Release();
      }
      buffers.Clear();
      if (material != null)
        Destroy(material);
    }

    static bool IsSceneCamera(Camera cam)
    {
      for (int i = 0; i < SceneCameraNames.Length; i++)
        if (cam.name == SceneCameraNames[i])
          return true;
      return false;
    }

    void LateUpdate()
    {
      // The buffers are emptied but stay attached to their cameras, ready to be filled again.
      if (!ModSettings.Enabled || !SmokeTuning.HeatHaze ||
          ShaderCache.HeatHazeShader == null)
      {
        ClearAll();
        return;
      }
      if (material == null)
      {
        material = new Material(ShaderCache.HeatHazeShader) { hideFlags = HideFlags.HideAndDontSave };
      }

      int count = HeatHazeRegistry.Collect(active);
      if (count == 0)
      {
        ClearAll();
        return;
      }
      // Descending by strength. With eight or fewer sources, they stay in the order Collect
      // returned them.
      if (count > 8)
      {
        // More than eight hot engines at once: the strongest win.
        active.Sort((a, b) => b.strength.CompareTo(a.strength));
        count = 8;
      }

      for (int i = 0; i < count; i++)
      {
        var s = active[i];
        // Packing: A holds origin and length, B holds dir and radius0, C holds strength and
        // radius1.
        vecA[i] = new Vector4(s.origin.x, s.origin.y, s.origin.z, s.length);
        vecB[i] = new Vector4(s.dir.x, s.dir.y, s.dir.z, s.radius0);
        vecC[i] = new Vector4(s.strength, s.radius1, 0f, 0f);
      }

      var cams = Camera.allCameras;
      int drawn = 0;
      for (int i = 0; i < cams.Length; i++)
      {
        if (cams[i] == null || !IsSceneCamera(cams[i]))
          continue;
        if (Build(cams[i], count))
          drawn++;
      }

      // Logs on the first frame, then at most every 5 s and only with DebugLogging on. Unscaled
      // time keeps the timer running while the game is paused.
      if (!loggedOnce || Time.unscaledTime > logTimer)
      {
        if (SmokeTuning.DebugLogging || !loggedOnce)
          Debug.Log("[PlumeTrails] heat haze: sources=" + count + " cameras drawn=" + drawn);
        loggedOnce = true;
        logTimer = Time.unscaledTime + 5f;
      }
    }

    void ClearAll()
    {
      foreach (var pair in buffers)
        pair.Value.Clear();
    }

    /// <summary>
    /// The part of the screen the shimmer has to touch, in clip space: the bounding
    /// sphere of each capsule in front of the camera, projected. A camera inside one of
    /// them gets the whole screen.
    /// </summary>
    bool ScreenRect(Camera cam, int n, out Vector4 rect)
    {
      // The extents start inverted, so the first sphere in front of the camera sets them.
      float left = 2f, bottom = 2f, right = -2f, top = -2f;
      bool hit = false;
      for (int i = 0; i < n; i++)
      {
        var s = active[i];
        Vector3 c = s.origin + s.dir * (s.length * 0.5f);
        // For example, length 10 with radii 1 and 2 gives 5 + 2 * 1.4 = 7.8.
        float reach = s.length * 0.5f + Mathf.Max(s.radius0, s.radius1) * 1.4f;
        Vector3 d = c - cam.transform.position;
        float dist = d.magnitude;
        if (dist <= reach * 1.05f)
        {
          rect = new Vector4(-1f, -1f, 1f, 1f);
          return true;
        }
        if (Vector3.Dot(d, cam.transform.forward) <= 0f)
          continue;

        Vector3 vp = cam.WorldToViewportPoint(c);
        // This is the angular radius of the sphere. For example, reach 5 at distance 10 gives
        // asin(0.5) = 30 degrees. With a 60 degree fieldOfView that makes sy = tan30 / tan30 = 1,
        // which is half the screen height.
        float angle = Mathf.Asin(Mathf.Clamp(reach / dist, 0f, 0.999f));
        float halfFov = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
        float sy = Mathf.Tan(angle) / Mathf.Tan(halfFov);
        // fieldOfView is vertical, so the horizontal extent is scaled down by the aspect ratio.
        float sx = sy / cam.aspect;
        float cx = vp.x * 2f - 1f;
        float cy = vp.y * 2f - 1f;
        left = Mathf.Min(left, cx - sx);
        right = Mathf.Max(right, cx + sx);
        bottom = Mathf.Min(bottom, cy - sy);
        top = Mathf.Max(top, cy + sy);
        hit = true;
      }

      // The vertical range is made symmetric about the centre. For example, bottom 0.2 and top 0.6
      // become -0.6 and 0.6.
      float lower = Mathf.Min(bottom, -top);
      float upper = Mathf.Max(top, -bottom);
      // A little past the sweep on every side.
      rect = new Vector4(
        Mathf.Clamp(left - 0.05f, -1f, 1f), Mathf.Clamp(lower - 0.05f, -1f, 1f),
        Mathf.Clamp(right + 0.05f, -1f, 1f), Mathf.Clamp(upper + 0.05f, -1f, 1f));
      // Also false when every sphere lies off one side: both edges then clamp to the same value.
      return hit && rect.z > rect.x && rect.w > rect.y;
    }

    /// <summary>
    /// Rebuilds this camera's command buffer for the frame; false when nothing of the
    /// haze is on its screen.
    /// </summary>
    bool Build(Camera cam, int n)
    {
      CommandBuffer buffer;
      if (!buffers.TryGetValue(cam, out buffer))
      {
        buffer = new CommandBuffer { name = "RaymarchedPlumeTrails heat haze" };
        cam.AddCommandBuffer(Stage, buffer);
        buffers[cam] = buffer;
      }
      // Cleared before the early return, so a camera that no longer sees any haze draws nothing
      // from the last frame.
      buffer.Clear();

      Vector4 rect;
      if (!ScreenRect(cam, n, out rect))
        return false;

      block.Clear();
      block.SetInt("_HazeCount", n);
      block.SetVector("_HazeRect", rect);
      // Always the full eight-element arrays, so the array size the shader gets never changes with
      // the count.
      block.SetVectorArray("_HazeA", vecA);
      block.SetVectorArray("_HazeB", vecB);
      block.SetVectorArray("_HazeC", vecC);
      block.SetFloat("_HazeAmp", SmokeTuning.HeatHazeAmount);
      block.SetFloat("_HazeScale", SmokeTuning.HeatHazeScale);
      block.SetFloat("_HazeSpeed", SmokeTuning.HeatHazeSpeed);
      block.SetFloat("_HazeTimeNow", Time.time);
      block.SetFloat("_HazeMax", SmokeTuning.HeatHazeMaxShift);
      block.SetMatrix("_HazeCamToWorld", cam.cameraToWorldMatrix);

      buffer.GetTemporaryRT(SrcId, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
      // The screen is copied first because the quad reads the screen image while drawing onto the
      // same target.
      buffer.Blit(BuiltinRenderTextureType.CameraTarget, SrcId);
      buffer.SetGlobalTexture("_HazeSrc", SrcId);

      buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
      buffer.DrawMesh(quad, Matrix4x4.identity, material, 0, 0, block);
      buffer.ReleaseTemporaryRT(SrcId);
      return true;
    }
  }
}
