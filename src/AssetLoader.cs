using System.IO;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// The mod's start: loads the shader bundle, the saved tuning and hooks the scene change.
    /// Started once when the game loads, and again by a DLL reload.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class AssetLoader : MonoBehaviour
    {
        public const string TrailShaderName = "RaymarchedPlumeTrails/Trail";
        public const string PlumeCoreShaderName = "RaymarchedPlumeTrails/PlumeCore";
        public const string HeatHazeShaderName = "RaymarchedPlumeTrails/HeatHaze";
        public const string CompositeShaderName = "RaymarchedPlumeTrails/Composite";
        public const string NoiseShaderName = "RaymarchedPlumeTrails/Noise";

        static bool hooked;

        /// <summary>The folder the mod's DLL was loaded from; null when it is not known.</summary>
        public static string AssemblyDirectory()
        {
            // The game's record of the DLL comes first: a reloaded DLL takes the place of the one it replaces.
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
                if (loaded.assembly == typeof(AssetLoader).Assembly && !string.IsNullOrEmpty(loaded.path))
                    return Path.GetDirectoryName(loaded.path);
            string location = typeof(AssetLoader).Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        }

        /// <summary>The shader bundle, in the Shaders folder next to the DLL's folder.</summary>
        public static string BundlePath()
        {
            string folder = AssemblyDirectory();
            if (folder == null)
                return null;
            return Path.Combine(Path.Combine(Path.GetDirectoryName(folder), "Shaders"), "plumetrails.bundle");
        }

        void Awake()
        {
            if (CapsuleTrail.TrailShader == null)
                LoadShaders();
            ShaderCache.CreateNoise();
            SmokeTuningConfig.Load();
            if (!hooked)
            {
                CapsuleTrail.HookSceneChange();
                hooked = true;
            }
            Destroy(gameObject);
        }

        static void LoadShaders()
        {
            string path = BundlePath();
            AssetBundle bundle = path != null && File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (bundle == null)
            {
                Debug.LogError("[PlumeTrails] shader bundle not found or unreadable at " + (path ?? "(unknown folder)") + ": the smoke is off");
                return;
            }
            Shader[] shaders = bundle.LoadAllAssets<Shader>();
            CapsuleTrail.TrailShader = Pick(shaders, TrailShaderName);
            ShaderCache.PlumeCoreShader = Pick(shaders, PlumeCoreShaderName);
            ShaderCache.HeatHazeShader = Pick(shaders, HeatHazeShaderName);
            ShaderCache.CompositeShader = Pick(shaders, CompositeShaderName);
            ShaderCache.NoiseShader = Pick(shaders, NoiseShaderName);
            // The loaded shaders stay; the bundle file is let go, so a reload can open it again.
            bundle.Unload(false);
            Debug.Log("[PlumeTrails] " + shaders.Length + " shaders loaded from " + path);
        }

        static Shader Pick(Shader[] shaders, string name)
        {
            foreach (Shader shader in shaders)
                if (shader != null && shader.name == name)
                    return shader;
            Debug.LogError("[PlumeTrails] shader " + name + " is missing from the bundle");
            return null;
        }
    }
}
