/*
 * A networked missile that steers toward a synced target every frame and, on the server, detonates
 * into a stun area. Every peer runs Kinematic.Seek and Rotation.Do on the shared Movement, so each
 * copy moves locally. Only the server decides when to explode, stuns the NPCs inside the AOE
 * collider and starts the explosion chain. That chain runs Cmd_Explosion, then Rpc_Explosion,
 * which draws the explosion prefab on each client and sends Cmd_Explosion2 to destroy the AOE and
 * the missile. Collisions on the server bend the target off the contact normal and slow the
 * missile, and Target reaches clients through OnSerialize.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class LauncherMissile : NetworkBehaviour
{

    //Syncvars

    [SyncVar]
    private Vector3 Target;

    public Vector3 NetworkTarget
    {
        get
        {
            return Target;
        }
        set
        {
            // Assigns Target and raises dirty bit 1, the bit that OnSerialize and OnDeserialize
            // test. Writing Target directly would not be sent to clients.
            SetSyncVar(value, ref Target, 1u);
        }
    }

    //

    public GameObject AOE;
    public GameObject ExplosionPrefab;
    private Movement movement;
    /// <summary>
    /// Latches on the first detonation, so the frames before the server destroys the object cannot
    /// stun or explode again.
    /// </summary>
    private bool exploded;

    void Awake()
    {
        movement = GetComponent<Movement>();
    }

    // Update is called once per frame
    void Update()
    {

        // Runs before the server check so every peer moves its own copy. The return value feeds
        // the detonation test below.
        bool notArrived = Kinematic.Seek(movement, Target);
        Rotation.Do(movement);


        if (!isServer){
            return;
        }
        
        // Detonates once, either when Seek returns true while an AOE is attached or when
        // MaxVelocity falls under 0.5. Reflect drives MaxVelocity down by a factor of 2/3 per
        // bounce: a start of 9 becomes 6, 4, 2.67, 1.78, 1.19, 0.79, 0.53 and then 0.35 after
        // eight bounces.
        if (!exploded && ((notArrived && AOE != null) || movement.MaxVelocity < .5f))
        {            
            exploded = true;
            // A stalled missile pulls the AOE to the point where it stopped, so the stun lands
            // there rather than at the target.
            if (movement.MaxVelocity < .5f)
            {
                AOE.transform.position = movement.Position;
            }
            List<GameObject> npcs = NPCUtils.GetAllNPCsInZone(AOE.GetComponent<CircleCollider2D>(), 1f);
            foreach (GameObject npc in npcs)
            {
                Cmd_ChangeStatus(npc, NPCController.Status.Stun);
            }
            // Runs after every NPC in the zone has been stunned. The chain ends by destroying AOE
            // and this object on the server.
            Cmd_Explosion(AOE, gameObject);
        }
    }
    #region Commands
    [Command]
    void Cmd_Explosion(GameObject AOE, GameObject grenade)
    {
        Rpc_Explosion(AOE, grenade);
    }
    [Command]
    void Cmd_Explosion2(GameObject AOE, GameObject grenade)
    {
        // Destroys only this missile and its own AOE; calls that name any other objects do
        // nothing.
        if (grenade != gameObject || AOE != this.AOE)
        {
            return;
        }
        NetworkServer.Destroy(AOE);
        NetworkServer.Destroy(grenade);

    }
    [Command]
    void Cmd_ChangeStatus(GameObject npc, NPCController.Status status)
    {
        // The status is set on the server copy first, then mirrored to every client by the RPC.
        npc.GetComponent<NPCController>().ChangeStatus(status);
        Rpc_ChangeStatus(npc, status);
    }
    #endregion
    #region ClientRPC
    [ClientRpc]
    void Rpc_Explosion(GameObject AOE, GameObject grenade)
    {
        // Each client draws the explosion at the missile's current position, then asks the server
        // to remove the pair.
        Instantiate(ExplosionPrefab, grenade.transform.position, Quaternion.identity);
        Cmd_Explosion2(AOE, grenade);
    }

    [ClientRpc]
    void Rpc_ChangeStatus(GameObject npc, NPCController.Status status)
    {
        npc.GetComponent<NPCController>().ChangeStatus(status);
    }
    #endregion
    #region OtherMethods
    void OnCollisionEnter2D(Collision2D collision)
    {
        Reflect(collision);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        Reflect(collision);
    }

    /// <summary>
    /// Runs for both enter and stay, so a missile pressed against a wall is redirected and slowed
    /// on every physics step. Example: target (10,0), contact (4,0), normal (-1,0). The offset
    /// (6,0) reflects to (-6,0), half of it is (-3,0), and the new target is (1,0).
    /// </summary>
    private void Reflect(Collision2D collision)
    {
        //Hacerlo solo si esta del lado del server

        if (!isServer){
            return;
        }

        // With a buffer of one, GetContacts fills in at most the first contact point.
        ContactPoint2D[] contacts = new ContactPoint2D[1];
        int num = collision.GetContacts(contacts);

        ContactPoint2D c = contacts[0];

        Vector3 actual = Target - (Vector3)c.point;

        Vector3 reflecting = Vector3.Reflect(actual, (Vector3)c.normal);

        NetworkTarget = (Vector3)c.point + reflecting / 2;
        movement.MaxVelocity = movement.MaxVelocity * 2f / 3f;
        // Target already holds the redirected value here, so the AOE follows the new aim.
        AOE.transform.position = Target;
    }
    #endregion
    #region UNetVersion
    void UNetVersion()
    {
    }
    #endregion
    #region SyncVar Boilerplate
    static int kCmdCmd_Explosion;
    static int kRpcRpc_Explosion;
    static int kCmdCmd_Explosion2;
    static int kCmdCmd_ChangeStatus;
    static int kRpcRpc_ChangeStatus;
    /// <summary>
    /// Server-side dispatchers. Each one reads its arguments in the order the sender wrote them and
    /// refuses to run when the server is not active.
    /// </summary>
    protected static void InvokeCmdCmd_Explosion(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_Explosion called on client."); return; }
        ((LauncherMissile)obj).Cmd_Explosion(reader.ReadGameObject(), reader.ReadGameObject());
    }

    protected static void InvokeCmdCmd_Explosion2(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_Explosion2 called on client."); return; }
        ((LauncherMissile)obj).Cmd_Explosion2(reader.ReadGameObject(), reader.ReadGameObject());
    }

    protected static void InvokeCmdCmd_ChangeStatus(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_ChangeStatus called on client."); return; }
        ((LauncherMissile)obj).Cmd_ChangeStatus(reader.ReadGameObject(), (NPCController.Status)reader.ReadInt32());
    }

    /// <summary>
    /// Client-side dispatchers, with the same read order and a guard on the client side.
    /// </summary>
    protected static void InvokeRpcRpc_Explosion(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active) { Debug.LogError("RPC Rpc_Explosion called on server."); return; }
        ((LauncherMissile)obj).Rpc_Explosion(reader.ReadGameObject(), reader.ReadGameObject());
    }

    protected static void InvokeRpcRpc_ChangeStatus(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active) { Debug.LogError("RPC Rpc_ChangeStatus called on server."); return; }
        ((LauncherMissile)obj).Rpc_ChangeStatus(reader.ReadGameObject(), (NPCController.Status)reader.ReadInt32());
    }


    /// <summary>
    /// Registers each handler under its fixed hash so that incoming command and RPC messages for
    /// this type reach the right Invoke method. The values must match the ones senders write.
    /// </summary>
    static LauncherMissile()
    {
        kCmdCmd_Explosion = -72637828;
        NetworkBehaviour.RegisterCommandDelegate(typeof(LauncherMissile), kCmdCmd_Explosion, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_Explosion));
        kCmdCmd_Explosion2 = 2043194678;
        NetworkBehaviour.RegisterCommandDelegate(typeof(LauncherMissile), kCmdCmd_Explosion2, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_Explosion2));
        kCmdCmd_ChangeStatus = 1542803195;
        NetworkBehaviour.RegisterCommandDelegate(typeof(LauncherMissile), kCmdCmd_ChangeStatus, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_ChangeStatus));
        kRpcRpc_Explosion = 2086105810;
        NetworkBehaviour.RegisterRpcDelegate(typeof(LauncherMissile), kRpcRpc_Explosion, new NetworkBehaviour.CmdDelegate(InvokeRpcRpc_Explosion));
        kRpcRpc_ChangeStatus = -165767451;
        NetworkBehaviour.RegisterRpcDelegate(typeof(LauncherMissile), kRpcRpc_ChangeStatus, new NetworkBehaviour.CmdDelegate(InvokeRpcRpc_ChangeStatus));
        NetworkCRC.RegisterBehaviour("LauncherMissile", 0);
    }
    /// <summary>
    /// With forceAll, only Target is written, as a full snapshot. Otherwise the dirty mask comes
    /// first and Target follows only when bit 1 is set. The return value says whether anything
    /// beyond the mask was written.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        if (forceAll)
        {
            writer.Write(Target);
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
            writer.Write(Target);
        }
        if (!objectWritten)
        {
            writer.WritePackedUInt32(base.syncVarDirtyBits);
        }
        return objectWritten;
    }

    /// <summary>
    /// Mirrors OnSerialize. The initial state carries no mask; later updates read the mask and then
    /// read Target if bit 1 is set. The read order must match the write order.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            Target = reader.ReadVector3();
            return;
        }
        int num = (int)reader.ReadPackedUInt32();
        if ((num & 1) != 0)
        {
            Target = reader.ReadVector3();
        }
    }
    #endregion

}
