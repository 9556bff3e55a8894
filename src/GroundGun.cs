/*
 * Animates a gun lying on the ground by spinning it and pulsing its x and y scale between two
 * thresholds, and hands it to an NPC that touches it. Pickup happens only for an NPC whose
 * groundGunToTake is this object. That NPC drops its current gun here as a new ground gun and gets
 * the actual gun's level, and this object is then hidden and destroyed through NPC commands. NPCs
 * with authority pick up on their own client, while free NPCs pick up on the server and reset
 * their AI.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class GroundGun : NetworkBehaviour
{
    public float transformationSpeed;
    public float scaleUpperTreshold;
    public float scaleLowerTreshold;
    public GameObject actualGun;
    private bool scalingUp;
    private float defaultScale;

    // Start is called before the first frame update
    void Start()
    {
        scalingUp = false;
        // The initial x scale, which Update writes into z on every frame.
        defaultScale = transform.localScale.x;
    }

    // Update is called once per frame
    void Update()
    {
        // Rotation grows by 20 times transformationSpeed degrees per second; for example, a speed
        // of 2 turns 40 degrees per second.
        Rotation += transformationSpeed * 20.0f * Time.deltaTime;
        
        // On crossing a threshold the direction flips and x is clamped back, so the scale
        // ping-pongs between the two thresholds at transformationSpeed/10 per second.
        if (transform.localScale.x > scaleUpperTreshold)
        {
            scalingUp = !scalingUp;
            transform.localScale = new Vector3(scaleUpperTreshold, transform.localScale.y, defaultScale);
        }
        if (transform.localScale.x < scaleLowerTreshold)
        {
            scalingUp = !scalingUp;
            transform.localScale = new Vector3(scaleLowerTreshold, transform.localScale.y, defaultScale);
        }

        if (scalingUp)
        {
            transform.localScale = new Vector3(
                transform.localScale.x + transformationSpeed * Time.deltaTime / 10.0f,
                transform.localScale.y + transformationSpeed * Time.deltaTime / 10.0f, defaultScale);
        }
        else
        {
            transform.localScale = new Vector3(
                transform.localScale.x - transformationSpeed * Time.deltaTime / 10.0f,
                transform.localScale.y - transformationSpeed * Time.deltaTime / 10.0f, defaultScale);
        }
    }

    public float Rotation
    {
        get
        {
            return transform.rotation.eulerAngles.z;
        }
        set
        {
            // Setting this replaces the whole rotation with a pure z rotation.
            transform.rotation = Quaternion.Euler(0, 0, value);
        }
    }

    private void OnTriggerStay2D(Collider2D collision)
    {
        NPCController npc = collision.gameObject.GetComponent<NPCController>();
        if (npc == null)
            return;

        if (npc.hasAuthority)
        {
            PickGun(npc);
        }
        else if (npc.IsFree() && isServer)
        {
            PickGun(npc);
            // Requires an NPCAI component on the colliding object.
            collision.GetComponent<NPCAI>().Reset();
        }
    }

    private void PickGun(NPCController npc)
    {
        // Pickup happens only when the NPC targeted this gun. Clearing the target first stops
        // repeated stay callbacks from picking it up again.
        if (npc.groundGunToTake != null && npc.groundGunToTake.gameObject == this.gameObject)
        {
            npc.groundGunToTake = null;
            if (npc.Gun != null)
            {
                int level = npc.Gun.level;
                // The NPC's current gun is dropped at this position at its own level.
                npc.Cmd_InstantiateGroundGun(level, transform.position);
            }
            npc.Cmd_GiveActualGun(actualGun.GetComponent<ActualGun>().level);
            // Deactivating at once stops further trigger callbacks before the destroy command
            // takes effect.
            gameObject.SetActive(false);
            npc.Cmd_DestroyGroundGun(this.gameObject);
        }
    }
}
