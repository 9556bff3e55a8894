/*
 * Lets the client that owns the drone aim and fire grenades with the mouse. Pressing Space creates
 * a local AOE preview, the preview follows the mouse while Space is held, and releasing Space
 * sends the aim point to the server, removes the preview and starts the cooldown. On the server,
 * FireGrenade creates a hidden AOE and a LauncherMissile aimed at that point and spawns both. An
 * RPC then shows the AOE only on the owner's client. While the cooldown runs, the child Grenade
 * sprite is drawn faded.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class ProjectileLauncher : NetworkBehaviour
{
    public float Cooldown;
    /// <summary>
    /// Seconds left before the next throw. At zero or below, aiming is allowed.
    /// </summary>
    private float _CooldownRemaining;
    public GameObject AOE;
    public GameObject Projectile;
    /// <summary>
    /// The local preview only. It is never spawned on the network, and while it exists no second
    /// preview is created.
    /// </summary>
    private GameObject currentAOE;

    SpriteRenderer _GrenadeSpriteRenderer;

    //Methods

    void Start()
    {
        //Start the CooldownRemaining at 0
        _CooldownRemaining = 0;
        //We get the sprite renderer of the child GameObject Grenade 
        _GrenadeSpriteRenderer = gameObject.transform.Find("Grenade").gameObject.GetComponent<SpriteRenderer>();
    }

    // Update is called once per frame
    void Update()
    {

        // Only the client with authority over this drone aims and fires.
        if (!hasAuthority)
        {
            return;
        }
        //If there's still to wait for the Cooldown 
        //we substract the time passed to  the CooldownRemaining
        //we set the alpha low on the RenderSprite
        if (_CooldownRemaining > 0)
        {
            // Because both cooldown checks run in the same frame, the frame whose subtraction
            // crosses zero already restores full alpha and accepts input. For example, with
            // Cooldown 3 at 60 fps, the sprite is faded for about 180 frames.
            _CooldownRemaining -= Time.deltaTime;
            _GrenadeSpriteRenderer.color = new Color(1f, 1f, 1f, .3f);
        }
        //If there's nothing to wait for on the cooldown
        //We set the alpha to full on the Render Sprite
        if (_CooldownRemaining <= 0)
        {

            _GrenadeSpriteRenderer.color = new Color(1f, 1f, 1f, 1f);

            //We get the mouse world position from the camera
            Vector3 mousePos = Mouse.GetWorldPosition();
            //If spaces was pressed on this frame, and no other aoe is alive, we create the aoe on the mouse position
            if (Input.GetKeyDown(KeyCode.Space) && currentAOE == null)
            {
                // Unity treats a destroyed object as null, so a new preview can start once the
                // previous one has been destroyed.
                currentAOE = Instantiate(AOE, mousePos, Quaternion.identity);
            }
            //If there's an AOE alive, we move it with the mouse
            if (currentAOE != null)
            {
                if (Input.GetKey(KeyCode.Space))
                {
                    currentAOE.transform.position = mousePos;
                }
                //If we release the space, we generate the grenade and destroy the AOE
                if (Input.GetKeyUp(KeyCode.Space))
                {
                    // The release position becomes the missile's target. Resetting the cooldown
                    // here blocks the next throw until it runs out.
                    CallCmd_FireGrenade(mousePos);
                    Destroy(currentAOE);

                    //We set the waiting Cooldown to the original state
                    _CooldownRemaining = Cooldown;
                }
            }
        }

    }

    //Doesn't affect the authoritative server
    public void SetGrenadeVisibility(bool active)
    {
        // Shows or hides the Grenade child locally only; nothing is sent over the network.
        gameObject.transform.Find("Grenade").gameObject.SetActive(active);
    }

    //RPCs and Commands

    [Command]
    void Cmd_FireGrenade(Vector3 mousePos)
    {
        FireGrenade(mousePos);
    }

    [ClientRpc]
    void Rpc_ShouldSeeAOE(GameObject aoe)
    {

        // On each client, the AOE renderer is enabled only when that client has authority over
        // this drone, so only the owner sees the target circle.
        aoe.GetComponent<SpriteRenderer>().enabled = GetComponent<DroneController>().hasAuthority; //Solo el dueño de este drone puede ver el aoe, o no.

    }

    //Methods

    void FireGrenade(Vector3 mousePos)
    {
        GameObject aoe = Instantiate(AOE, mousePos, Quaternion.identity);
        // Hidden on the server copy; visibility is decided per client by Rpc_ShouldSeeAOE.
        aoe.GetComponent<SpriteRenderer>().enabled = false;
        GameObject projectile = Instantiate(Projectile, gameObject.transform.position, Quaternion.identity);
        LauncherMissile missile = projectile.GetComponent<LauncherMissile>();
        // Sets the target through the sync var property, so clients receive it with the spawned
        // missile.
        missile.NetworkTarget = mousePos;
        missile.AOE = aoe;
        // Next excludes its upper bound, so the spin is a whole number from -260 to -161.
        missile.GetComponent<Movement>().AngularVelocity = new System.Random().Next(-260, -160);

        // Both objects are spawned before the RPC so that clients can resolve the AOE by netId.
        NetworkServer.Spawn(aoe);
        NetworkServer.Spawn(projectile);
        Rpc_ShouldSeeAOE(aoe);
    }

    void UNetVersion()
    {
    }
    #region Commands
    protected static void InvokeCmdCmd_FireGrenade(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active) { Debug.LogError("Command Cmd_FireGrenade called on client."); return; }
        ((ProjectileLauncher)obj).Cmd_FireGrenade(reader.ReadVector3());
    }

    //CommandsCalls

    public void CallCmd_FireGrenade(Vector3 mousePos)
    {
        //Check if client is calling this method

        if (!NetworkClient.active) { Debug.LogError("Command function Cmd_FireGrenade called on server."); return; }

        // On a host, the grenade is fired directly without building a message.
        if (isServer)
        {
            Cmd_FireGrenade(mousePos);
            return;
        }

        //Declaration of NetworkWriter and Command Type
        NetworkWriter networkWriter = new NetworkWriter();
        // The layout is a short, the command type, the hash, the netId and then the Vector3 that
        // InvokeCmdCmd_FireGrenade reads back.
        networkWriter.Write((short)0);
        networkWriter.Write(MsgType.Command);

        //Writing Command code on the packet with the Network identity component
        networkWriter.WritePackedUInt32((uint)kCmdCmd_FireGrenade);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(mousePos);

        //Send packet to server
        SendCommandInternal(networkWriter, 0, "Cmd_FireGrenade");
    }
    #endregion
    #region RCPs
    protected static void InvokeRpcRpc_ShouldSeeAOE(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkClient.active) { Debug.LogError("RPC Rpc_ShouldSeeAOE called on server."); return; }
        ((ProjectileLauncher)obj).Rpc_ShouldSeeAOE(reader.ReadGameObject());
    }
    #endregion
    #region SyncVar Boilerplate
    static int kCmdCmd_FireGrenade;
    static int kRpcRpc_ShouldSeeAOE;
    static ProjectileLauncher()
    {
        
        kCmdCmd_FireGrenade = -1548366878;
        NetworkBehaviour.RegisterCommandDelegate(typeof(ProjectileLauncher), kCmdCmd_FireGrenade, new NetworkBehaviour.CmdDelegate(InvokeCmdCmd_FireGrenade));
        
        kRpcRpc_ShouldSeeAOE = -1552432201;
        NetworkBehaviour.RegisterRpcDelegate(typeof(ProjectileLauncher), kRpcRpc_ShouldSeeAOE, new NetworkBehaviour.CmdDelegate(InvokeRpcRpc_ShouldSeeAOE));
        NetworkCRC.RegisterBehaviour("ProjectileLauncher", 0);
    }

    /// <summary>
    /// This type has no sync vars, so nothing is written and false is returned.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        bool isDirty = default(bool);
        return isDirty;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
    }

    #endregion
}
