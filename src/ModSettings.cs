namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// A small stable surface for other mods and tools: this mod's name,
    /// whether it is on, and its version.
    /// </summary>
    public static class ModSettings
    {
        /// <summary>
        /// Being const, the value is copied into other assemblies when they compile against it.
        /// </summary>
        public const string DisplayName = "Raymarched Plume Trails";

        /// <summary>Is the mod drawing the raymarched smoke and trails.</summary>
        public static bool Enabled
        {
            // No state of its own: it reads and writes SmokeTuning.ModEnabled.
            get { return SmokeTuning.ModEnabled; }
            set { SmokeTuning.ModEnabled = value; }
        }

        /// <summary>The assembly version, in three parts.</summary>
        public static readonly string Version = typeof(ModSettings).Assembly.GetName().Version.ToString(3);
    }
}
