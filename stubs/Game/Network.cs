/*
 * Stand-in for the game's network layer: the session (ZNet) with its peers, RPC links that deliver
 * each call in process to the other end of the same connection through one ZPackage, the routed
 * RPC layer that peers join and leave through, and the object database of ZDOs with the scene
 * that maps them to loaded objects. No sockets and no game simulation: fields hold values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every process (FNV-1a over the UTF-16 code units).
    /// </summary>
    public static int GetStableHashCode(this string value)
    {
        uint hash = 2166136261;
        foreach (char c in value)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

public interface ISerializableParameter
{
    void Serialize(ref ZPackage pkg);
    void Deserialize(ref ZPackage pkg);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
}

/// <summary>
/// One end of a connection. Invoke writes the method name and the arguments into one package and
/// hands it to the other end, which reads the arguments back in the types it registered.
/// </summary>
public class ZRpc
{
    public readonly Dictionary<string, Action<ZPackage>> m_functions = new();
    private ZRpc m_remote;

    /// <summary>
    /// Given the other end, the two are joined both ways.
    /// </summary>
    public ZRpc(ZRpc remote = null)
    {
        m_remote = remote;
        if (remote != null)
        {
            remote.m_remote = this;
        }
    }

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = p => f(this, Read<T>(p));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name] = p => f(this, Read<T>(p), Read<U>(p));

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) =>
        m_functions[name] = p => f(this, Read<T>(p), Read<U>(p), Read<V>(p));

    public void Register<T, U, V, W>(string name, Action<ZRpc, T, U, V, W> f) =>
        m_functions[name] = p => f(this, Read<T>(p), Read<U>(p), Read<V>(p), Read<W>(p));

    public void Unregister(string name) => m_functions.Remove(name);

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int value: pkg.Write(value); break;
                case uint value: pkg.Write(value); break;
                case long value: pkg.Write(value); break;
                case bool value: pkg.Write(value); break;
                case double value: pkg.Write(value); break;
                case string value: pkg.Write(value); break;
                case ZDOID value: pkg.Write(value); break;
                case ISerializableParameter value: value.Serialize(ref pkg); break;
                default: throw new ArgumentException("Unsupported RPC parameter " + parameter?.GetType());
            }
        }
        m_remote?.Receive(pkg);
    }

    /// <summary>
    /// A call to a name that is not registered here is dropped.
    /// </summary>
    private void Receive(ZPackage pkg)
    {
        pkg.SetPos(0);
        if (m_functions.TryGetValue(pkg.ReadString(), out Action<ZPackage> function))
        {
            function(pkg);
        }
    }

    private static T Read<T>(ZPackage pkg)
    {
        Type type = typeof(T);
        object value;
        if (typeof(ISerializableParameter).IsAssignableFrom(type))
        {
            value = Activator.CreateInstance(type);
            ISerializableParameter parameter = (ISerializableParameter)value;
            parameter.Deserialize(ref pkg);
            value = parameter;
        }
        else if (type == typeof(int)) value = pkg.ReadInt();
        else if (type == typeof(uint)) value = pkg.ReadUInt();
        else if (type == typeof(long)) value = pkg.ReadLong();
        else if (type == typeof(bool)) value = pkg.ReadBool();
        else if (type == typeof(double)) value = pkg.ReadDouble();
        else if (type == typeof(string)) value = pkg.ReadString();
        else if (type == typeof(ZDOID)) value = pkg.ReadZDOID();
        else throw new ArgumentException("Unsupported RPC parameter " + type);
        return (T)value;
    }
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) => m_hostName = hostName;

    public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc = new();
    public readonly ZSocket m_socket;
    public long m_uid;
    public ZDOID m_characterID;

    public ZNetPeer(string hostName, long uid)
    {
        m_socket = new ZSocket(hostName);
        m_uid = uid;
    }

    /// <summary>
    /// A peer is ready once the other end has told its id.
    /// </summary>
    public bool IsReady() => m_uid != 0L;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly List<ZNetPeer> m_peers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
}

/// <summary>
/// The session: the host when m_isServer is set, otherwise a client whose first peer is the host.
/// Waking it makes the routed RPC layer and the ZDO manager with a new session id.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_nextSessionID = 1000L;
    public bool m_isServer;
    public double m_netTime;
    public readonly List<string> m_adminList = new();
    private readonly List<ZNetPeer> m_peers = new();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan(++s_nextSessionID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsServer() => m_isServer;

    public double GetTimeSeconds() => m_netTime;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public static long GetUID() => ZDOMan.instance?.m_sessionID ?? 0L;

    public List<ZNetPeer> GetPeers() => new(m_peers);

    public ZNetPeer GetServerPeer() => !m_isServer && m_peers.Count > 0 ? m_peers[0] : null;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>
    /// A connected peer joins the session and the routed RPC layer.
    /// </summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        ZRoutedRpc.instance.RemovePeer(peer);
        m_peers.Remove(peer);
    }

    public void Shutdown() => StopAll();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StopAll()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }
    }
}

/// <summary>
/// Every constructed id's creator is remembered in m_userIDs, which the mod reads by reflection.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    private static readonly List<long> m_userIDs = new();
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
        if (!m_userIDs.Contains(userID))
        {
            m_userIDs.Add(userID);
        }
    }

    public long UserID { get; }
    public uint ID { get; }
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
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;

    public long GetLong(string name, long defaultValue = 0L) =>
        m_longs.TryGetValue(name.GetStableHashCode(), out long value) ? value : defaultValue;

    public void Set(string name, long value) => m_longs[name.GetStableHashCode()] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDOMan(long sessionID) => m_sessionID = sessionID;

    /// <summary>
    /// The new ZDO is created and owned by this session.
    /// </summary>
    public ZDO CreateNewZDO(int prefab)
    {
        ZDO zdo = new() { m_uid = new ZDOID(m_sessionID, ++m_nextUid) };
        zdo.SetPrefab(prefab);
        zdo.SetOwner(m_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
}

/// <summary>
/// Prefabs are found by the stable hash of their name; m_instances holds the objects loaded on
/// this machine.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }
}
