/*
 * Claims and releases NPCs for a drone as they cross this trigger. Only the client with authority
 * over the drone's owning player acts. An NPC that is free when it enters gets commands that give
 * it to the drone, and is locally marked as owned by this object's parent. An NPC leaving a live
 * drone's zone is handed back and freed if its owner drone has authority on this client.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ZoneOfInfluence : NetworkBehaviour
{
    DroneController droneController;

    // Use this for initialization
    void Start()
    {
        droneController = GetComponentInParent<DroneController>();
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        // PlayerId is the owner's NetworkIdentity, assigned in Rpc_SetLocalObjects, so only that
        // player's client claims NPCs.
        if (!droneController.PlayerId.hasAuthority)
        {
            return;
        }

        if (collision.tag == "NPC")
        {
            // The tagged collider sits on a child of the NPC, so its parent is the NPC object.
            // This object's parent is recorded as the owner.
            GameObject npc = collision.transform.parent.gameObject;
            GameObject zoneOfInfluence = transform.parent.gameObject;
            Movement m = collision.GetComponentInParent<Movement>();

            // Only free NPCs are claimed, so an NPC already held by one drone is not taken by
            // another.
            if(npc.GetComponent<NPCController>().IsFree()){
                droneController.Cmd_AssignLocalAuthority(zoneOfInfluence, npc);
                droneController.Cmd_AddNpc(npc);                             
                npc.GetComponent<NPCController>().SetDroneOwner(zoneOfInfluence);
            }            
        }
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        // Exits are ignored once the drone is dead.
        if (!droneController.PlayerId.hasAuthority || droneController.IsDead)
        {
            return;
        }

        if (collision.tag == "NPC")
        {
            Debug.Log("OnTriggerExit2D");
            GameObject npc = collision.transform.parent.gameObject;
            GameObject zoneOfInfluence = transform.parent.gameObject;
            Movement m = collision.GetComponentInParent<Movement>();
            
            // An NPC is released only when it has an owner whose DroneController has authority
            // here; an NPC without an owner is left alone.
            if (npc.GetComponent<NPCController>().GetDroneOwner() != null && npc.GetComponent<NPCController>().GetDroneOwner().GetComponent<DroneController>().hasAuthority)
            {
                Debug.Log("OnTriggerExit2D inside " + (zoneOfInfluence == null));

                droneController.Cmd_RemoveLocalAuthority(npc);
                droneController.Cmd_RemoveNpc(npc);
                npc.GetComponent<NPCController>().Free(zoneOfInfluence);
                npc.GetComponent<NPCController>().groundGunToTake = null;
            }
        }
    }
    void UNetVersion()
    {
    }
    #region SyncVar Boilerplate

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
