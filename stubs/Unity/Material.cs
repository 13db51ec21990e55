// Stand-in for Unity's Shader, Material, Texture2D and Sprite: plain data holders; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] BuiltIn =
            { "Standard", "Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Alpha Blended", "Hidden/Internal-Colored" };
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            // Only these five names are found here, while Unity finds any shader that is in the
            // build.
            if (System.Array.IndexOf(BuiltIn, name) < 0)
                return null;
            if (!Found.TryGetValue(name, out Shader shader))
                Found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
                Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : Color.white;
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip chain arguments are ignored and no pixel format is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Any array length is kept here, while Unity rejects an array whose length differs from
        /// width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }
}
