// Stand-in for the HotReloadKSP mod: loads a new build of a mod's DLL beside the running one and
// hands it the assembly it replaces.
using System;
using System.Reflection;
using System.Runtime.Loader;

namespace HotReloadKSP
{
    public static class HotReload
    {
        /// <summary>
        /// Loads the DLL at path in a load context of its own (the running copy has the same name),
        /// puts it in the running one's place (and folder) in AssemblyLoader.loadedAssemblies and calls its
        /// static OnHotLoad(Assembly old), then swaps the vessels' modules of the old DLL for the new DLL's.
        /// </summary>
        public static void Reload(string path)
        {
            Assembly fresh = new AssemblyLoadContext("HotReload " + DateTime.Now.Ticks).LoadFromAssemblyPath(System.IO.Path.GetFullPath(path));
            string name = fresh.GetName().Name;
            Assembly old = null;
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                if (loaded.name != name) continue;
                old = loaded.assembly;
                loaded.assembly = fresh;
            }
            foreach (Type type in fresh.GetTypes())
            {
                MethodInfo onHotLoad = type.GetMethod("OnHotLoad", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Assembly) }, null);
                if (onHotLoad != null) onHotLoad.Invoke(null, new object[] { old });
            }
            // The game's part: each vessel gets the new DLL's vessel modules in place of the old ones.
            foreach (Vessel vessel in FlightGlobals.Vessels)
            {
                foreach (VesselModule module in vessel.GetComponents<VesselModule>())
                {
                    if (old == null || module.GetType().Assembly != old) continue;
                    Type type = fresh.GetType(module.GetType().FullName);
                    UnityEngine.Object.DestroyImmediate(module);
                    if (type != null) vessel.gameObject.AddComponent(type);
                }
            }
        }
    }
}
