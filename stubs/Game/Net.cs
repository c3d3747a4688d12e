// Stand-in for the game: the networked object store (ZDO), its manager, views, the scene of
// networked prefabs, routed RPCs and packages, run as a single host process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
}

/// <summary>A networked object's data: typed values by hashed key, position, prefab and owner.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner) { m_uid = uid; this.position = position; this.prefab = prefab; this.owner = owner; }

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(int hash, Vector3 value) => vectors[hash] = value;

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vectors.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public int GetPrefab() => prefab;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
}

public sealed class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint nextId;

    // host's part: the object store of a session.
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++nextId), position, prefabHash, s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    /// <summary>One host process: every peer already shares this store, so there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    // host's part: end of the session.
    public void ShutDown() { if (instance == this) instance = null; }
}

/// <summary>
/// The view only links an object to its ZDO. This stub has no per-object RPC registration or
/// invocation, unlike the game's view.
/// </summary>
public sealed class ZNetView : MonoBehaviour
{
    // host's part: the ZDO that the next instantiated view takes, when an object is loaded from the store.
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo); }

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

/// <summary>Keeps a networked object's transform and its ZDO in step: the owner writes, others read.</summary>
public sealed class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Non-owners snap straight to the stored position and rotation every frame. The game's
        // sync also smooths movement and carries velocity.
        if (zdo.IsOwner()) { zdo.SetPosition(transform.position); zdo.SetRotation(transform.rotation); }
        else transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[Utils.GetPrefabName(prefab).GetStableHashCode()] = prefab;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    /// <summary>Destroys a networked object together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }

    // host's part: load the object of a ZDO that is in the store but has no instance.
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Object.Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), zdo.GetRotation());
    }
}

public sealed class World
{
    public long m_uid;
    public string m_name;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public World m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    /// <summary>This process is always the host.</summary>
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    // host's part: a remote player connects.
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
}

/// <summary>Values written and read back in order, as bytes.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0;
        writer = new BinaryWriter(stream); reader = new BinaryReader(stream);
    }
    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int pos) => stream.Position = pos;
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

/// <summary>Named RPCs routed between peers; calls for this host are delivered at once.</summary>
public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; private set; }
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    // host's part: calls addressed to other peers, as they would leave this host.
    public readonly List<(long Target, string Method, object[] Parameters)> m_sent = new List<(long, string, object[])>();

    // host's part: the router of a session.
    public ZRoutedRpc() { instance = this; }
    public void ShutDown() { if (instance == this) instance = null; }

    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = f;

    /// <summary>Without a target the call goes to the server, which is this host.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == ZDOMan.GetSessionID() || targetPeerID == Everybody) Receive(ZDOMan.GetSessionID(), methodName, parameters);
        if (targetPeerID != ZDOMan.GetSessionID()) m_sent.Add((targetPeerID, methodName, parameters));
    }

    // host's part: a call arriving from the given peer.
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        if (!handlers.TryGetValue(methodName, out Delegate handler)) return;
        object[] args = new object[] { sender }.Concat(parameters.Select(p => p is ZPackage package ? new ZPackage(package.GetArray()) : p)).ToArray();
        handler.DynamicInvoke(args);
    }
}
