using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
  /// <summary>
  /// Lets the DLL be replaced without restarting the game. Needs the mod
  /// HotReloadKSP: it unloads and reloads one DLL.
  /// </summary>
  internal static class HotReloadSupport
  {
    const string DllName = "RaymarchedPlumeTrails.dll";

    /// <summary>
    /// Asks HotReloadKSP to load the DLL waiting in PluginData/HotReload, one frame later.
    /// </summary>
    internal static void Request()
    {
      try
      {
        Type hotReloadType = null;
        // If several loaded assemblies carry that name, the last one wins.
        foreach (var loaded in AssemblyLoader.loadedAssemblies)
          if (loaded.name == "HotReloadKSP")
            hotReloadType = loaded.assembly.GetType("HotReloadKSP.HotReload");
        var reload = hotReloadType == null ? null :
          hotReloadType.GetMethod("Reload", new[] { typeof(string) });
        if (reload == null)
        {
          Say("DLL reload needs the mod HotReloadKSP, it is not installed");
          return;
        }

        var folder = AssetLoader.AssemblyDirectory();
        if (folder == null)
        {
          Say("DLL reload FAILED: the folder of the mod is unknown");
          return;
        }
        // The mod folder is taken as the parent of the DLL's folder, for example .../Mod/Plugins
        // becomes .../Mod.
        var modFolder = Path.GetDirectoryName(folder);
        // The DLL is expected at <mod>/PluginData/HotReload/RaymarchedPlumeTrails.dll.
        var dll = Path.Combine(Path.Combine(modFolder, "PluginData"), Path.Combine("HotReload", DllName));
        if (!File.Exists(dll))
        {
          Say("no new DLL to load (expected PluginData/HotReload/" + DllName + " in the mod folder)");
          return;
        }

        // Runs on a game object this DLL does not own, so the DestroyImmediate calls in Shutdown
        // do not stop the coroutine.
        HighLogic.fetch.StartCoroutine(NextFrame(reload, dll));
      }
      catch (Exception e)
      {
        Debug.LogError("[PlumeTrails] DLL reload: " + e);
        Say("DLL reload FAILED: " + e.Message);
      }
    }

    static IEnumerator NextFrame(MethodInfo reload, string dll)
    {
      // One frame, so nothing of this call is still running inside the DLL that is
      // about to be unloaded.
      yield return null;
      try
      {
        // Errors thrown inside Reload arrive wrapped by reflection, so the full exception goes to
        // the log.
        reload.Invoke(null, new object[] { dll });
      }
      catch (Exception e)
      {
        Debug.LogError("[PlumeTrails] DLL reload: " + e);
        Say("DLL reload FAILED - restart the game (see the log)");
      }
    }

    static void Say(string text)
    {
      Debug.Log("[PlumeTrails] " + text);
      ScreenMessages.PostScreenMessage("Plume Trails: " + text, 6f, ScreenMessageStyle.UPPER_LEFT);
    }

    /// <summary>
    /// Called in the new DLL with the assembly it replaces: the old one is shut down by
    /// its own Shutdown, then this one's modules are started.
    /// </summary>
    static void OnHotLoad(Assembly oldAssembly)
    {
      if (oldAssembly == null)
        return;
      // Finds this same class by name in the old assembly. Shutdown is private, so the lookup
      // needs NonPublic.
      var type = oldAssembly.GetType(typeof(HotReloadSupport).FullName);
      var shutdown = type == null ? null : type.GetMethod("Shutdown",
        BindingFlags.NonPublic | BindingFlags.Static);
      if (shutdown == null)
      {
        Say("DLL reload FAILED: the running DLL cannot shut itself down - restart the game");
        return;
      }
      // The old DLL is shut down before the new modules start, so the two never run side by side.
      shutdown.Invoke(null, null);
      StartModules();
      var version = Assembly.GetExecutingAssembly().GetCustomAttributes(
        typeof(AssemblyInformationalVersionAttribute), false);
      Say("DLL reloaded" + (version.Length > 0 ? ", " + ((AssemblyInformationalVersionAttribute)version[0]).InformationalVersion : ""));
    }

    /// <summary>
    /// What a replaced DLL has to take down by itself.
    /// </summary>
    static void Shutdown()
    {
      // Nothing here may throw - each step is its own.
      Step("settings", SmokeTuningConfig.Save);
      Step("trail", CapsuleTrail.Shutdown);

      var mine = Assembly.GetExecutingAssembly();
      // This also returns prefabs and inactive objects, hence the scene check below.
      foreach (var module in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
      {
        // Shutdown runs inside the old assembly, so this only matches the old DLL's objects.
        if (module == null || module.GetType().Assembly != mine)
          continue;
        // Vessel, part and scenario modules are left to the game.
        if (module is VesselModule || module is PartModule || module is ScenarioModule)
          continue;
        if (!module.gameObject.scene.IsValid())
          continue; // prefab, not running
        // An object that holds only this DLL's modules goes with them; on another's object (a
        // camera) only the module goes.
        UnityEngine.Object gone = Array.TrueForAll(module.GetComponents<Component>(),
          c => c is Transform || c.GetType().Assembly == mine) ? module.gameObject : (UnityEngine.Object)module;
        // Immediate destruction, so they are gone before StartModules runs in the same call.
        Step(module.GetType().Name, () => UnityEngine.Object.DestroyImmediate(gone));
      }

      Step("Waterfall lights", WaterfallBridge.RestoreLights);
      Step("shadow maps", TrailShadowMaps.Release);
      Step("noise", () =>
      {
        if (ShaderCache.NoiseTexture != null)
          ShaderCache.NoiseTexture.Release();
        if (ShaderCache.WorleyTexture != null)
          ShaderCache.WorleyTexture.Release();
      });
    }

    static void Step(string what, Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        Debug.LogError("[PlumeTrails] DLL reload, shutting down " + what + ": " + e);
      }
    }

    /// <summary>
    /// Starts what a fresh load starts: the asset loader, and in flight every
    /// KSPAddon that starts in flight.
    /// </summary>
    static void StartModules()
    {
      new GameObject("AssetLoader").AddComponent<AssetLoader>();
      if (!HighLogic.LoadedSceneIsFlight)
        return;
      foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
      {
        var attrs = type.GetCustomAttributes(typeof(KSPAddon), false);
        // Only the first KSPAddon attribute is checked, and only Flight startup counts.
        if (attrs.Length == 0 || ((KSPAddon)attrs[0]).startup != KSPAddon.Startup.Flight)
          continue;
        new GameObject(type.Name).AddComponent(type);
      }
    }
  }
}
