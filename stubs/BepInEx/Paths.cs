// Stand-in for BepInEx's Paths: the folder the config files go in, set by the host.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}
