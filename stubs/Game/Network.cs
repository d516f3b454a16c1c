// Stand-in for the game's networking: ZNet as a local server, a server on a loopback TCP port or a
// client of one, its peers, RPCs and packages, the join handshake, and the connect-error screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
}

/// <summary>Remote calls over one connection: each is a frame of the name's hash and its arguments.</summary>
public class ZRpc
{
    private readonly TcpClient m_socket;
    private readonly List<byte> m_received = new();
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(TcpClient socket) => m_socket = socket;

    public bool IsConnected() => m_socket != null && m_socket.Connected;

    public void Register<T>(string name, Action<ZRpc, T> function) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => function(rpc, (T)Read(package, typeof(T)));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters)
        {
            // Only int, bool, string, float and ZPackage arguments are handled, and any other type
            // throws. The game's RPCs also carry types such as long, Vector3 and byte arrays.
            switch (parameter)
            {
                case int value: package.Write(value); break;
                case bool value: package.Write(value); break;
                case string value: package.Write(value); break;
                case float value: package.Write(value); break;
                case ZPackage value: package.Write(value); break;
                default: throw new ArgumentException("Unsupported RPC argument " + parameter);
            }
        }
        if (!IsConnected())
            return;
        byte[] data = package.GetArray();
        try
        {
            NetworkStream stream = m_socket.GetStream();
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }
        catch (Exception error) when (error is IOException || error is SocketException)
        {
            Close();
        }
    }

    private static object Read(ZPackage package, Type type) =>
        type == typeof(int) ? package.ReadInt() :
        type == typeof(bool) ? package.ReadBool() :
        type == typeof(string) ? package.ReadString() :
        type == typeof(float) ? package.ReadSingle() :
        (object)package.ReadPackage();

    /// <summary>Runs every call that has fully arrived, in the order sent.</summary>
    public void Update()
    {
        try
        {
            NetworkStream stream = m_socket.GetStream();
            var buffer = new byte[4096];
            while (stream.DataAvailable)
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;
                m_received.AddRange(new ArraySegment<byte>(buffer, 0, read));
            }
            // A dropped link is noticed only through this poll or a failing read. The game's RPC
            // layer also pings and ends a connection that stays silent past its timeout.
            if (!stream.DataAvailable && m_socket.Client.Poll(0, SelectMode.SelectRead) && m_socket.Client.Available == 0)
                Close();
        }
        catch (Exception error) when (error is IOException || error is SocketException || error is InvalidOperationException)
        {
            Close();
        }
        while (m_received.Count >= 4)
        {
            int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
            if (m_received.Count < 4 + length)
                break;
            var package = new ZPackage(m_received.GetRange(4, length).ToArray());
            m_received.RemoveRange(0, 4 + length);
            if (m_functions.TryGetValue(package.ReadInt(), out Action<ZRpc, ZPackage> function))
                function(this, package);
        }
    }

    internal void Close() => m_socket?.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    /// <summary>True for the connection that leads to the server.</summary>
    public bool m_server;
    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static bool m_isServer = true;
    private static int m_port;
    private readonly List<ZNetPeer> m_peers = new();
    private TcpListener m_listener;

    /// <summary>Set on the main menu before the world starts: a server (port 0 plays offline) or a client of 127.0.0.1:port.</summary>
    public static void SetServer(bool server, int port)
    {
        m_isServer = server;
        m_port = port;
    }

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public bool IsServer() => m_isServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        if (m_isServer && m_port > 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, m_port);
            m_listener.Start();
            Console.WriteLine("Server listening on 127.0.0.1:" + m_port);
        }
        else if (!m_isServer)
        {
            var socket = new TcpClient();
            try
            {
                socket.Connect(IPAddress.Loopback, m_port);
            }
            catch (SocketException)
            {
                m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
                ShowError();
                return;
            }
            Connect(new ZNetPeer(new ZRpc(socket), true));
        }
    }

    private void Connect(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (!m_isServer)
            peer.m_rpc.Invoke("PeerInfo", new ZPackage());
    }

    /// <summary>The join handshake: the server accepts and answers; the client has joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        // The game's server reads the joining player's version and details from this package and
        // can refuse them with an Error call. Here the package is empty and every peer is
        // accepted.
        if (m_isServer)
        {
            Console.WriteLine("Server: a player joined");
            rpc.Invoke("PeerInfo", new ZPackage());
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            Console.WriteLine("Joined the server");
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        if (!m_isServer)
            m_connectionStatus = (ConnectionStatus)error;
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
            Connect(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient()), false));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected() && m_peers.Contains(peer))
                Disconnect(peer);
        }
    }

    /// <summary>Closes the connection; a client that loses its server shows why on the connect-error screen.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        peer.m_rpc.Close();
        if (m_isServer)
        {
            Console.WriteLine("Server: a peer disconnected");
            return;
        }
        if (m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        ShowError();
    }

    private static void ShowError()
    {
        if (!FejdStartup.instance)
            return;
        FejdStartup.instance.ShowConnectError();
        Console.WriteLine("connect error: " + FejdStartup.instance.m_connectionFailedError.text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers)
            peer.m_rpc.Close();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        if (instance == this)
            instance = null;
    }

    private void OnDestroy() => Shutdown();
}

/// <summary>The main menu, which shows why a connection ended.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public TMP_Text m_connectionFailedError = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        // Plain English texts stand here. The game's menu shows localized tokens and has a message
        // for each of its further connection statuses.
        m_connectionFailedError.text = ZNet.GetConnectionStatus() switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorDisconnected => "Disconnected",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            _ => "Connection ended"
        };
    }
}
