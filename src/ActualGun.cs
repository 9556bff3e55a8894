/*
 * Fires bullets from an NPC's gun on a timer and sends each shot to the parent NPCController as a
 * network command. Shoot must be called every frame to advance the timer, and it does nothing
 * while the NPC is stunned.
 */
using UnityEngine;

public class ActualGun : MonoBehaviour
{
    public int level;
    public float shootInterval;
    public int bullletsCount = 1;
    public float sprayAngle;
    private float timer;

    void Start()
    {
        // Starting the timer at shootInterval makes the first Shoot call fire at once.
        timer = shootInterval;
    }

    public void Shoot()
    {
        if(transform.GetComponentInParent<NPCController>().GetStatus() == NPCController.Status.Stun)
        {
            return;
        }

        timer += Time.deltaTime;
        if(timer >= shootInterval)
        {
            // one bullet is simple
            if(bullletsCount == 1)
            {
                ShootBullet(transform.rotation.eulerAngles.z);
            }
            // spray function
            else
            {
                float currentAngle = -sprayAngle / 2;
                for (int i = 0; i < bullletsCount; i++)
                {
                    // Spreads the bullets evenly across sprayAngle around the gun's facing. For
                    // example, 3 bullets with a 30 degree spray fire at -15, 0 and +15. This
                    // divides by count minus 1, which is why a single bullet has its own branch.
                    float angleDelta = i * sprayAngle / (bullletsCount - 1);
                    ShootBullet(transform.rotation.eulerAngles.z + currentAngle + angleDelta);
                }
            }
            // The modulo keeps the overshoot so the fire rate doesn't drift. For example, an
            // interval of 0.5 and a timer of 0.62 leaves 0.12.
            timer %= shootInterval;
        }
    }

    private void ShootBullet(float angle)
    {
        var npc = transform.parent.GetComponent<NPCController>();
        
        // A value of 0 means the NPC has no drone owner, and Bullet reads 0 the same way.
        uint droneID = 0;
        if (npc.GetDroneOwner() != null)
        {
            var droneScript = npc.GetDroneOwner().GetComponent<DroneController>();
            droneID = droneScript.netId.Value;
        }

        npc.Cmd_CreateAndShootBullet(level, transform.position, angle, npc.netId.Value, droneID);
    }
}
