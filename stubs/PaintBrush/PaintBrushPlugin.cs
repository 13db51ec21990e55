// Stand-in for the optional paint plug-in PaintBrush, which PaintBridge finds by its GUID.
using BepInEx;

namespace PaintBrush
{
    [BepInPlugin("sampleauthor.paintbrush", "PaintBrush", "1.0.0")]
    public class PaintBrushPlugin : BaseUnityPlugin
    {
    }
}
