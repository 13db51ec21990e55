// Stand-in for Unity's UnityEngine.Rendering enums used by meshes and renderers.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt32 = 1
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
