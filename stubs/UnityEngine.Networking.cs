// Stand-in for UnityEngine.Networking (the engine's networking): messages written and read as bytes,
// a server and a client over TCP on 127.0.0.1 only, handlers dispatched on the main thread by the
// frame loop, and network ids given out in spawn order on each side.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public struct NetworkInstanceId
    {
        public readonly uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public override string ToString() { return Value.ToString(); }
    }

    public class NetworkWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(ms, Encoding.UTF8); }
        public void Write(int value) { w.Write(value); }
        public void Write(float value) { w.Write(value); }
        public void Write(string value) { w.Write(value); }
        public void Write(NetworkInstanceId value) { w.Write(value.Value); }
        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] data) { r = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public int ReadInt32() { return r.ReadInt32(); }
        public float ReadSingle() { return r.ReadSingle(); }
        public string ReadString() { return r.ReadString(); }
        public NetworkInstanceId ReadNetworkId() { return new NetworkInstanceId(r.ReadUInt32()); }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T m = new T();
            m.Deserialize(reader);
            return m;
        }
    }

    /// <summary>One end of a TCP link. Each message is its type, its length and its bytes.</summary>
    public class NetworkConnection
    {
        readonly TcpClient tcp;
        readonly BinaryWriter output;
        internal readonly NetworkClient client;
        internal bool open = true;

        internal NetworkConnection(TcpClient tcp, NetworkClient client)
        {
            this.tcp = tcp;
            this.client = client;
            output = new BinaryWriter(tcp.GetStream());
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public bool Send(short msgType, MessageBase msg)
        {
            NetworkWriter w = new NetworkWriter();
            msg.Serialize(w);
            byte[] data = w.ToArray();
            try
            {
                lock (output) { output.Write(msgType); output.Write(data.Length); output.Write(data); output.Flush(); }
                return true;
            }
            catch (IOException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        void Receive()
        {
            try
            {
                BinaryReader input = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    short type = input.ReadInt16();
                    byte[] data = input.ReadBytes(input.ReadInt32());
                    NetworkTransport.incoming.Enqueue(new NetworkMessage { msgType = type, conn = this, reader = new NetworkReader(data) });
                }
            }
            catch (Exception) { }
            NetworkTransport.incoming.Enqueue(new NetworkMessage { msgType = NetworkTransport.Disconnect, conn = this });
        }

        internal void Close() { open = false; tcp.Close(); }
    }

    /// <summary>Stand-in hook: hands received messages to their handlers on the main thread.</summary>
    public static class NetworkTransport
    {
        internal const short Disconnect = -1;
        internal static readonly ConcurrentQueue<NetworkMessage> incoming = new ConcurrentQueue<NetworkMessage>();

        internal static void Dispatch()
        {
            NetworkMessage m;
            while (incoming.TryDequeue(out m))
            {
                // Unlike UNET, which hands a disconnect to the handler registered for
                // MsgType.Disconnect, this stub only marks the connection closed and drops it, so
                // no registered handler ever sees a disconnect.
                if (m.msgType == Disconnect)
                {
                    m.conn.open = false;
                    if (m.conn.client != null) m.conn.client.Disconnected();
                    else NetworkServer.connections.Remove(m.conn);
                    continue;
                }
                Dictionary<short, NetworkMessageDelegate> handlers = m.conn.client != null ? m.conn.client.handlers : NetworkServer.handlers;
                NetworkMessageDelegate h;
                if (m.conn.open && handlers.TryGetValue(m.msgType, out h)) h(m);
            }
        }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        static TcpListener listener;

        public static bool active { get; private set; }
        /// <summary>With this set, Listen makes a local game (single player) without a socket.</summary>
        public static bool dontListen { get; set; }

        /// <summary>A new game: network ids start again at 1.</summary>
        public static bool Listen(int port)
        {
            NetworkIdentity.next = 0;
            if (!dontListen)
            {
                // Unlike UNET, which listens on every local address, this stub binds only the
                // loopback address, so no other machine can join.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                new Thread(Accept) { IsBackground = true }.Start(listener);
            }
            active = true;
            // UNET's Listen returns false when it cannot bind the port; here it always returns
            // true, and a port in use makes listener.Start throw instead.
            return true;
        }

        static void Accept(object l)
        {
            try
            {
                while (true)
                {
                    NetworkConnection c = new NetworkConnection(((TcpListener)l).AcceptTcpClient(), null);
                    lock (connections) connections.Add(c);
                }
            }
            catch (Exception) { }
        }

        public static void Shutdown()
        {
            if (listener != null) listener.Stop();
            listener = null;
            lock (connections) { foreach (NetworkConnection c in connections) c.Close(); connections.Clear(); }
            active = false;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            NetworkConnection[] cs;
            lock (connections) cs = connections.ToArray();
            bool ok = true;
            foreach (NetworkConnection c in cs) ok &= c.Send(msgType, msg);
            return ok;
        }
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> clients = new List<NetworkClient>();
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        NetworkConnection conn;

        public static List<NetworkClient> allClients { get { return clients; } }
        public static bool active { get { return clients.Count > 0; } }
        public bool isConnected { get { return conn != null && conn.open; } }

        /// <summary>Joins a game on this machine; any other address is refused.</summary>
        public void Connect(string serverIp, int serverPort)
        {
            if (serverIp != "127.0.0.1") throw new ArgumentException("only 127.0.0.1 is used");
            NetworkIdentity.next = 0;
            TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, serverPort);
            conn = new NetworkConnection(tcp, this);
            clients.Add(this);
        }

        public void Disconnect() { if (conn != null) conn.Close(); clients.Remove(this); }

        internal void Disconnected() { clients.Remove(this); }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) { handlers[msgType] = handler; }

        public bool Send(short msgType, MessageBase msg) { return isConnected && conn.Send(msgType, msg); }
    }

    public sealed class NetworkIdentity : Behaviour
    {
        internal static uint next;
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public NetworkInstanceId netId { get; private set; }

        internal override void OnAdded()
        {
            // Unlike UNET, where the server gives out netId at spawn and clients receive it, this
            // stub numbers each side's identities in creation order, so an id matches across
            // server and client only when both create their objects in the same order.
            netId = new NetworkInstanceId(++next);
            spawned[next] = this;
        }

        internal protected override void OnDestroyed() { spawned.Remove(netId.Value); }

        internal static GameObject Find(uint id)
        {
            NetworkIdentity ni;
            return spawned.TryGetValue(id, out ni) && ni ? ni.gameObject : null;
        }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) { return NetworkIdentity.Find(netId.Value); }
    }
}
