// Stand-in for BepInEx's PluginInfo: a loaded plug-in's metadata and instance.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}
