/*
 * When a Drone leaves this trigger, the parent NPC drops its enemy and plans a new path.
 */
using UnityEngine;

public class DeactivateDefense : MonoBehaviour {
    private void OnTriggerExit2D(Collider2D collider)
    {
        if (collider.tag == "Drone")
        {
            NPCAI ai = transform.parent.GetComponent<NPCAI>();

            ai.enemyDrone = null;
            ai.Reset();
        }
    }
}
