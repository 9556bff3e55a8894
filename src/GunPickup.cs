/*
 * Lets an NPC claim a ground gun entering its pickup trigger only when the gun is in line of
 * sight: a ray limited to the gun's distance must first hit a GroundGun-tagged collider, not
 * objects or water.
 */
using UnityEngine;

public class GunPickup : MonoBehaviour {

    void OnTriggerEnter2D(Collider2D collider)
    {
        if(collider.tag == "GroundGun")
        {
            Vector3 direction = collider.transform.position - transform.position;
            RaycastHit2D hit = Physics2D.Raycast(transform.position,
                                                direction,
                                                direction.magnitude,
                                                LayerMask.GetMask("GroundGun","Objects","Water"));

            if(hit)
            {
                if (hit.collider.tag == "GroundGun")
                {
                    transform.parent.GetComponent<NPCAI>().TakeGun(collider.GetComponent<GroundGun>());
                }
            }
        }
    }
}
