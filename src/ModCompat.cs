using System;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Checks for other mods that draw the same thing the same way, so the
    /// log can say it. Nothing in another mod is changed from here.
    /// </summary>
    public static class ModCompat
    {
        /// <summary>
        /// Keeps the Avalanche message to one log line per game session.
        /// </summary>
        private static bool avalancheLogged;
        // -1: not looked for yet, 0: not installed, 1: found.
        private static int groundBlastFx = -1;

        /// <summary>Logs once that Avalanche Plumes effects were found.</summary>
        public static void NoteAvalanche()
        {
            if (avalancheLogged) return;
            avalancheLogged = true;
            Debug.Log("[PlumeTrails] Avalanche Plumes effects found: motors with a SolidSmoke effect leave the solid-motor trail; their particle smoke is hidden while the trail is on, the Waterfall flames stay");
        }

        /// <summary>Is GroundBlastFx installed (it draws launch-pad steam too).</summary>
        public static bool GroundBlastFxPresent
        {
            get
            {
                if (groundBlastFx < 0)
                {
                    // Set before the scan, so the scan and the advice happen once per session.
                    groundBlastFx = 0;
                    foreach (AssemblyLoader.LoadedAssembly assembly in AssemblyLoader.loadedAssemblies)
                    {
                        // Prefix match, ignoring case, on each loaded assembly's name.
                        if (assembly != null && assembly.name != null && assembly.name.StartsWith("GroundBlastFx", StringComparison.OrdinalIgnoreCase)) { groundBlastFx = 1; break; }
                    }
                    if (groundBlastFx == 1)
                    {
                        Debug.Log("[PlumeTrails] GroundBlastFx is installed: both mods draw launch-pad steam. In GroundBlastFx turn off \"Pad steam\" (enablePadSteam) or switch off \"GPU pad cloud\" in our Effects tab, so that only one of them draws it. Nothing of GroundBlastFx is changed by this mod.");
                    }
                }
                return groundBlastFx == 1;
            }
        }
    }
}
