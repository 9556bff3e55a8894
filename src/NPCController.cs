/*
 * Runs an NPC's per-step behaviour and its networked gun actions. FixedUpdate does nothing while
 * stunned or dead. A free NPC is driven on the server by its NPCAI, preferring defence, then
 * fetching a gun, then wandering or following. A drone-possessed NPC is moved by the client with
 * authority toward the drone's target and turned to the mouse. Commands run on the server and
 * spawn guns and bullets for everyone, while ClientRpc methods replay gun changes on every client.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class NPCController : NetworkBehaviour {

    private Movement movement;
    private Status status;
    private ActualGun gun;
    private Animator gunAnimator;
    private NPCAI ai;
    /// <summary>
    /// Possessing drone; null means the NPC is free.
    /// </summary>
    private GameObject ownerDrone;
    private Vector3 mousePosition;

    public float whiskerLength;
    public GameObject StunController;

    public ActualGun Gun {
        get;
        set;
    }

    public GroundGun groundGunToTake {
        get;
        set;
    }

    public bool IsDead {
        get;
        set;
    }


    public enum Status
    {
        Normal,
        Stun
    }

    private void Awake()
    {
        movement = GetComponent<Movement>();
        gunAnimator = transform.Find("Sprite").GetComponent<Animator>();
        ai = GetComponent<NPCAI>();
    }

    private void FixedUpdate()
    {
        if (status == Status.Stun || IsDead)
        {
            return;
        }

        //si on est pas controle on agit seul
        if (IsFree())
        {
            //si on appartient pas au server on ne fait rien
            if (!isServer)
            {
                return;
            }

                if (ai.enemyDrone != null) {
                    ai.Defend();
                }
                else if (groundGunToTake == null) {
                    //si on est leader on bouge sinon on follow le groupe
                    if (ai.leader == this.gameObject) {
                        ai.Do();
                    }
                    else {
                        ai.Follow();
                    }
                }
                else {
                    //on va prendre le gun
                    ai.GoToGun();
                }
        }
        else
        {
            // Dropping the path here means the AI plans afresh once the drone releases the NPC.
            ai.Reset();
             // Only the client with authority over this NPC steers it.
             if (!hasAuthority)
            {
                return;
            }

            Vector3 target = ownerDrone.GetComponent<DroneController>().GetTarget(this.gameObject);
            Kinematic.Arrive(movement, target);

            mousePosition = Mouse.GetWorldPosition();
            Rotation.KinematicAlign(movement, mousePosition - movement.Position);
        }
    }

    public bool IsFree()
    {
        return ownerDrone == null;
    }

    public Status GetStatus()
    {
        return status;
    }
    /// <summary>
    /// Possessed NPCs move faster: max velocity 17 instead of the 14 set on release.
    /// </summary>
    public void SetDroneOwner(GameObject drone)
    {
        //npc is possessed
        movement.MaxVelocity = 17.0f;
        ownerDrone = drone;
    }

    public GameObject GetDroneOwner()
    {
        return ownerDrone;
    }

    public void Free(GameObject drone)
    {
        // Speed is reset even when drone is not the owner; ownership clears only for the matching
        // drone.
        movement.MaxVelocity = 14.0f;

        if (ownerDrone != null && ownerDrone == drone)
        {
            ownerDrone = null;
        }
    }

    public void ChangeStatus(Status status)
    {
        this.status = status;

        switch(status)
        {
            case Status.Normal:
                break;
            case Status.Stun:
                // The stun controller is created as a child of this NPC and given a reference back
                // to it.
                GameObject stunController = Instantiate(StunController, gameObject.transform);
                StunController controller = stunController.GetComponent<StunController>();
                controller.SetNPC(this);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 0 stands for no gun, so any gun with a positive level counts as an upgrade.
    /// </summary>
    public int GunLevel() {
        if(Gun == null) {
            return 0;
        }
        return Gun.level;
    }


    /// <summary>
    /// Runs on the server, which forwards the destruction to every client.
    /// </summary>
    [Command]
    public void Cmd_DestroyGroundGun(GameObject toDestroy) {
        Rpc_DestroyGroundGun(toDestroy);
    }

    [ClientRpc]
    void Rpc_DestroyGroundGun(GameObject toDestroy) {
        DestroyImmediate(toDestroy);
    }

    /// <summary>
    /// Loads the ground gun prefab for this level from Resources, places it and spawns it on all
    /// clients; NetworkServer.Spawn needs the server, hence a Command.
    /// </summary>
    [Command]
    public void Cmd_InstantiateGroundGun(int level, Vector3 position)
    {
        GameObject toSpawn = Resources.Load<GameObject> ("Gun/GGun" + level);
        GameObject clone = Instantiate(toSpawn);
        clone.transform.position = position;
        NetworkServer.Spawn(clone);
    }

    public void TryShoot()
    {
        ActualGun gun = GetComponentInChildren<ActualGun>();

        if(gun != null)
        {
            gun.Shoot();
        }
    }
    /// <summary>
    /// Spawns a bullet of the given level on every client, rotated about z and tagged with the net
    /// ids of the shooting NPC and drone.
    /// </summary>
    [Command]
    public void Cmd_CreateAndShootBullet(int level,Vector3 position, float rotation, uint npcNetId, uint droneNetId)
    {
        GameObject toSpawn = Resources.Load<GameObject>("Gun/Bullet" + level);
        GameObject clone = Instantiate(toSpawn);
        clone.transform.position = position;
        clone.transform.rotation = Quaternion.Euler(0.0f, 0.0f, rotation);
        clone.GetComponent<Bullet>().SenderNpcNetID = npcNetId;
        clone.GetComponent<Bullet>().SenderDroneNetID = droneNetId;
        NetworkServer.Spawn(clone);
    }

    [Command]
    public void Cmd_GiveActualGun(int level)
    {
        Rpc_GiveActualGun(level);
    }

    /// <summary>
    /// Runs on every client: removes any held gun, parents a new one to this NPC using the prefab's
    /// position as a local offset, and fires the animator trigger for that level.
    /// </summary>
    [ClientRpc]
    public void Rpc_GiveActualGun(int level)
    {
        if (Gun != null)
        {
            Destroy(Gun.gameObject);
            Gun = null;
        }
        GameObject toSpawn = Resources.Load<GameObject>("Gun/AGun" + level);

        GameObject clone = Instantiate(toSpawn,transform);
        clone.transform.localPosition = toSpawn.transform.position;
        Gun = clone.GetComponent<ActualGun>();
        gunAnimator.SetTrigger("L" + level);

    }
}
