// Stand-in for the game engine's networking layer, over loopback only: every program runs the
// match; the host sends the clients what it spawns, positions, SyncVars and RPCs, and a client sends
// its commands and the positions of what it owns.
using HarmonyLib;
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

    /// <summary>
    /// An empty component: nothing of a child's transform is sent, whereas the engine's
    /// NetworkTransformChild syncs a child's position and rotation.
    /// </summary>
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
        /// <summary>
        /// Writes four fixed bytes rather than the engine's variable-length packing, so the bytes
        /// differ from the engine's for the same value; ReadPackedUInt32 reads them back the same
        /// way.
        /// </summary>
        public void WritePackedUInt32(uint value) => writer.Write(value);
        internal byte[] ToArray() => stream.ToArray();

        // A value as the engine's generated code writes it: a GameObject as its netId.
        internal void WriteValue(object value)
        {
            switch (value)
            {
                case null: writer.Write(0u); break;
                case GameObject g: writer.Write(g.GetComponent<NetworkIdentity>()?.netId.Value ?? 0u); break;
                case Enum e: writer.Write(Convert.ToInt32(e)); break;
                case Vector3 v: Write(v); break;
                case Quaternion q: writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); break;
                case bool b: writer.Write(b); break;
                case int i: writer.Write(i); break;
                case uint u: writer.Write(u); break;
                case float f: writer.Write(f); break;
            }
        }

        internal NetworkWriter WriteValues(params object[] values)
        {
            foreach (object value in values) WriteValue(value);
            return this;
        }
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
        internal bool AtEnd => reader.BaseStream.Position >= reader.BaseStream.Length;

        internal object ReadValue(Type type)
        {
            if (type == typeof(GameObject)) return ReadGameObject();
            if (type.IsEnum) return Enum.ToObject(type, reader.ReadInt32());
            if (type == typeof(Vector3)) return ReadVector3();
            if (type == typeof(Quaternion)) return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(uint)) return reader.ReadUInt32();
            return reader.ReadSingle();
        }
    }

    public class NetworkIdentity : Component
    {
        public bool localPlayerAuthority;
        [field: NonSerialized] public NetworkInstanceId netId { get; internal set; }
        [field: NonSerialized] public NetworkConnection clientAuthorityOwner { get; internal set; }
        [NonSerialized] internal NetworkConnection playerConnection;
        [NonSerialized] internal bool isLocalPlayer;

        public NetworkConnection connectionToClient => NetworkServer.active ? playerConnection : null;
        public bool hasAuthority
        {
            get
            {
                return owner != null ? owner.isLocal : NetworkServer.active && netId.Value != 0 && !localPlayerAuthority;
            }
        }
        /// <summary>
        /// Always returns true, even for a null connection or an object that already has an owner;
        /// the engine's version logs an error and returns false in these cases, and also when the
        /// object has localPlayerAuthority.
        /// </summary>
        public bool AssignClientAuthority(NetworkConnection conn)
        {
            clientAuthorityOwner = conn;
            conn?.link?.Send('A', Net.Message(netId.Value, true));
            return true;
        }
        /// <summary>
        /// Returns true even when conn is not the owner; the engine's version returns false in that
        /// case, as it also does for a player object or one with no owner.
        /// </summary>
        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (clientAuthorityOwner != conn) return true;
            clientAuthorityOwner = null;
            conn?.link?.Send('A', Net.Message(netId.Value, false));
            return true;
        }

        internal NetworkConnection owner => clientAuthorityOwner ?? playerConnection;
        internal NetworkBehaviour[] Behaviours => gameObject.GetComponentsInChildren<NetworkBehaviour>();
        internal static IEnumerable<NetworkIdentity> All => Engine.objects.Select(g => g.GetComponent<NetworkIdentity>()).Where(n => n != null && n.netId.Value != 0);
        internal static NetworkIdentity Find(uint id) => All.FirstOrDefault(n => n.netId.Value == id);

        void OnDestroy() => Net.Despawn(this);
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

        /// <summary>
        /// channelId and cmdName are ignored here, because every message goes over the single
        /// ordered TCP link.
        /// </summary>
        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName)
        {
            if (NetworkServer.active) Net.Run(writer.ToArray(), commands);
            else Net.SendCommand(this, 'C', writer.ToArray());
        }

        /// <summary>
        /// channelId and rpcName are ignored here in the same way.
        /// </summary>
        protected void SendRPCInternal(NetworkWriter writer, int channelId, string rpcName)
        {
            Net.Run(writer.ToArray(), rpcs);
            Net.SendAll('R', writer.ToArray());
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();
        internal static uint nextId = 1;

        /// <summary>
        /// There is no check that the server is active, and a missing NetworkIdentity throws here;
        /// the engine's Spawn logs an error in both cases and spawns nothing.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity.netId.Value != 0) return;
            identity.netId = new NetworkInstanceId(nextId++);
            foreach (NetworkBehaviour b in identity.Behaviours) Net.Call(b.OnStartServer);
            foreach (NetworkConnection conn in connections) Net.SendSpawn(identity, conn);
        }

        /// <summary>
        /// Always returns true; the engine's version returns false when the player has no client
        /// connection or the object has no NetworkIdentity.
        /// </summary>
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            Spawn(obj);
            obj.GetComponent<NetworkIdentity>().AssignClientAuthority(player.GetComponent<NetworkIdentity>().connectionToClient);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) { Net.Despawn(identity); identity.netId = default; }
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
            Weaver.Patch(GetType().Assembly);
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
        /// <summary>
        /// Empty here, so a client's player stays in the match after it leaves; the engine's
        /// default destroys that connection's players.
        /// </summary>
        public virtual void OnServerDisconnect(NetworkConnection conn) { }
    }

    // The frame work of the network: accepting, reading links, spawning, moving, syncing values.
    internal static class Net
    {
        internal static TcpListener listener;
        internal static bool hosting;
        static int nextConnectionId = 1;

        internal static void Call(Action action)
        {
            try { action(); } catch (Exception e) { Engine.PrintException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        // Runs a call that came in a message; the patched method it enters runs as written.
        static void Dispatch(Action action)
        {
            Weaver.dispatching = true;
            Call(action);
            Weaver.dispatching = false;
        }

        internal static byte[] Message(params object[] values) => new NetworkWriter().WriteValues(values).ToArray();

        internal static void SendAll(char kind, byte[] payload)
        {
            foreach (NetworkConnection conn in NetworkServer.connections) conn.link?.Send(kind, payload);
        }

        // A client sends commands only for its player and what it has authority over.
        internal static void SendCommand(NetworkBehaviour b, char kind, byte[] payload)
        {
            if (b.isLocalPlayer || b.hasAuthority) NetworkClient.connection?.link?.Send(kind, payload);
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
            if (target != null) Dispatch(() => entry.call(target, reader));
        }

        // Runs a [Command] or [ClientRpc] method sent by the weaver's patch.
        static void RunCall(NetworkReader reader)
        {
            MethodInfo method = Weaver.methods[reader.ReadInt32()];
            NetworkIdentity identity = NetworkIdentity.Find(reader.ReadPackedUInt32());
            object[] args = method.GetParameters().Select(p => reader.ReadValue(p.ParameterType)).ToArray();
            NetworkBehaviour target = identity?.Behaviours.FirstOrDefault(method.DeclaringType.IsInstanceOfType);
            if (target != null) Dispatch(() => method.Invoke(target, args));
        }

        internal static void SceneLoaded(string scene)
        {
            if (scene != NetworkManager.singleton?.onlineScene) return;
            List<NetworkIdentity> identities = Engine.Objects.Select(g => g.GetComponent<NetworkIdentity>()).Where(n => n != null).ToList();
            if (!hosting)
            {
                for (int i = 0; i < identities.Count; i++) identities[i].netId = new NetworkInstanceId((uint)i + 1);
                return;
            }
            hosting = false;
            foreach (NetworkIdentity identity in identities) NetworkServer.Spawn(identity.gameObject);
            Connect(NetworkClient.connection);
        }

        static void Connect(NetworkConnection conn)
        {
            NetworkServer.connections.Add(conn);
            Call(() => NetworkManager.singleton.OnServerConnect(conn));
            if (!conn.isConnected) return;
            foreach (NetworkIdentity spawned in NetworkIdentity.All.ToList()) SendSpawn(spawned, conn);
            GameObject player = Object.Instantiate(NetworkManager.singleton.playerPrefab);
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.playerConnection = conn;
            conn.playerControllers.Add(new PlayerController { gameObject = player });
            NetworkServer.Spawn(player);
            if (conn.isLocal) StartLocalPlayer(identity);
        }

        static void StartLocalPlayer(NetworkIdentity identity)
        {
            identity.isLocalPlayer = true;
            foreach (NetworkBehaviour b in identity.Behaviours) Call(b.OnStartLocalPlayer);
        }

        // Tells a client to make an object from the same prefab: netId, prefab, place, owner, state.
        internal static void SendSpawn(NetworkIdentity identity, NetworkConnection conn)
        {
            int prefab = Engine.assets.IndexOf(identity.gameObject.prefab);
            if (conn.link == null || prefab < 0) return;
            var writer = new NetworkWriter().WriteValues(identity.netId.Value, prefab, identity.transform.position, identity.transform.rotation, identity.owner == conn);
            foreach (NetworkBehaviour b in identity.Behaviours) b.OnSerialize(writer, true);
            conn.link.Send('S', writer.ToArray());
        }

        static void Spawned(NetworkReader reader)
        {
            uint id = reader.ReadPackedUInt32();
            GameObject prefab = Engine.assets[reader.ReadInt32()];
            GameObject obj = Object.Instantiate(prefab, reader.ReadVector3(), (Quaternion)reader.ReadValue(typeof(Quaternion)));
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = new NetworkInstanceId(id);
            bool owned = reader.ReadBoolean(), player = prefab == NetworkManager.singleton.playerPrefab;
            if (owned && player) identity.playerConnection = NetworkClient.connection;
            else if (owned) identity.clientAuthorityOwner = NetworkClient.connection;
            foreach (NetworkBehaviour b in identity.Behaviours) Call(() => b.OnDeserialize(reader, true));
            if (owned && player) StartLocalPlayer(identity);
        }

        internal static void Despawn(NetworkIdentity identity)
        {
            if (NetworkServer.active && identity.netId.Value != 0) SendAll('D', Message(identity.netId.Value));
        }

        // The network transform: positions and rotations of spawned objects.
        static byte[] Positions(Func<NetworkIdentity, bool> which)
        {
            var writer = new NetworkWriter();
            foreach (NetworkIdentity i in NetworkIdentity.All.Where(i => i.gameObject.prefab != null && which(i)))
                writer.WriteValues(i.netId.Value, i.transform.position, i.transform.rotation);
            return writer.ToArray();
        }

        // From a client (conn) only what it owns is moved; on a client, all it does not own.
        static void Move(byte[] payload, NetworkConnection conn)
        {
            var reader = new NetworkReader(payload);
            Dictionary<uint, NetworkIdentity> identities = NetworkIdentity.All.GroupBy(i => i.netId.Value).ToDictionary(g => g.Key, g => g.First());
            while (!reader.AtEnd)
            {
                identities.TryGetValue(reader.ReadPackedUInt32(), out NetworkIdentity identity);
                Vector3 position = reader.ReadVector3();
                var rotation = (Quaternion)reader.ReadValue(typeof(Quaternion));
                if (identity == null || (conn == null ? identity.hasAuthority : identity.owner != conn)) continue;
                identity.transform.position = position;
                identity.transform.rotation = rotation;
            }
        }

        internal static void Poll()
        {
            if (NetworkServer.active && listener != null)
            {
                while (listener.Pending())
                    Connect(new NetworkConnection { connectionId = nextConnectionId++, link = new Link(listener.AcceptSocket()) });
                foreach (NetworkConnection conn in NetworkServer.connections.Where(c => c.link != null).ToList())
                {
                    foreach (var (kind, payload) in conn.link.Receive())
                        if (kind == 'C') Run(payload, NetworkBehaviour.commands);
                        else if (kind == 'M') RunCall(new NetworkReader(payload));
                        else if (kind == 'T') Move(payload, conn);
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
            byte[] positions = null;
            foreach (var (kind, payload) in link.Receive())
            {
                var reader = new NetworkReader(payload);
                if (kind == 'R') Run(payload, NetworkBehaviour.rpcs);
                else if (kind == 'M') RunCall(reader);
                else if (kind == 'S') Spawned(reader);
                else if (kind == 'T') positions = payload;
                else if (NetworkIdentity.Find(reader.ReadPackedUInt32()) is NetworkIdentity identity)
                {
                    if (kind == 'A') identity.clientAuthorityOwner = reader.ReadBoolean() ? NetworkClient.connection : null;
                    else if (kind == 'D') Object.Destroy(identity.gameObject);
                    else if (kind == 'V') Weaver.SetSyncVar(identity, reader);
                    else foreach (NetworkBehaviour b in identity.Behaviours) Call(() => b.OnDeserialize(reader, false));
                }
            }
            if (positions != null) Move(positions, null);
            if (link.closed) NetworkManager.singleton.StopClient();
        }

        internal static void EndOfFrame()
        {
            List<NetworkBehaviour> behaviours = Engine.Objects.SelectMany(g => g.components).OfType<NetworkBehaviour>().ToList();
            foreach (NetworkBehaviour b in behaviours)
                foreach (FieldInfo f in Weaver.SyncVars(b.GetType()))
                {
                    object value = f.GetValue(b);
                    bool changed = b.lastValues.TryGetValue(f.Name, out object last) && !Equals(last, value);
                    b.lastValues[f.Name] = value;
                    if (!changed) continue;
                    string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
                    if (hook != null) Engine.Send(b, hook, value);
                    if (NetworkServer.active && b.netId.Value != 0 && !Weaver.Serializes(b)) SendAll('V', Message(b.netId.Value, Weaver.syncVars.IndexOf(f), value));
                }
            if (NetworkServer.active)
            {
                foreach (NetworkIdentity identity in NetworkIdentity.All.Where(i => i.Behaviours.Any(b => b.Dirty)).ToList())
                {
                    var writer = new NetworkWriter();
                    writer.Write(identity.netId);
                    foreach (NetworkBehaviour b in identity.Behaviours) b.OnSerialize(writer, false);
                    SendAll('U', writer.ToArray());
                }
                foreach (NetworkConnection conn in NetworkServer.connections.Where(c => c.link != null))
                    conn.link.Send('T', Positions(i => i.owner != conn));
            }
            else NetworkClient.connection?.link?.Send('T', Positions(i => i.hasAuthority));
            foreach (NetworkBehaviour b in behaviours) b.ClearDirtyBits();
        }

        internal static void Reset()
        {
            nextConnectionId = 1;
            NetworkServer.nextId = 1;
            listener?.Stop();
            listener = null;
            foreach (NetworkConnection conn in NetworkServer.connections.Append(NetworkClient.connection).Where(c => c != null)) conn.link?.Close();
            NetworkServer.connections.Clear();
            NetworkServer.active = NetworkClient.active = hosting = false;
            NetworkClient.connection = null;
        }
    }

    // The engine's build step, done at start: each [Command] method called on a client is sent to
    // run on the host, each [ClientRpc] method called on the host runs there and in every client.
    internal static class Weaver
    {
        internal static List<MethodInfo> methods;
        internal static List<FieldInfo> syncVars = new List<FieldInfo>();
        internal static bool dispatching;
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void Patch(Assembly assembly)
        {
            if (methods != null) return;
            Type[] types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(NetworkBehaviour))).OrderBy(t => t.MetadataToken).ToArray();
            methods = types.SelectMany(t => t.GetMethods(Members)).Where(m => m.IsDefined(typeof(CommandAttribute)) || m.IsDefined(typeof(ClientRpcAttribute))).ToList();
            syncVars = types.SelectMany(t => t.GetFields(Members)).Where(f => f.IsDefined(typeof(SyncVarAttribute))).ToList();
            var harmony = new Harmony("UnityEngine.Networking");
            var prefix = new HarmonyMethod(typeof(Weaver).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic));
            foreach (MethodInfo method in methods) harmony.Patch(method, prefix);
        }

        static bool Prefix(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
        {
            if (dispatching) { dispatching = false; return true; }
            bool rpc = __originalMethod.IsDefined(typeof(ClientRpcAttribute));
            if (NetworkServer.active && !rpc) return true;
            if (!NetworkServer.active && rpc) { Debug.LogError("RPC Function " + __originalMethod.Name + " called on client."); return false; }
            byte[] message = new NetworkWriter().WriteValues(methods.IndexOf((MethodInfo)__originalMethod), __instance.netId.Value).WriteValues(__args).ToArray();
            if (rpc) Net.SendAll('M', message);
            else Net.SendCommand(__instance, 'M', message);
            return rpc;
        }

        internal static IEnumerable<FieldInfo> SyncVars(Type type) => syncVars.Where(f => f.DeclaringType.IsAssignableFrom(type));

        // A script without its own OnSerialize has its SyncVars sent field by field.
        internal static bool Serializes(NetworkBehaviour b) => b.GetType().GetMethod(nameof(NetworkBehaviour.OnSerialize)).DeclaringType != typeof(NetworkBehaviour);

        internal static void SetSyncVar(NetworkIdentity identity, NetworkReader reader)
        {
            FieldInfo field = syncVars[reader.ReadInt32()];
            object value = reader.ReadValue(field.FieldType);
            foreach (NetworkBehaviour b in identity.Behaviours.Where(field.DeclaringType.IsInstanceOfType)) field.SetValue(b, value);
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

        /// <summary>
        /// Always returns true and prepares nothing, since the sockets are made in StartAsServer
        /// and StartAsClient; the engine's StartAsServer and StartAsClient return false unless
        /// Initialize ran first.
        /// </summary>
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
                // The message goes to loopback at broadcastPort, so only programs on this machine
                // hear it; the engine's discovery broadcasts on the local network.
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
