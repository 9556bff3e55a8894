/*
 * Moves a networked projectile in a straight line and resolves its hits on the server, then
 * destroys it on every client through a ClientRpc. The shooter's NPC and drone net IDs decide
 * which drones and NPCs it may damage, with 0 standing for an NPC that has no drone.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class Bullet : NetworkBehaviour
{
    public float maxDistance;
    public float speed;
    private Vector3 startPosition;

    public uint SenderNpcNetID{ get; set; }
    public uint SenderDroneNetID { get; set; }

    private Vector3 GetDirectionNormalized()
    {
        // Rotating local up (0,1,0) by the bullet's rotation gives a unit vector along its facing.
        return transform.rotation * new Vector3(0,1,0);
    }

    private Vector2 GetDirectionNormalized2D()
    {
        return new Vector2(GetDirectionNormalized().x, GetDirectionNormalized().y);
    }

    private Rigidbody2D rigidBody;
    // Start is called before the first frame update
    void Start()
    {
        // Range is measured from where the bullet stands when Start runs.
        startPosition = transform.position;
        rigidBody = GetComponent<Rigidbody2D>();
    }

    // Update is called once per frame
    void Update()
    {
        if (!isServer)
            return;

        rigidBody.MovePosition(new Vector2(rigidBody.transform.position.x, rigidBody.transform.position.y) + GetDirectionNormalized2D() * speed * Time.deltaTime);

        // Once the bullet is past maxDistance, the RPC is sent on each server frame until the
        // object is gone.
        if ((transform.position - startPosition).magnitude > maxDistance)
        {
            Rpc_DestroyBullet();
        }
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (!isServer)
            return;
        // Drone.
        if (collision.gameObject.layer == LayerMask.NameToLayer("Drone"))
        {
            DroneController dc = collision.gameObject.GetComponent<DroneController>();
            uint targetDroneNetID = dc.netId.Value;

            // A drone is hit when the sender's drone is a different one, or when the sender has no
            // drone and the target ID is nonzero. A bullet never damages its own sender's drone.
            if (SenderDroneNetID != 0 && targetDroneNetID != SenderDroneNetID || SenderDroneNetID == 0 && targetDroneNetID != 0)
            {
                Health dch = dc.GetComponent<Health>();
                dch.Cmd_TakeDamage(1);
                Rpc_DestroyBullet();
            }
        }
        // NPC
        else if (collision.gameObject.layer == LayerMask.NameToLayer("NPC"))
        {
            NPCController npcController = collision.gameObject.GetComponent<NPCController>();

            // Damage only drone NPCs or AI NPCs.
            if (npcController == null)
            {
                return;
            }

            uint targetNPCNetID = npcController.netId.Value;
            // The target drone ID is 0 when the NPC has no drone owner.
            uint targetDroneNetID = npcController.GetDroneOwner() != null ? npcController.GetDroneOwner().GetComponent<DroneController>().netId.Value : 0;

            // Example: with sender drone 5, an NPC owned by drone 5 is not hit, but one owned by
            // drone 7 or by no drone is hit. With sender drone 0, only drone-owned NPCs are hit.
            // The NPC that fired is always excluded below.
            if ((SenderDroneNetID != 0 && targetDroneNetID == 0) ||
                (SenderDroneNetID != 0 && targetDroneNetID != SenderDroneNetID || SenderDroneNetID == 0 && targetDroneNetID != 0))
            {
                if (targetNPCNetID != SenderNpcNetID)
                {
                    Health dch = npcController.GetComponentInChildren<Health>();
                    dch.Cmd_TakeDamage(1);
                    Rpc_DestroyBullet();
                }
            }
        }
        // Object
        else if (collision.gameObject.layer == LayerMask.NameToLayer("Objects"))
        {
            // Anything on the Objects layer only stops the bullet.
            Rpc_DestroyBullet();
        }
    }

    [ClientRpc]
    public void Rpc_DestroyBullet()
    {
        Destroy(this.gameObject);
    }
}
