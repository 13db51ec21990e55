// Stand-in for Unity's Canvas, CanvasGroup and Camera: plain holders; a canvas only knows its root canvas.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node is not null; node = node.parent)
                {
                    Canvas canvas = node.GetComponent<Canvas>();
                    if (canvas != null)
                        root = canvas;
                }
                return root;
            }
        }

        /// <summary>
        /// This is empty in this stub; Unity's version brings the layout and geometry of all
        /// canvases up to date.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField]
        public float alpha { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
    }
}
