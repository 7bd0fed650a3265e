// Stand-in for Valheim's network layer (assembly_valheim: ZNet, ZRoutedRpc, ZNetView, ZNetScene, ...), all in one
// process. ZNet runs as a server with a local player (host-and-play) or as a client of a server that is not here.
// A routed RPC addressed to this peer (on a server, to the server too) runs its handler here; one addressed to
// any other peer is logged as sent. HandleRoutedRPC hands in an RPC from another peer as if it came over the wire.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's networking inside a single process. World, peer and local ids are drawn at
/// random at start, so they change on every run.
/// </summary>
public class World
{
    public string m_name;
    public long m_uid = new System.Random().Next();

    /// <summary>
    /// The seed is dropped, and biomes in this stub do not depend on it, unlike the game's
    /// generated world.
    /// </summary>
    public World(string name, string seed) => m_name = name;
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
}

public class ZDO
{
    public long m_owner;
    public int m_prefab;
    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ISocket m_socket;

    public ZNetPeer(long uid, string playerName, string hostName)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_socket = new HostSocket(hostName);
    }

    sealed class HostSocket : ISocket
    {
        readonly string m_host;
        public HostSocket(string host) => m_host = host;
        public string GetHostName() => m_host;
    }
}

public class ZNet : MonoBehaviour
{
    public const string LocalHostName = "local";
    public static ZNet instance = null!;
    static bool s_isServer = true;
    static long s_uid;

    public double m_netTime;
    public readonly List<string> m_adminList = new List<string>();
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }

    public static World World { get; private set; } = null!;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        World = world;
    }

    void Awake()
    {
        instance = this;
        s_uid = new System.Random().Next(1, int.MaxValue);
        new ZRoutedRpc(s_isServer).SetUID(s_uid);
        if (!s_isServer) m_peers.Add(new ZNetPeer(s_uid + 1, "", "server"));
    }

    public void Update() => m_netTime += Time.deltaTime;

    public static long GetUID() => s_uid;
    public bool IsServer() => s_isServer;
    /// <summary>
    /// Always false, so this stub never behaves as a dedicated server, which the game can run as.
    /// </summary>
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetServerPeer() => m_peers[0];
    public ZNetPeer? GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool LocalPlayerIsAdminOrHost() => IsServer() || m_adminList.Contains(LocalHostName);

    public List<PlayerInfo> GetPlayerList()
    {
        var players = new List<PlayerInfo>();
        if (Player.m_localPlayer != null)
            players.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_host = LocalHostName, m_characterID = new ZDOID(s_uid, 1) });
        foreach (var peer in m_peers.Where(p => p.m_playerName.Length > 0))
            players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket.GetHostName(), m_characterID = new ZDOID(peer.m_uid, 1) });
        return players;
    }

    // Another player joins this world with its own peer and Player object.
    public Player Join(string playerName, string hostName, Vector3 position)
    {
        var peer = new ZNetPeer(new System.Random().Next(1, int.MaxValue), playerName, hostName);
        m_peers.Add(peer);
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>().GetZDO().m_owner = peer.m_uid;
        var player = go.AddComponent<Player>();
        player.m_playerName = playerName;
        return player;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance = null!;
    public static long Everybody = 0L;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    long m_id;

    public ZRoutedRpc(bool server) => instance = this;

    public void SetUID(long uid) => m_id = uid;
    public long GetServerPeerID() => ZNet.instance.IsServer() ? m_id : ZNet.instance.GetServerPeer().m_uid;

    public void Register(string name, Action<long> f) => m_functions.Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name, f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id)
            ZLog.Log($"[ZRoutedRpc] sent {methodName} to {(targetPeerID == Everybody ? "everybody" : targetPeerID.ToString())}: {string.Join(", ", parameters)}");
        if (targetPeerID == m_id || targetPeerID == Everybody)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    public void HandleRoutedRPC(long senderPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f))
            f.DynamicInvoke(new object[] { senderPeerID }.Concat(parameters).ToArray());
        else
            ZLog.Log("[ZRoutedRpc] no handler for " + methodName);
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo = null!;

    void Awake() => m_zdo = new ZDO { m_owner = ZNet.GetUID(), m_prefab = Utils.GetPrefabName(name).GetStableHashCode() };

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;

    public GameObject? GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
}
