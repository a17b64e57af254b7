// Stand-in of the game's network layer for the ChurchGlass mod: ZDO, ZDOMan, ZPackage, ZNetView, ZNetScene, ZNet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>Deterministic string hashes (FNV-1a), the same on every peer and every run.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>The id of a ZDO: the peer that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ (int)ID;
    }
}

/// <summary>Hashed keys of the values kept in a piece's or item's ZDO.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}

/// <summary>
/// The saved state of one networked object: its prefab, pose, owner and values per hashed key.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    internal bool m_destroyed;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    public bool IsValid()
    {
        return !m_destroyed;
    }

    /// <summary>Stores the value; saveZdo plays no part, every value is kept.</summary>
    public void Set(int hash, int value, bool saveZdo = true)
    {
        m_ints[hash] = value;
    }

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
    }

    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
    }

    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    }
}

/// <summary>Every ZDO of the world, made and destroyed here. This peer is the only one.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    // The one peer's id; fixed, so runs repeat exactly.
    private static readonly long s_sessionID = 1001L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed)
        {
            return;
        }
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public List<ZDO> GetAllZDOs()
    {
        return m_objectsByID.Values.ToList();
    }
}

/// <summary>A byte buffer with typed writes and reads, for RPCs and saved data.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg)
    {
        Write(pkg.GetArray());
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        return m_reader.ReadBytes(n);
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(ReadByteArray());
    }

    /// <summary>Everything written, whatever has been read.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_stream.Position = pos;
    }

    internal void WriteParameter(object p)
    {
        switch (p)
        {
            case int i:
                Write(i);
                break;
            case byte[] a:
                Write(a);
                break;
            case ZPackage z:
                Write(z);
                break;
            default: throw new ArgumentException("RPC parameter of unsupported type " + (p?.GetType().Name ?? "null"));
        }
    }

    internal object ReadParameter(Type t)
    {
        if (t == typeof(int))
        {
            return ReadInt();
        }
        if (t == typeof(byte[]))
        {
            return ReadByteArray();
        }
        if (t == typeof(ZPackage))
        {
            return ReadPackage();
        }
        throw new ArgumentException("RPC parameter of unsupported type " + t.Name);
    }
}

/// <summary>
/// The network identity of an object: its ZDO (none for the placement ghost and outside a world)
/// and its RPCs. RPCs are serialized into a ZPackage and read back, then run on the receiving peer;
/// the only peer is this one.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>RPC target meaning every peer, this one included.</summary>
    public const long Everybody = 0L;

    /// <summary>While set, waking views take no ZDO (set while the placement ghost is made).</summary>
    public static bool m_forceDisableInit;

    // The ZDO the next waking view takes, set while ZNetScene re-creates an object from its ZDO.
    internal static ZDO s_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        // An object destroyed while it still holds its ZDO is gone for good; after ResetZDO the
        // ZDO stays and the scene makes the object again.
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.OnViewDestroyed(this, m_zdo);
        }
        m_zdo = null;
    }

    /// <summary>The prefab name: the object's name without the "(Clone)" a copy gets.</summary>
    public string GetPrefabName()
    {
        string n = gameObject.name;
        int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? n.Substring(0, cut) : n).Trim();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    /// <summary>Detaches the ZDO from this object (the object can then go without its ZDO).</summary>
    public void ResetZDO()
    {
        m_zdo = null;
    }

    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadParameter(typeof(T)));
    }

    /// <summary>Calls the RPC on the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>Calls the RPC on one peer, or on every peer with Everybody.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        // A peer that is not this one is not connected: the call goes nowhere.
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID())
        {
            return;
        }
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            pkg.WriteParameter(p);
        }
        pkg.SetPos(0);
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, ZPackage> f))
        {
            f(ZDOMan.GetSessionID(), pkg);
        }
    }
}

/// <summary>
/// The prefabs by name and hash, and the live object of each ZDO. Each frame it makes the object
/// of every ZDO that has none (an object whose view let go of its ZDO comes back this way).
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>Prefabs by name hash; a prefab only in m_prefabs is found there and added.</summary>
    [NonSerialized]
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized]
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        // Prefabs added to the list alone are found too.
        prefab = m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null)
        {
            m_namedPrefabs[hash] = prefab;
        }
        return prefab;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void OnViewDestroyed(ZNetView view, ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view)
        {
            m_instances.Remove(zdo);
        }
        ZDOMan.instance?.DestroyZDO(zdo);
    }

    private void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.IsValid() && FindInstance(zdo) == null)
            {
                CreateObject(zdo);
            }
        }
    }

    /// <summary>Makes the object of a ZDO from its prefab, at its pose; null when the prefab is unknown.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null)
        {
            return null;
        }
        ZNetView.s_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
    }
}

/// <summary>The world to be started. This peer is the only one: it serves its world and joins no other.</summary>
public class ZNet
{
    /// <summary>The world the start menu starts unless it has chosen one itself.</summary>
    public static World s_world;

    /// <summary>Keeps the world to start; the other settings play no part with a single peer.</summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_world = world;
    }

    /// <summary>There is no other host to join, so there is nothing to forget.</summary>
    public static void ResetServerHost()
    {
    }
}

/// <summary>Marks ZDOs of pieces built or changed for free (taking them down gives nothing back).</summary>
public static class CheatUtils
{
    public static void SetCheated(ZDO zdo, bool cheated)
    {
        zdo?.Set(ZDOVars.s_cheated, cheated ? 1 : 0);
    }

    public static bool IsCheated(ZDO zdo)
    {
        return zdo != null && zdo.GetInt(ZDOVars.s_cheated, 0) != 0;
    }
}
