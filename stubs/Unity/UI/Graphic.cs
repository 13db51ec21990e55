// Stand-in for Unity UI's Graphic and Image: colour, material, sprite and raycast flag as plain data; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        [field: SerializeField]
        public Color color { get; set; } = Color.white;
        [field: SerializeField]
        public bool raycastTarget { get; set; } = true;
        [field: SerializeField]
        public Material material { get; set; }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
        }

        [field: SerializeField]
        public Sprite sprite { get; set; }
        [field: SerializeField]
        public Type type { get; set; }
        [field: SerializeField]
        public bool preserveAspect { get; set; }
    }
}
