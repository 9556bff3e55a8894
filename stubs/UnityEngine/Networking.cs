// Stand-in for the game engine's networking layer, over loopback only: the world lives on the host;
// a joined program is a thin client that gets its own player, that player's RPCs and SyncVars.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public static class MsgType
    {
        public const short Rpc = 2, Command = 5;
    }

    // Script checksums are not compared between programs here.
    public static class NetworkCRC
    {
        public static void RegisterBehaviour(string name, int channel) { }
    }

    public class NetworkTransformChild : Component { }

    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId id && id.Value == Value;
        public override int GetHashCode() => (int)Value;
    }

    public class PlayerController
    {
        public GameObject gameObject;
    }

    public class NetworkConnection
    {
        public int connectionId;
        public bool isConnected = true;
        public List<PlayerController> playerControllers = new List<PlayerController>();
        internal bool isLocal;
        internal Link link;
        public void Disconnect()
        {
            isConnected = false;
            link?.Close();
        }
    }

    // One TCP connection carrying framed messages: length, kind, payload.
    internal class Link
    {
        readonly Socket socket;
        readonly List<byte> buffer = new List<byte>();
        public bool closed;
        public Link(Socket socket) { this.socket = socket; socket.NoDelay = true; }

        public void Send(char kind, byte[] payload)
        {
            if (closed) return;
            var frame = BitConverter.GetBytes(payload.Length + 1).Concat(new[] { (byte)kind }).Concat(payload).ToArray();
            try { socket.Send(frame); } catch (SocketException) { Close(); }
        }

        public List<(char kind, byte[] payload)> Receive()
        {
            var messages = new List<(char, byte[])>();
            try
            {
                if (!closed && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) Close();
                while (!closed && socket.Available > 0)
                {
                    var chunk = new byte[socket.Available];
                    buffer.AddRange(chunk.Take(socket.Receive(chunk)));
                }
            }
            catch (SocketException) { Close(); }
            while (buffer.Count >= 4 && buffer.Count >= 4 + BitConverter.ToInt32(buffer.ToArray(), 0))
            {
                int length = BitConverter.ToInt32(buffer.ToArray(), 0);
                messages.Add(((char)buffer[4], buffer.Skip(5).Take(length - 1).ToArray()));
                buffer.RemoveRange(0, 4 + length);
            }
            return messages;
        }

        public void Close()
        {
            closed = true;
            socket.Close();
        }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(short value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void WritePackedUInt32(uint value) => writer.Write(value);
        internal byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        internal NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        internal short ReadInt16() => reader.ReadInt16();
        public GameObject ReadGameObject() => NetworkIdentity.Find(reader.ReadUInt32())?.gameObject;
        public uint ReadPackedUInt32() => reader.ReadUInt32();
        public int ReadInt32() => reader.ReadInt32();
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public class NetworkIdentity : Component
    {
        public bool localPlayerAuthority;
        [field: NonSerialized] public NetworkInstanceId netId { get; internal set; }
        [field: NonSerialized] public NetworkConnection clientAuthorityOwner { get; private set; }
        [NonSerialized] internal NetworkConnection playerConnection;
        [NonSerialized] internal bool isLocalPlayer;

        public NetworkConnection connectionToClient => NetworkServer.active ? playerConnection : null;
        public bool hasAuthority
        {
            get
            {
                NetworkConnection owner = clientAuthorityOwner ?? playerConnection;
                return owner != null ? owner.isLocal : NetworkServer.active && netId.Value != 0 && !localPlayerAuthority;
            }
        }
        public bool AssignClientAuthority(NetworkConnection conn) { clientAuthorityOwner = conn; return true; }
        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (clientAuthorityOwner == conn) clientAuthorityOwner = null;
            return true;
        }

        internal NetworkBehaviour[] Behaviours => gameObject.GetComponentsInChildren<NetworkBehaviour>();
        internal static NetworkIdentity Find(uint id) =>
            id == 0 ? null : Engine.Objects.Select(g => g.GetComponent<NetworkIdentity>()).FirstOrDefault(n => n != null && n.netId.Value == id);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);
        internal static readonly Dictionary<int, (Type type, CmdDelegate call)> commands = new Dictionary<int, (Type, CmdDelegate)>(), rpcs = new Dictionary<int, (Type, CmdDelegate)>();
        [NonSerialized] internal Dictionary<string, object> lastValues = new Dictionary<string, object>();

        NetworkIdentity identity => GetComponentInParent<NetworkIdentity>();
        public bool isServer => NetworkServer.active && identity != null && identity.netId.Value != 0;
        public bool isLocalPlayer => identity != null && identity.isLocalPlayer;
        public bool hasAuthority => identity != null && identity.hasAuthority;
        public NetworkInstanceId netId => identity != null ? identity.netId : default;
        public NetworkConnection connectionToServer => NetworkClient.active && netId.Value != 0 ? NetworkClient.connection : null;
        [field: NonSerialized] protected uint syncVarDirtyBits { get; private set; }

        public virtual void OnStartServer() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        internal void ClearDirtyBits() => syncVarDirtyBits = 0;
        internal bool Dirty => syncVarDirtyBits != 0;

        protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit)
        {
            if (Equals(value, fieldValue)) return;
            fieldValue = value;
            syncVarDirtyBits |= dirtyBit;
        }

        protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => commands[cmdHash] = (invokeClass, func);
        protected static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => rpcs[cmdHash] = (invokeClass, func);

        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName)
        {
            if (NetworkServer.active) Net.Run(writer.ToArray(), commands);
            else NetworkClient.connection?.link?.Send('C', writer.ToArray());
        }

        protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName)
        {
            Net.Run(writer.ToArray(), rpcs);
            identity?.playerConnection?.link?.Send('R', writer.ToArray());
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();
        internal static uint nextId = 1;

        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity.netId.Value != 0) return;
            identity.netId = new NetworkInstanceId(nextId++);
            foreach (NetworkBehaviour b in identity.Behaviours) Net.Call(b.OnStartServer);
        }

        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            Spawn(obj);
            obj.GetComponent<NetworkIdentity>().AssignClientAuthority(player.GetComponent<NetworkIdentity>().connectionToClient);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) identity.netId = default;
            Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; }
        internal static NetworkConnection connection;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public string networkAddress = "localhost";
        public int networkPort = 7777;
        public GameObject playerPrefab;
        public string offlineScene, onlineScene;

        static NetworkManager()
        {
            Engine.beforeUpdate += Net.Poll;
            Engine.endOfFrame += Net.EndOfFrame;
            Engine.sceneLoaded += Net.SceneLoaded;
            Engine.reset += Net.Reset;
        }

        void Awake()
        {
            if (singleton) { Destroy(gameObject); return; }
            singleton = this;
            gameObject.keep = true;
        }

        void OnDestroy()
        {
            if (singleton == this) singleton = null;
        }

        public void StartHost()
        {
            try
            {
                Net.listener = new TcpListener(IPAddress.Loopback, networkPort);
                Net.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                Net.listener.Start();
            }
            catch (SocketException e) { Debug.LogError("StartHost failed: " + e.Message); Net.listener = null; return; }
            NetworkServer.active = NetworkClient.active = true;
            NetworkClient.connection = new NetworkConnection { connectionId = 0, isLocal = true };
            Net.hosting = true;
            Engine.LoadScene(onlineScene);
        }

        public void StartClient()
        {
            var client = new TcpClient();
            try { client.Connect(networkAddress, networkPort); }
            catch (Exception e) { Debug.LogError("StartClient failed: " + e.Message); client.Dispose(); return; }
            NetworkClient.active = true;
            NetworkClient.connection = new NetworkConnection { isLocal = true, link = new Link(client.Client) };
            Engine.LoadScene(onlineScene);
        }

        public void StopHost()
        {
            Net.Reset();
            Engine.LoadScene(offlineScene);
        }

        public void StopClient()
        {
            Net.Reset();
            Engine.LoadScene(offlineScene);
        }

        public virtual void OnServerConnect(NetworkConnection conn) { }
        public virtual void OnServerDisconnect(NetworkConnection conn) { }
    }

    // The frame work of the network: accepting, reading links, spawning players, syncing values.
    internal static class Net
    {
        internal static TcpListener listener;
        internal static bool hosting;
        static int nextConnectionId = 1;


        internal static void Call(Action action)
        {
            try { action(); } catch (Exception e) { Engine.PrintException(e); }
        }

        // Runs a command or RPC message: the object is found by netId and the delegate by its hash.
        internal static void Run(byte[] message, Dictionary<int, (Type type, NetworkBehaviour.CmdDelegate call)> registry)
        {
            var reader = new NetworkReader(message);
            reader.ReadInt16();
            reader.ReadInt16();
            int hash = (int)reader.ReadPackedUInt32();
            NetworkIdentity identity = NetworkIdentity.Find(reader.ReadPackedUInt32());
            if (identity == null || !registry.TryGetValue(hash, out var entry)) return;
            NetworkBehaviour target = identity.Behaviours.FirstOrDefault(b => entry.type.IsInstanceOfType(b));
            if (target != null) Call(() => entry.call(target, reader));
        }

        internal static void SceneLoaded(string scene)
        {
            if (!hosting || scene != NetworkManager.singleton.onlineScene) return;
            hosting = false;
            foreach (NetworkIdentity identity in Engine.Objects.Select(g => g.GetComponent<NetworkIdentity>()).Where(n => n != null).ToList())
                NetworkServer.Spawn(identity.gameObject);
            Connect(NetworkClient.connection);
        }

        static void Connect(NetworkConnection conn)
        {
            NetworkServer.connections.Add(conn);
            Call(() => NetworkManager.singleton.OnServerConnect(conn));
            if (!conn.isConnected) return;
            GameObject player = Object.Instantiate(NetworkManager.singleton.playerPrefab);
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.playerConnection = conn;
            conn.playerControllers.Add(new PlayerController { gameObject = player });
            NetworkServer.Spawn(player);
            if (conn.isLocal) StartLocalPlayer(identity);
            else conn.link.Send('P', State(identity, true));
        }

        static void StartLocalPlayer(NetworkIdentity identity)
        {
            identity.isLocalPlayer = true;
            foreach (NetworkBehaviour b in identity.Behaviours) Call(b.OnStartLocalPlayer);
        }

        static byte[] State(NetworkIdentity identity, bool initial)
        {
            var writer = new NetworkWriter();
            writer.Write(identity.netId);
            foreach (NetworkBehaviour b in identity.Behaviours) b.OnSerialize(writer, initial);
            return writer.ToArray();
        }

        internal static void Poll()
        {
            if (NetworkServer.active && listener != null)
            {
                while (listener.Pending())
                    Connect(new NetworkConnection { connectionId = nextConnectionId++, link = new Link(listener.AcceptSocket()) });
                foreach (NetworkConnection conn in NetworkServer.connections.Where(c => c.link != null).ToList())
                {
                    foreach (var message in conn.link.Receive())
                        if (message.kind == 'C') Run(message.payload, NetworkBehaviour.commands);
                    if (!conn.isConnected || conn.link.closed)
                    {
                        conn.Disconnect();
                        Call(() => NetworkManager.singleton.OnServerDisconnect(conn));
                        NetworkServer.connections.Remove(conn);
                    }
                }
            }
            Link link = NetworkServer.active ? null : NetworkClient.connection?.link;
            if (link == null || Engine.SceneName != NetworkManager.singleton?.onlineScene) return;
            foreach (var (kind, payload) in link.Receive())
            {
                if (kind == 'R') { Run(payload, NetworkBehaviour.rpcs); continue; }
                var reader = new NetworkReader(payload);
                uint id = reader.ReadPackedUInt32();
                NetworkIdentity identity = kind == 'P' ? Object.Instantiate(NetworkManager.singleton.playerPrefab).GetComponent<NetworkIdentity>() : NetworkIdentity.Find(id);
                if (identity == null) continue;
                if (kind == 'P') { identity.netId = new NetworkInstanceId(id); identity.playerConnection = NetworkClient.connection; }
                foreach (NetworkBehaviour b in identity.Behaviours) Call(() => b.OnDeserialize(reader, kind == 'P'));
                if (kind == 'P') StartLocalPlayer(identity);
            }
            if (link.closed) NetworkManager.singleton.StopClient();
        }

        internal static void EndOfFrame()
        {
            foreach (NetworkBehaviour b in Engine.Objects.SelectMany(g => g.components).OfType<NetworkBehaviour>().ToList())
                foreach ((FieldInfo f, string hook) in Hooks(b.GetType()))
                {
                    object value = f.GetValue(b);
                    bool changed = b.lastValues.TryGetValue(f.Name, out object last) && !Equals(last, value);
                    b.lastValues[f.Name] = value;
                    if (changed) Engine.Send(b, hook, value);
                }
            foreach (NetworkConnection conn in NetworkServer.connections.Where(c => c.link != null))
                foreach (PlayerController pc in conn.playerControllers.Where(p => p.gameObject))
                {
                    NetworkIdentity identity = pc.gameObject.GetComponent<NetworkIdentity>();
                    if (identity.Behaviours.Any(b => b.Dirty)) conn.link.Send('U', State(identity, false));
                }
            foreach (NetworkBehaviour b in Engine.Objects.SelectMany(g => g.components).OfType<NetworkBehaviour>()) b.ClearDirtyBits();
        }

        static readonly Dictionary<Type, (FieldInfo, string)[]> hooks = new Dictionary<Type, (FieldInfo, string)[]>();
        static (FieldInfo, string)[] Hooks(Type type)
        {
            if (!hooks.TryGetValue(type, out var found))
                hooks[type] = found = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Select(f => (f, f.GetCustomAttribute<SyncVarAttribute>()?.hook)).Where(h => h.Item2 != null).ToArray();
            return found;
        }

        internal static void Reset()
        {
            nextConnectionId = 1;
            listener?.Stop();
            listener = null;
            foreach (NetworkConnection conn in NetworkServer.connections.Append(NetworkClient.connection).Where(c => c != null)) conn.link?.Close();
            NetworkServer.connections.Clear();
            NetworkServer.active = NetworkClient.active = hosting = false;
            NetworkClient.connection = null;
        }
    }

    public class NetworkDiscovery : MonoBehaviour
    {
        public int broadcastPort = 47777;
        public string broadcastData = "HELLO";
        public int broadcastInterval = 1000;
        [field: NonSerialized] public bool running { get; private set; }
        [NonSerialized] UdpClient udp;
        [NonSerialized] bool isServer;
        [NonSerialized] float nextSend;

        public bool Initialize() => true;

        public bool StartAsServer()
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            running = isServer = true;
            nextSend = 0;
            return true;
        }

        public bool StartAsClient()
        {
            try
            {
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, broadcastPort));
            }
            catch (SocketException e) { Debug.LogError("StartAsClient failed: " + e.Message); StopBroadcast(); return false; }
            running = true;
            isServer = false;
            return true;
        }

        public void StopBroadcast()
        {
            udp?.Close();
            udp = null;
            running = false;
        }

        public virtual void OnReceivedBroadcast(string fromAddress, string data) { }

        void Update()
        {
            if (!running) return;
            if (isServer && Engine.now >= nextSend)
            {
                byte[] data = Encoding.UTF8.GetBytes(broadcastData);
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, broadcastPort));
                nextSend = Engine.now + broadcastInterval / 1000f;
            }
            while (!isServer && udp != null && udp.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udp.Receive(ref from);
                OnReceivedBroadcast(from.Address.ToString(), Encoding.UTF8.GetString(data));
            }
        }

        void OnDestroy() => StopBroadcast();
    }
}
