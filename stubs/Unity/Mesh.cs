// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer: the mesh keeps what is set on it; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Color[] _colors = new Color[0];
        private readonly List<int[]> _indices = new List<int[]> { new int[0] };

        /// <summary>
        /// The index format is only stored here, while Unity also limits a mesh with 16-bit indices
        /// to 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices => (Vector3[])_vertices.Clone();
        public Color[] colors => (Color[])_colors.Clone();

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                while (_indices.Count < value)
                    _indices.Add(new int[0]);
                if (_indices.Count > value)
                    _indices.RemoveRange(value, _indices.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();

        /// <summary>
        /// Any number of colours is kept here, while Unity rejects a colour array whose length
        /// differs from the vertex count.
        /// </summary>
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();

        /// <summary>
        /// The topology is ignored, and indices are not checked against the vertex count, which
        /// Unity does.
        /// </summary>
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            _indices[submesh] = indices.ConvertAll(index => index + baseVertex).ToArray();
            if (calculateBounds)
                RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _colors = new Color[0];
            for (int i = 0; i < _indices.Count; i++)
                _indices[i] = new int[0];
        }

        public void MarkDynamic()
        {
        }
    }

    public enum MeshTopology
    {
        Triangles = 0,
    }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material _instance;

        [field: SerializeField]
        public bool enabled { get; set; } = true;
        [field: SerializeField]
        public Material[] sharedMaterials { get; set; } = new Material[0];
        [field: SerializeField]
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField]
        public bool receiveShadows { get; set; } = true;

        // As in Unity, the first read makes this renderer its own copy of its first material.
        public Material material
        {
            get
            {
                if (_instance == null && sharedMaterials.Length > 0 && sharedMaterials[0] != null)
                {
                    _instance = new Material(sharedMaterials[0]);
                    var materials = (Material[])sharedMaterials.Clone();
                    materials[0] = _instance;
                    sharedMaterials = materials;
                }
                return _instance;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }
}
