/*
 * Records any Drone-tagged collider entering this trigger as the parent NPC's enemy drone.
 */
using UnityEngine;

public class ActivateDefense : MonoBehaviour {
	private void OnTriggerEnter2D(Collider2D collider)
    {
        if (collider.tag == "Drone")
        {
            transform.parent.GetComponent<NPCAI>().enemyDrone = collider.gameObject;
        }
    }
}
