// Stand-in for the game's ZNetView (an object's link to its ZDO) and ZNetScene (the prefabs by name and
// the live networked objects by ZDO id; pieces far from the player are unloaded and made again from their
// ZDO when the player comes near).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    private ZDO m_zdo;

    // Takes the ZDO handed over for it, or makes a new one; ghosts and previews get none.
    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null)
        {
            return;
        }
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo == null)
            {
                Debug.LogWarning("ZNetView " + name + " expected an init ZDO");
                return;
            }
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public ZDO GetZDO() => m_zdo;

    public void ResetZDO() => m_zdo = null;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    private const float ActiveRange = 128f;

    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        foreach (ZNetView view in Instances())
        {
            // Only objects carrying a Piece are unloaded and made again here; the game's ZNetScene
            // does this for its networked objects in general, not just pieces.
            if (view.GetComponent<Piece>() != null && !Near(view.GetZDO(), player))
            {
                m_instances.Remove(view.GetZDO().m_uid);
                view.ResetZDO();
                Object.Destroy(view.gameObject);
            }
        }
        foreach (ZDO zdo in ZDOMan.instance.All())
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab != null && prefab.GetComponent<Piece>() != null && !m_instances.ContainsKey(zdo.m_uid) && Near(zdo, player))
            {
                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = zdo;
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                ZNetView.m_useInitZDO = false;
            }
        }
    }

    /// <summary>
    /// The game keeps objects loaded by zones around the player's zone; this stub uses a flat
    /// circle of ActiveRange units around the player instead, ignoring height.
    /// </summary>
    private static bool Near(ZDO zdo, Player player)
    {
        Vector3 offset = zdo.GetPosition() - player.transform.position;
        return new Vector2(offset.x, offset.z).magnitude <= ActiveRange;
    }

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView known) && ReferenceEquals(known, view))
        {
            m_instances.Remove(zdo.m_uid);
        }
    }

    // The live objects in the order they were made.
    internal List<ZNetView> Instances() => m_instances.OrderBy(pair => pair.Key.ID).Select(pair => pair.Value).Where(view => view != null).ToList();

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    // Ends the object and, when this session owns it, its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo.m_uid);
            if (zdo.IsValid())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }
}
