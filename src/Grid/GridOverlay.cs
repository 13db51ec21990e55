using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterHammer.Grid
{
    /// <summary>
    /// Draws a grid of lines around the aim point while building, so it's easy to see where 1m and 2m
    /// snapping will put a piece. It uses one mesh, redrawn only when the aim moves a fair way (or the
    /// grid size / plane changes), and that fades out towards its edge.
    /// </summary>
    internal sealed class GridOverlay
    {
        // --- Configurable appearance ---
        private static ConfigEntry<float> _radius;
        /// <summary>
        /// Read on every access, so a config change shows on the next rebuild. Show does not
        /// compare these values, so nothing redraws until the aim, size or plane triggers a
        /// rebuild.
        /// </summary>
        private static ConfigEntry<float> _fadeStart;
        private static ConfigEntry<float> _rebuildDistance;
        private static ConfigEntry<float> _lift;
        private static ConfigEntry<float> _segmentLength;
        private static ConfigEntry<float> _gridLineWidth;
        private static ConfigEntry<float> _minorLineScale;
        private static ConfigEntry<float> _chunkLineWidth;
        private static ConfigEntry<float> _chunkLineLift;
        private static ConfigEntry<Color> _lineColor;
        private static ConfigEntry<Color> _chunkLineColor;
        private static ConfigEntry<float> _chunkCentreLineWidth;
        private static ConfigEntry<Color> _chunkCentreLineColor;

        private static float Radius { get { return _radius.Value; } }
        // Distance in metres from the grid centre where fading starts. Kept below _radius so the fade
        // still has some room even if the two are set close to each other.
        private static float FadeStart { get { return Mathf.Min(_fadeStart.Value, Radius - 0.01f); } }
        private static float RebuildDistance { get { return _rebuildDistance.Value; } }
        private static float Lift { get { return _lift.Value; } }
        private static float SegmentLength { get { return _segmentLength.Value; } }
        private static float GridLineWidth { get { return _gridLineWidth.Value; } }
        // The lines on the smaller interval, thinner than the 2m grid lines so the two are easy
        // to tell apart at a glance.
        private static float MinorLineWidth { get { return GridLineWidth * _minorLineScale.Value; } }
        private static float ChunkLineWidth { get { return _chunkLineWidth.Value; } }
        private static float ChunkLineLift { get { return _chunkLineLift.Value; } }
        private static Color LineColor { get { return _lineColor.Value; } }
        private static Color ChunkLineColor { get { return _chunkLineColor.Value; } }
        private static float ChunkCentreLineWidth { get { return _chunkCentreLineWidth.Value; } }
        private static Color ChunkCentreLineColor { get { return _chunkCentreLineColor.Value; } }

        public static void BindConfig(ConfigFile config)
        {
            _radius = config.Bind("Grid Appearance", "Radius", 8f,
                new ConfigDescription("Half-extent in metres of the drawn grid around the aim point.",
                    new AcceptableValueRange<float>(2f, 32f)));
            _fadeStart = config.Bind("Grid Appearance", "Fade Start", 4f,
                new ConfigDescription("Distance in metres from the grid centre where lines start to fade out (kept below Radius).",
                    new AcceptableValueRange<float>(0f, 32f)));
            _rebuildDistance = config.Bind("Grid Appearance", "Rebuild Distance", 2f,
                new ConfigDescription("How far in metres the aim point can move from the grid centre before the grid is redrawn.",
                    new AcceptableValueRange<float>(0.25f, 16f)));
            _lift = config.Bind("Grid Appearance", "Lift", 0.12f,
                new ConfigDescription("Height in metres above the surface, keeps lines clear of grass and z-fighting.", new AcceptableValueRange<float>(0f, 1f)));
            _segmentLength = config.Bind("Grid Appearance", "Segment Length", 0.5f,
                new ConfigDescription("Line subdivision in metres so lines can follow terrain. Smaller is smoother but heavier.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            _gridLineWidth = config.Bind("Grid Appearance", "Line Width", 0.06f,
                new ConfigDescription("Width in metres of the grid lines at 2m intervals.", new AcceptableValueRange<float>(0.01f, 1f)));
            _minorLineScale = config.Bind("Grid Appearance", "Minor Line Width Scale", 0.5f,
                new ConfigDescription("Width of the grid lines between the 2m lines, as a fraction of Line Width. Set to 1 to draw every line the same thickness.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            _chunkLineWidth = config.Bind("Grid Appearance", "Chunk Line Width", 0.2f,
                new ConfigDescription("Width in metres of the thick lines drawn on world chunk (zone) borders.",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            _chunkLineLift = config.Bind("Grid Appearance", "Chunk Line Lift", 0.13f,
                new ConfigDescription("Height in metres above the surface of chunk border lines; keep slightly above Lift so they draw on top.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _chunkCentreLineWidth = config.Bind("Grid Appearance", "Chunk Centre Line Width", 0.12f,
                new ConfigDescription("Width in metres of the lines drawn through the centre of each world chunk (zone).",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            _chunkCentreLineColor = config.Bind("Grid Appearance", "Chunk Centre Line Color", new Color(0.1f, 1f, 0.4f, 0.75f),
                "Colour (including alpha) of the lines through the centre of each world chunk.");
            _lineColor = config.Bind("Grid Appearance", "Line Color", new Color(1f, 1f, 1f, 0.3f),
                "Colour (including alpha) of the regular grid lines.");
            _chunkLineColor = config.Bind("Grid Appearance", "Chunk Line Color", new Color(1f, 0.1f, 0.1f, 0.75f),
                "Colour (including alpha) of the world chunk border lines.");
        }
        /// <summary>
        /// LineWidthAt gives the full width to lines on multiples of this; every other line gets
        /// the minor width.
        /// </summary>
        private const float MajorInterval = 2f;

        private GameObject _object;
        private Mesh _mesh;
        private Material _material;
        /// <summary>
        /// False until the first Rebuild. Show then always rebuilds, whatever the cached values
        /// hold.
        /// </summary>
        private bool _hasMesh;
        private bool _warned;

        private float _builtSize;
        private Vector2 _builtCenter;
        private GridPlane _builtPlane;
        /// <summary>
        /// These record what the current mesh was built for, so Show can tell whether it is still
        /// valid.
        /// </summary>
        private float _builtSign;
        private float _builtNormalValue;

        /// <summary>Shows the grid centred on the aim point, drawn on the given plane.</summary>
        public void Show(Vector3 aim, float size, GridPlane plane, float sign)
        {
            if (!EnsureObject())
                return;

            Vector2 aimOnPlane = ToPlane(plane, aim);
            float normal = NormalCoord(plane, aim);

            // Snap the centre to the grid size, whatever plane the grid is drawn on.
            var snap = new Vector2(Mathf.Round(aimOnPlane.x / size) * size, Mathf.Round(aimOnPlane.y / size) * size);

            // Terrain grids take their height per vertex, so only walls and flat planes rebuild
            // when their fixed coordinate moves by more than 1cm. The distance is measured from
            // the raw aim to the snapped centre last built.
            bool rebuild = !_hasMesh || !Mathf.Approximately(size, _builtSize) || plane != _builtPlane || sign != _builtSign
                           || (plane != GridPlane.Terrain && Mathf.Abs(normal - _builtNormalValue) > 0.01f)
                           || (aimOnPlane - _builtCenter).magnitude > RebuildDistance;
            if (rebuild)
                Rebuild(snap, size, plane, sign, normal);

            // Re-enabled on every call, because Hide may have switched it off.
            _object.SetActive(true);
        }

        public void Hide()
        {
            if (_object != null && _object.activeSelf)
                _object.SetActive(false);
        }

        public void Destroy()
        {
            if (_object != null)
                Object.Destroy(_object);
            if (_mesh != null)
                Object.Destroy(_mesh);
            if (_material != null)
                Object.Destroy(_material);
            _object = null;
            _mesh = null;
            _material = null;
            _hasMesh = false;
        }

        /// <summary>
        /// Creates the object and mesh once and reuses them afterwards. Returns false, and Show
        /// draws nothing, when no shader can be found.
        /// </summary>
        private bool EnsureObject()
        {
            if (_object != null)
                return true;

            // Tried in order, and the first one found is used.
            Shader shader = Shader.Find("Sprites/Default")
                            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                            ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                // The warning is logged once per overlay, but the lookup is retried on every Show.
                if (!_warned)
                    Debug.LogWarning("BetterHammer: no usable shader found for the build grid overlay.");
                _warned = true;
                return false;
            }

            // 32-bit indices, because large settings pass the 16-bit limit. With Radius 32, size 1
            // and Segment Length 0.1 there are 130 ribbons of 1282 vertices each, about 166,660 in
            // total.
            _mesh = new Mesh { name = "BetterHammer_Grid", indexFormat = IndexFormat.UInt32 };
            // The same mesh is refilled every time the aim moves far enough.
            _mesh.MarkDynamic();

            _object = new GameObject("BetterHammer_Grid");
            // The object outlives scene loads and stays until Destroy is called.
            Object.DontDestroyOnLoad(_object);

            var filter = _object.AddComponent<MeshFilter>();
            filter.sharedMesh = _mesh;

            var renderer = _object.AddComponent<MeshRenderer>();
            _material = new Material(shader);
            // Two materials so the regular grid and the chunk borders can be drawn as separate
            // submeshes, each with its own flat colour set as vertex colours (no gradient).
            renderer.sharedMaterials = new[] { _material, _material };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Hidden until the first Show.
            _object.SetActive(false);
            return true;
        }

        /// <summary>
        /// Maps a world point to the plane's two in-plane coordinates. ToWorld must stay its exact
        /// inverse.
        /// </summary>
        private static Vector2 ToPlane(GridPlane plane, Vector3 p)
        {
            switch (plane)
            {
                case GridPlane.WallX: return new Vector2(p.z, p.y);
                case GridPlane.WallZ: return new Vector2(p.x, p.y);
                default: return new Vector2(p.x, p.z);
            }
        }

        // The world coordinate along the plane's normal, i.e. the one the plane holds fixed.
        private static float NormalCoord(GridPlane plane, Vector3 p)
        {
            switch (plane)
            {
                case GridPlane.WallX: return p.x;
                case GridPlane.WallZ: return p.z;
                default: return p.y;
            }
        }

        /// <summary>
        /// Inverse of ToPlane. `normal` fills the coordinate the plane holds fixed.
        /// </summary>
        private static Vector3 ToWorld(GridPlane plane, float a, float b, float normal)
        {
            switch (plane)
            {
                case GridPlane.WallX: return new Vector3(normal, b, a);
                case GridPlane.WallZ: return new Vector3(a, b, normal);
                default: return new Vector3(a, normal, b);
            }
        }

        // Lines on the MajorInterval spacing get the full width, the ones between them the minor width.
        private static float LineWidthAt(float coordinate)
        {
            // For example, 4 gives |4 - 2*2| = 0, so it is a major line. 3 gives |3 - 2*2| = 1, so
            // it is minor. The 0.001 tolerance absorbs float error from adding the centre and the
            // offset.
            return Mathf.Abs(coordinate - Mathf.Round(coordinate / MajorInterval) * MajorInterval) < 0.001f ? GridLineWidth : MinorLineWidth;
        }

        private void Rebuild(Vector2 center, float size, GridPlane plane, float sign, float normalValue)
        {
            // For example, Radius 8 and size 1 give 8 lines each side of the centre, 17 per axis.
            // Segment Length 0.3 gives ceil(53.3) = 54 segments with a step of about 0.296, so the
            // segments span exactly 2 * Radius.
            int halfLines = Mathf.FloorToInt(Radius / size);
            int segments = Mathf.CeilToInt(2f * Radius / SegmentLength);
            float segmentStep = 2f * Radius / segments;

            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var grid = new List<int>();
            var chunks = new List<int>();

            // Axis 0 lines hold the first plane coordinate constant and axis 1 lines hold the
            // second. Each one runs across the full extent of the other axis.
            for (int i = -halfLines; i <= halfLines; i++)
            {
                float offset = i * size;
                // Each line uses its own width: the wider MajorInterval lines and the narrower
                // filler lines between them read as two different intervals without a gradient.
                AddRibbon(plane, sign, normalValue, 0, center.x + offset, center.y, offset, LineWidthAt(center.x + offset), Lift, LineColor, segments, segmentStep, vertices, colors, grid);
                AddRibbon(plane, sign, normalValue, 1, center.y + offset, center.x, offset, LineWidthAt(center.y + offset), Lift, LineColor, segments, segmentStep, vertices, colors, grid);
            }

            // Written to their own index list, so they become submesh 1 on top of the grid in
            // submesh 0.
            AddChunkLines(plane, sign, normalValue, center, segments, segmentStep, vertices, colors, chunks);

            // Cleared first, so old indices never point past a vertex list that has become
            // shorter.
            _mesh.Clear();
            _mesh.subMeshCount = 2;
            _mesh.SetVertices(vertices);
            _mesh.SetColors(colors);
            _mesh.SetIndices(grid, MeshTopology.Triangles, 0, true, 0);
            _mesh.SetIndices(chunks, MeshTopology.Triangles, 1, true, 0);
            _mesh.RecalculateBounds();

            // Recorded only after the mesh is filled. Show compares its next call against these
            // values.
            _hasMesh = true;
            _builtSize = size;
            _builtCenter = center;
            _builtPlane = plane;
            _builtSign = sign;
            _builtNormalValue = normalValue;
        }

        // World chunks (zones) are 64m square. Draw thick lines on any chunk borders and chunk centres
        // that fall inside the grid radius, so the player can see exactly where a chunk - and
        // therefore any limit that applies to it - begins and ends.
        private static void AddChunkLines(GridPlane plane, float sign, float normalValue, Vector2 center, int segments, float step, List<Vector3> vertices, List<Color> colors, List<int> indices)
        {
            // Flat planes get lines along both axes; a wall only along its horizontal axis.
            int axisCount = (plane == GridPlane.Terrain || plane == GridPlane.Floor || plane == GridPlane.Ceiling) ? 2 : 1;
            for (int axis = 0; axis < axisCount; axis++)
            {
                float along = axis == 0 ? center.x : center.y;
                float across = axis == 0 ? center.y : center.x;

                // Borders lie halfway between chunk centres, the centre lines on multiples of 64m.
                AddZoneLines(plane, sign, normalValue, axis, 32f, along, across, ChunkLineWidth, ChunkLineColor, segments, step, vertices, colors, indices);
                AddZoneLines(plane, sign, normalValue, axis, 0f, along, across, ChunkCentreLineWidth, ChunkCentreLineColor, segments, step, vertices, colors, indices);
            }
        }

        // Lines at `offset` from every chunk (in metres) along a single axis, across the grid extent.
        private static void AddZoneLines(GridPlane plane, float sign, float normalValue, int axis, float offset, float centerAlong, float centerAcross, float width, Color color, int segments, float step, List<Vector3> vertices, List<Color> colors, List<int> indices)
        {
            // Covers every line whose position lies within Radius of the centre. For example, a
            // centre of 100, Radius 8 and offset 32 give ceil(60/64) = 1 and floor(76/64) = 1, so
            // there is one line at 96. If first is greater than last, nothing is drawn.
            int firstZone = Mathf.CeilToInt((centerAlong - Radius - offset) / 64f);
            int lastZone = Mathf.FloorToInt((centerAlong + Radius - offset) / 64f);
            for (int z = firstZone; z <= lastZone; z++)
            {
                float line = z * 64f + offset;
                // The offset from the grid centre feeds the fade, so chunk lines fade out in step
                // with the grid.
                AddRibbon(plane, sign, normalValue, axis, line, centerAcross, line - centerAlong, width, ChunkLineLift, color, segments, step, vertices, colors, indices);
            }
        }

        // `lineOffset` is how far this line is from the grid centre along its own axis; the line's
        // actual surface height still comes from the real terrain, not from this.
        private static void AddRibbon(GridPlane plane, float sign, float normalValue, int axis, float line, float centerAcross, float lineOffset, float width, float lift, Color baseColor, int segments, float step, List<Vector3> vertices, List<Color> colors, List<int> indices)
        {
            float half = width / 2f;
            // Indices below are counted from this ribbon's first vertex in the shared list.
            int firstVertex = vertices.Count;

            for (int i = 0; i <= segments; i++)
            {
                // Runs from -Radius at i = 0 to +Radius at i = segments.
                float along = -Radius + i * step;
                // How far this point is from the grid centre in a straight line (in 2D) - this drives
                // the fade-out, so the grid only thins out as it gets further from the centre in any
                // direction.
                float distance = Mathf.Sqrt(lineOffset * lineOffset + along * along);
                // Alpha is full inside FadeStart and zero at Radius and beyond, including the
                // corners. For example, with Radius 8 and Fade Start 4, a point 6m out gets 1 -
                // 2/4 = 0.5. FadeStart stays at least 0.01 below Radius, so the divisor is never
                // zero.
                float fade = Mathf.Clamp01(1f - (distance - FadeStart) / (Radius - FadeStart));
                var color = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * fade);

                // Side -1 and then side +1, each half a width from the line. The triangle indices
                // below rely on this order.
                for (int side = -1; side <= 1; side += 2)
                {
                    float lineCoord = line + side * half;
                    float alongCoord = centerAcross + along;
                    float x = axis == 0 ? lineCoord : alongCoord;
                    float y = axis == 0 ? alongCoord : lineCoord;
                    // `normalValue` is the plane's fixed coordinate (e.g. a wall's X coordinate) -
                    // the terrain plane has nothing fixed there, so it comes from the real terrain
                    // instead. Lifted along `sign` so the lines sit on the visible side of the surface.
                    float normal = plane == GridPlane.Terrain ? GroundHeight(x, y) : normalValue;
                    vertices.Add(ToWorld(plane, x, y, normal + sign * lift));
                    colors.Add(color);
                }

                if (i > 0)
                {
                    // `a` and `a+1` are the previous step's pair and `a+2` and `a+3` this step's
                    // pair, giving two triangles per quad.
                    int a = firstVertex + (i - 1) * 2;
                    indices.Add(a); indices.Add(a + 1); indices.Add(a + 2);
                    indices.Add(a + 1); indices.Add(a + 3); indices.Add(a + 2);
                }
            }
        }

        /// <summary>
        /// Returns 0 when there is no ZoneSystem instance.
        /// </summary>
        private static float GroundHeight(float x, float z)
        {
            if (ZoneSystem.instance == null)
                return 0f;
            return ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));
        }
    }
}
