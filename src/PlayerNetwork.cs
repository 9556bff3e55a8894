/*
 * A per-player network object that records whether its owner plays or only watches, and that
 * spawns the player's drone. On the local player, OnStartLocalPlayer stores the net id, finds the
 * GameManager and reports playing. Until the game starts, P and V switch between playing and
 * viewing. isPlaying is a sync var under dirty bit 1, and only NetworkisPlaying on the server
 * writes it. Commands and RPCs are sent by hand-built Call methods and come back through static
 * Invoke methods registered in the static constructor. Drone spawning runs on the server; every
 * client then parents and skins the drone, and the owning client points its camera at it.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class PlayerNetwork : NetworkBehaviour
{

    //Components

    private NetworkInstanceId m_NetId;
    /// <summary>
    /// Set only in OnStartLocalPlayer, so it stays null on copies that are not the local player.
    /// </summary>
    private GameManager gm;
    public GameObject m_DronePrefab;

    //Attributes

    [SyncVar]
    public bool isPlaying;

    public bool NetworkisPlaying
    {
        get
        {
            return isPlaying;
        }
        set
        {
            // Setting the value through here marks dirty bit 1, so OnSerialize sends the new
            // value.
            SetSyncVar(value, ref isPlaying, 1u);
        }
    }

    //Commands (from client to server)

    [Command]
    public void CmdChangeIsPlaying(bool newIsPlaying)
    {
        // Runs on the server. The synced flag changes first, so the CmdComputePlayers call that
        // follows already sees the new value.
        NetworkisPlaying = newIsPlaying;

        FindObjectOfType<GameManager>().CmdComputePlayers();
    }

    //Methods (from client to server)

    public void CallCmdChangeIsPlaying(bool newIsPlaying)
    {
        //Check if client is calling this method
        if (!NetworkClient.active) { Debug.LogError("Command function CmdChangeIsPlaying called on server."); return; }

        // On a host the client is also the server, so the command body runs directly instead of
        // being sent as a message.
        if (isServer)
        {
            CmdChangeIsPlaying(newIsPlaying);
            return;
        }

        //Declaration of NetworkWriter and Command Type
        NetworkWriter networkWriter = new NetworkWriter();
        // The write order is the message layout: a short, the command message type, the handler
        // hash, this object's netId, then the argument. The server picks the handler by the hash
        // and the object by the netId, and InvokeCmdCmdChangeIsPlaying then reads only the bool.
        networkWriter.Write((short)0);
        networkWriter.Write(MsgType.Command);

        //Writing Command code on the packet with the Network identity component
        networkWriter.WritePackedUInt32((uint)kCmdCmdChangeIsPlaying);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(newIsPlaying);

        //Send packet to server
        SendCommandInternal(networkWriter, 0, "CmdChangeIsPlaying");
    }

    /// <summary>
    /// Reads exactly the single bool that CallCmdChangeIsPlaying wrote after the netId.
    /// </summary>
    protected static void InvokeCmdCmdChangeIsPlaying(NetworkBehaviour obj, NetworkReader reader)
    {
        //Call the method in the server's machine if the packet received has the coresponding code
        
        if (!NetworkServer.active) { Debug.LogError("Command CmdChangeIsPlaying called on client."); return; }
        ((PlayerNetwork)obj).CmdChangeIsPlaying(reader.ReadBoolean());
    }

    /// <summary>
    /// Reads the player object, then playerNumber and playerCount as packed integers. A sender must
    /// write them in that order.
    /// </summary>
    protected static void InvokeCmdCmd_SpawnDrone(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_SpawnDrone called on client."); return; }
        ((PlayerNetwork)obj).Cmd_SpawnDrone(reader.ReadGameObject(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
    }

    protected static void InvokeCmdCmd_SpawnViewer(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_SpawnViewer called on client."); return; }
        ((PlayerNetwork)obj).Cmd_SpawnViewer();
    }

    [Command]
    public void Cmd_SpawnDrone(GameObject player, int playerNumber, int playerCount)
    {

        //Esto pasa del lado del server
        SpawnDrone(gameObject, playerNumber, playerCount);
    }

    [Command]
    public void Cmd_SpawnViewer()
    {
        CallRpc_SetViewerCam();
    }

    void SpawnDrone(GameObject player, int playerNumber, int playerCount)
    {
        // Looks up the spawn point named "Player" plus playerNumber under PlayerSpawns; for
        // example, playerNumber 2 uses Player2. A missing PlayerSpawns object or child throws
        // here.
        GameObject playerSpawns = GameObject.Find("PlayerSpawns");
        GameObject drone = Instantiate(m_DronePrefab, playerSpawns.transform.Find("Player" + playerNumber).position, new Quaternion(0, 0, 0, 0));
        // The drone is spawned with client authority for the player before the RPC goes out, so
        // clients can resolve both objects by netId when the RPC arrives.
        NetworkServer.SpawnWithClientAuthority(drone, player);
        Rpc_SetLocalObjects(player, drone, playerNumber);
    }

    [ClientRpc]
    void Rpc_SetLocalObjects(GameObject player, GameObject drone, int playerNumber) //Especificamente esta llamada a Rpc_SetLocalObjects runea en TODOS loc ientes
    {
        drone.transform.parent = player.transform;

        // PlayerId links the drone to its owner's NetworkIdentity, and ZoneOfInfluence later tests
        // that identity for authority.
        drone.GetComponent<DroneController>().PlayerId = player.GetComponent<NetworkIdentity>();

        drone.GetComponent<DroneController>().SetSkin(playerNumber);

        // m_NetId is set only on the local player's copy. As a result, only the owning client
        // makes the camera follow the drone and shows the grenade sprite; on other clients the ids
        // differ.
        if (m_NetId == player.GetComponent<NetworkIdentity>().netId)
        {
            Camera.main.GetComponent<CameraController>().SetTarget(drone);
            drone.GetComponent<ProjectileLauncher>().SetGrenadeVisibility(true);
        }
    }

    [ClientRpc]
    void Rpc_SetViewerCam(){

        // Only a local player who is not playing zooms the orthographic camera out to size 200.
        if (isLocalPlayer)
        {
            if (!isPlaying)
            {
                Camera.main.orthographicSize = 200;
            }
        }
    }

    //RPCs Calls (from server to client)

    public void CallRpc_SetViewerCam(){
        //Check if server is calling this method
        if (!NetworkServer.active) { Debug.LogError("RPC Function Rpc_SetViewerCam called on client."); return; }

        //Declaration of NetworkWriter and Rpc Type
        NetworkWriter networkWriter = new NetworkWriter();
        // Uses the same layout as a command send, but with the RPC message type and no arguments,
        // so InvokeRpcRpc_SetViewerCam reads nothing more.
        networkWriter.Write((short)0);
        networkWriter.Write(MsgType.Rpc);

        //Writing Rpc code on the packet with the Network identity component
        networkWriter.WritePackedUInt32((uint)kRpcRpc_SetViewerCam);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);

        //Send packet to clients
        SendRPCInternal(networkWriter, 0, "Rpc_SetViewerCam");
    }

    protected static void InvokeRpcRpc_SetLocalObjects(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active) { Debug.LogError("RPC Rpc_SetLocalObjects called on server."); return; }
        ((PlayerNetwork)obj).Rpc_SetLocalObjects(reader.ReadGameObject(), reader.ReadGameObject(), (int)reader.ReadPackedUInt32());
    }

    protected static void InvokeRpcRpc_SetViewerCam(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active) { Debug.LogError("RPC Rpc_SetViewerCam called on server."); return; }
        ((PlayerNetwork)obj).Rpc_SetViewerCam();
    }

    //Commands Calls (from client to server)
    public void CallCmd_SpawnViewer()
    {
        //Check if client is calling this method

        if (!NetworkClient.active) { Debug.LogError("Command function Cmd_SpawnViewer called on server."); return; }

        // Host shortcut, the same as in CallCmdChangeIsPlaying.
        if (isServer)
        {
            Cmd_SpawnViewer();
            return;
        }

        //Declaration of NetworkWriter and Command Type
        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write(MsgType.Command);

        //Writing Command code on the packet with the Network identity component
        networkWriter.WritePackedUInt32((uint)kCmdCmd_SpawnViewer);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);

        //Send packet to server
        SendCommandInternal(networkWriter, 0, "Cmd_SpawnViewer");
    }


    void UNetVersion()
    {
    }


    override public void OnStartLocalPlayer()
    {
        // Stored for the ownership comparison in Rpc_SetLocalObjects.
        m_NetId = GetComponent<NetworkIdentity>().netId;

        gm = FindObjectOfType<GameManager>();

        // Every new local player starts out playing, which updates the server flag and the player
        // count.
        CallCmdChangeIsPlaying(true);
        
    }


    public void Update(){

        
        // isLocalPlayer is tested first, so gm, which only the local player sets, is never read on
        // other copies. Once the game has started, the role is fixed.
        if (!isLocalPlayer || gm.GetGameStarted()){
            return;
        }

        // GetKeyDown fires once per press. If P and V go down in the same frame, P wins.
        if (Input.GetKeyDown(KeyCode.P)){
            CallCmdChangeIsPlaying(true);
            gm.ChangeRole("Player");
        }
        else if (Input.GetKeyDown(KeyCode.V)){
            CallCmdChangeIsPlaying(false);
            gm.ChangeRole("Viewer");
        }
        
    }


    #region SyncVar Boilerplate

    /// <summary>
    /// With forceAll, the bool is written alone. Otherwise the dirty mask comes first, followed by
    /// isPlaying only when bit 1 is set.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        if (forceAll)
        {
            writer.Write(isPlaying);
            return true;
        }
        bool objectWritten = false;
        if ((base.syncVarDirtyBits & 1u) != 0u)
        {
            if (!objectWritten)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                objectWritten = true;
            }
            writer.Write(isPlaying);
        }
        if (!objectWritten)
        {
            writer.WritePackedUInt32(base.syncVarDirtyBits);
        }
        return objectWritten;
    }

    /// <summary>
    /// Must read in the same order OnSerialize writes: no mask for the initial state, mask first
    /// for updates.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            isPlaying = reader.ReadBoolean();
            return;
        }
        int num = (int)reader.ReadPackedUInt32();
        if ((num & 1) != 0)
        {
            isPlaying = reader.ReadBoolean();
        }
    }

    #endregion
    
    static int kCmdCmdChangeIsPlaying;
    static int kCmdCmd_SpawnDrone;
    static int kCmdCmd_SpawnViewer;
    static int kRpcRpc_SetLocalObjects;
    static int kRpcRpc_SetViewerCam;

    /// <summary>
    /// Maps each command and RPC hash to its Invoke method for this type. Senders must write these
    /// same values.
    /// </summary>
    static PlayerNetwork()
    {

        kCmdCmdChangeIsPlaying = 2071202279;
        NetworkBehaviour.RegisterCommandDelegate(typeof(PlayerNetwork), kCmdCmdChangeIsPlaying, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdChangeIsPlaying));

        kCmdCmd_SpawnDrone = 1702235087;
        NetworkBehaviour.RegisterCommandDelegate(typeof(PlayerNetwork), kCmdCmd_SpawnDrone, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_SpawnDrone));

        kCmdCmd_SpawnViewer = 1736404027;
        NetworkBehaviour.RegisterCommandDelegate(typeof(PlayerNetwork), kCmdCmd_SpawnViewer, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_SpawnViewer));

        kRpcRpc_SetLocalObjects = 196522063;
        NetworkBehaviour.RegisterRpcDelegate(typeof(PlayerNetwork), kRpcRpc_SetLocalObjects, new NetworkBehaviour.CmdDelegate(InvokeRpcRpc_SetLocalObjects));
        
        kRpcRpc_SetViewerCam = -346196745;
        NetworkBehaviour.RegisterRpcDelegate(typeof(PlayerNetwork), kRpcRpc_SetViewerCam, new NetworkBehaviour.CmdDelegate(InvokeRpcRpc_SetViewerCam));

        NetworkCRC.RegisterBehaviour("PlayerNetwork", 0);
    }
    

}
