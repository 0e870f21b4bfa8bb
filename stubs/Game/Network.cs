/*
 * Stand-in for the game's networking: network data (ZDO, ZDOID, ZDOVars), network views and the
 * scene that tracks them (ZNetView, ZNetScene), and the connection layer (ZNet, ZNetPeer, ZRpc,
 * ZPackage) that joins a server and its clients over TCP with named remote calls. Only the
 * members this project and its host call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly string s_ownerZDOUserId = "owner_zdo_user";
    public static readonly string s_ownerZDOId = "owner_zdo_id";
    public static readonly string s_health = "health";
    public static readonly string s_maxHealth = "max_health";
}

/// <summary>Network data of one object, owned by one session.</summary>
public class ZDO
{
    readonly Dictionary<string, float> m_floats = new();
    readonly Dictionary<string, long> m_longs = new();
    public ZDOID m_uid;
    public string m_prefab;
    public long m_owner;

    public void Set(string name, float value) => m_floats[name] = value;
    public void Set(string name, long value) => m_longs[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.GetValueOrDefault(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => m_longs.GetValueOrDefault(name, defaultValue);
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZNetScene.instance != null && m_owner == ZNetScene.instance.m_sessionId;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene.CreateObject so the next view takes stored data instead of new.</summary>
    public static ZDO m_initZDO;
    ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
            return;
        m_zdo = m_initZDO ?? new ZDO
        {
            m_uid = new ZDOID(scene.m_sessionId, ++scene.m_nextId),
            m_prefab = name.Replace("(Clone)", ""),
            m_owner = scene.m_sessionId
        };
        m_initZDO = null;
        scene.m_instances[m_zdo.m_uid] = this;
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
            ZNetScene.instance.m_instances.Remove(m_zdo.m_uid);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly long m_sessionId = Random.Shared.NextInt64(1L, long.MaxValue);
    public uint m_nextId;
    public readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) =>
        m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;

    /// <summary>Creates an object again from its stored network data, as when an area loads.</summary>
    public GameObject CreateObject(ZDO zdo, GameObject prefab)
    {
        ZNetView.m_initZDO = zdo;
        // The copy is placed at the origin with no rotation, unlike the game, which re-creates an
        // object at the position and rotation held in its network data.
        return Instantiate(prefab, Vector3.zero, Quaternion.identity);
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public long m_uid;

    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

/// <summary>Server or client end of the game's connections, pumped by its Update.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    readonly List<ZNetPeer> m_peers = new();
    readonly long m_uid = Random.Shared.NextInt64(1L, long.MaxValue);
    TcpListener m_listener;
    bool m_isServer;
    public string m_connectionError;

    void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>Listens on every local address; port 0 picks a free one, which is returned.</summary>
    public int StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Any, port);
        m_listener.Start();
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    public void Connect(string host, int port)
    {
        ZNetPeer peer = new(new ZRpc(new TcpClient(host, port)));
        m_peers.Add(peer);
        OnNewConnection(peer);
        SendPeerInfo(peer.m_rpc);
    }

    void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            ZNetPeer peer = new(new ZRpc(m_listener.AcceptTcpClient()));
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected() && m_peers.Contains(peer))
                Disconnect(peer);
        }
    }

    void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            Disconnect(peer);
        m_listener?.Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Error", RPC_Error);
    }

    void SendPeerInfo(ZRpc rpc)
    {
        ZPackage package = new();
        package.Write(m_uid);
        rpc.Invoke("PeerInfo", package);
    }

    /// <summary>Both ends announce themselves; the server answers the client's announcement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null)
            return;
        // Only the peer's id is read from the announcement. In the game, the peer info also
        // carries other fields, such as the game version.
        peer.m_uid = package.ReadLong();
        if (m_isServer)
        {
            SendPeerInfo(rpc);
            Debug.Log($"Peer {peer.m_uid} connected");
        }
        else
            Debug.Log("Connected to server");
    }

    void RPC_Error(ZRpc rpc, ZPackage package)
    {
        m_connectionError = package.ReadString();
        Debug.Log("Connection refused: " + m_connectionError);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.Dispose();
        Debug.Log(m_isServer ? $"Peer {peer.m_uid} disconnected" : "Disconnected from server");
    }
}

/// <summary>
/// Named remote calls over one TCP connection. A reader thread queues incoming calls; Update runs
/// them on the main thread. Each frame is a length, then a package with the name and the payload.
/// </summary>
public class ZRpc : IDisposable
{
    readonly TcpClient m_client;
    readonly Stream m_stream;
    readonly ConcurrentQueue<(string method, ZPackage package)> m_received = new();
    readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();
    volatile bool m_connected = true;

    public ZRpc(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Register(string name, Action<ZRpc, ZPackage> function) => m_functions[name] = function;

    public void Invoke(string method, ZPackage package)
    {
        ZPackage frame = new();
        frame.Write(method);
        frame.Write(package);
        byte[] data = frame.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(data.Length));
            m_stream.Write(data);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            m_connected = false;
        }
    }

    void Receive()
    {
        try
        {
            BinaryReader reader = new(m_stream);
            while (true)
            {
                ZPackage frame = new(reader.ReadBytes(reader.ReadInt32()));
                m_received.Enqueue((frame.ReadString(), frame.ReadPackage()));
            }
        }
        catch (Exception)
        {
            // The other end closed the connection, or this end was disposed.
        }
        m_connected = false;
    }

    /// <summary>Runs the calls received so far; calls to unregistered names are ignored.</summary>
    public void Update()
    {
        while (m_received.TryDequeue(out (string method, ZPackage package) call))
            if (m_functions.TryGetValue(call.method, out Action<ZRpc, ZPackage> function))
                function(this, call.package);
    }

    public bool IsConnected() => m_connected || !m_received.IsEmpty;

    public void Dispose()
    {
        m_connected = false;
        try
        {
            m_client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException)
        {
        }
        m_client.Close();
    }
}

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));
    public byte[] GetArray() => m_stream.ToArray();
}
