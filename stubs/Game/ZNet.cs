// Stand-in for the game's network: ZNet with its peers, and ZRpc carrying named ZPackages between
// two processes over TCP. Received calls and lost connections wait for the main thread's Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

public class ZNet
{
    public static ZNet instance;
    private readonly bool _isServer;
    private readonly List<ZNetPeer> _peers = new();
    private readonly ConcurrentQueue<Action> _received = new();
    private TcpListener _listener;

    /// <summary>Without Listen or Connect the network has no peers.</summary>
    public ZNet(bool isServer)
    {
        _isServer = isServer;
        instance = this;
    }

    public bool IsServer() => _isServer;

    public List<ZNetPeer> GetPeers() => _peers;

    /// <summary>Listens on this machine; port 0 picks a free one. Returns the port.</summary>
    public int Listen(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true) Accept(_listener.AcceptTcpClient());
            }
            catch (SocketException)
            {
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Connect(string address, int port) => Accept(new TcpClient(address, port));

    private void Accept(TcpClient client)
    {
        var peer = new ZNetPeer(new ZRpc(client, _received.Enqueue));
        peer.m_rpc.Closed += () => Disconnect(peer);
        _received.Enqueue(() => OnNewConnection(peer));
    }

    /// <summary>Both sides register the game's calls; the client introduces itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.StartReceiving();
        if (_isServer) return;
        var info = new ZPackage();
        info.Write(Environment.UserName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    /// <summary>The server accepts the player and answers with its world; the client logs that it joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        string name = package.ReadString();
        Console.WriteLine($"[Info   :Network] {(_isServer ? "player " + name + " joined" : "joined world " + name)}");
        if (!_isServer) return;
        var info = new ZPackage();
        info.Write(WorldGenerator.instance?.m_world?.m_name ?? "");
        rpc.Invoke("PeerInfo", info);
    }

    /// <summary>A client that loses its server goes back to the main menu, where there is no network.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!_peers.Remove(peer)) return;
        peer.m_rpc.Dispose();
        Console.WriteLine("[Info   :Network] disconnected");
        if (!_isServer && instance == this) instance = null;
    }

    /// <summary>Run once a frame by the host: the calls and disconnections received since the last frame.</summary>
    public void Update()
    {
        while (_received.TryDequeue(out var call)) call();
    }

    public void Shutdown()
    {
        _listener?.Stop();
        foreach (var peer in _peers.ToArray()) Disconnect(peer);
        if (instance == this) instance = null;
    }
}

public class ZNetPeer
{
    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;

    public ZRpc m_rpc;
}

public class ZRpc : IDisposable
{
    private readonly TcpClient _client;
    private readonly Action<Action> _post;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _functions = new();

    public ZRpc(TcpClient client, Action<Action> post)
    {
        _client = client;
        _post = post;
    }

    public event Action Closed;

    public void Register(string name, Action<ZRpc, ZPackage> function) => _functions[name] = function;

    public void Invoke(string method, ZPackage package)
    {
        var frame = new ZPackage();
        frame.Write(method);
        frame.Write(package);
        byte[] data = frame.GetArray();
        try
        {
            lock (_client)
            {
                _client.GetStream().Write(BitConverter.GetBytes(data.Length));
                _client.GetStream().Write(data);
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException)
        {
        }
    }

    internal void StartReceiving() => new Thread(Receive) { IsBackground = true }.Start();

    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(_client.GetStream());
            while (true)
            {
                var frame = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                string method = frame.ReadString();
                var package = frame.ReadPackage();
                _post(() =>
                {
                    if (_functions.TryGetValue(method, out var function)) function(this, package);
                });
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _post(() => Closed?.Invoke());
        }
    }

    public void Dispose() => _client.Close();
}
