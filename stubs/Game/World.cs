// Stand-in for the game's world services: ZoneSystem (ground height, world keys), GlobalKeys, Game and the
// player's profile, Location and PrivateArea (build limits; none are placed in this world), Heightmap,
// TerrainOp, EffectList (sounds and particles: nothing is played) and MaterialMan (per-object material
// values, such as highlights, kept as data).
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
    NoWorkbench
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    // Where a ray straight down meets the terrain.
    public float GetGroundHeight(Vector3 p)
    {
        var top = new Vector3(p.x, 1000f, p.z);
        return Physics.Raycast(top, Vector3.down, out RaycastHit hit, 2000f, LayerMask.GetMask("terrain")) ? hit.point.y : p.y;
    }
}

public class Heightmap : MonoBehaviour
{
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public static int m_worldLevel;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile(12345678L);

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        return s_allLocations.Exists(location => location.m_noBuild && Vector3.Distance(location.transform.position, point) < location.m_exteriorRadius);
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;

    /// <summary>
    /// In this stub flash and wardCheck are ignored, and a point inside any area's radius is
    /// refused no matter who asks. The game's PrivateArea lets players permitted on an enabled ward
    /// through, and can flash the ward that refuses.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return !m_allAreas.Exists(area => Vector3.Distance(area.transform.position, point) < area.m_radius + radius);
    }
}

public class TerrainOp
{
    public static bool m_forceDisableTerrainOps;
}

[System.Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        return new GameObject[0];
    }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>(ReferenceEqualityComparer.Instance);

    private void Awake() => instance = this;

    /// <summary>
    /// In this stub updateChildren is ignored, and the value is only stored under the object and
    /// its name id. The game's MaterialMan also applies the value to the object's renderers.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool updateChildren = true)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            m_values[go] = values = new Dictionary<int, Color>();
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values.Remove(nameID);
        }
    }

    internal bool HasValue(GameObject go, int nameID) => m_values.TryGetValue(go, out Dictionary<int, Color> values) && values.ContainsKey(nameID);
}
