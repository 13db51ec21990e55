using BepInEx.Configuration;

namespace BetterHammer.BuildMenu
{
    /// <summary>
    /// The build menu's own settings, separate from the hammer's.
    /// </summary>
    internal static class BuildMenuConfig
    {
        private static ConfigEntry<bool> _sections;
        private static ConfigEntry<int> _iconSize;

        /// <summary>
        /// True until Bind runs, so the sections are on by default.
        /// </summary>
        internal static bool Sections => _sections == null || _sections.Value;

        /// <summary>
        /// The factor to show the piece buttons at, from the configured percentage of the game's size.
        /// </summary>
        internal static float IconScale => (_iconSize?.Value ?? 100) / 100f;

        internal static void Bind(ConfigFile config)
        {
            _sections = config.Bind("Build Menu", "Sections", true,
                "Split the build menu's pieces into sections with headers, which you can collapse by " +
                "clicking them. Turn this off to use the game's own menu. Takes effect after a restart.");

            // BepInEx clamps this to 60–140, so IconScale stays within 0.6–1.4; for example, 80
            // gives 0.8. Before Bind runs, IconScale is 1.
            _iconSize = config.Bind("Build Menu", "Icon Size", 100,
                new ConfigDescription(
                    "Size of the piece buttons in the sectioned build menu, as a percentage of the game's. " +
                    "Smaller fits more pieces in each row. Takes effect after a restart.",
                    new AcceptableValueRange<int>(60, 140)));
        }
    }
}
