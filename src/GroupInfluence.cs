/*
 * Merges two NPC groups when this trigger touches another free NPC that leads its own group. Only
 * the NPC lying further right acts, so of two NPCs touching each other just one side merges. The
 * merge also needs the combined size to fit maxGroupSize. The side whose follower count is not
 * smaller keeps leadership and absorbs the other leader and all its followers.
 */
using System.Collections.Generic;
using UnityEngine;

public class GroupInfluence : MonoBehaviour {

    /// <summary>
    /// Upper bound on a merged group: both leaders' followers plus one must not exceed it.
    /// </summary>
    public int maxGroupSize;
    private NPCAI npcController;

    void Start()
    {
        // Looked up once, so the trigger must already sit under an NPC when it starts.
        npcController = GetComponentInParent<NPCAI>();
    }

    void OnTriggerEnter2D(Collider2D collider)
    {
        if (collider.tag == "NPCCollider")
        {
            NPCAI colliderController = collider.GetComponent<NPCAI>();

            // Merges only if the other NPC is not possessed by a drone, lies to our left, is its
            // own leader, and the merged group fits. Example: maxGroupSize 5 and both leaders with
            // 2 followers gives 2 + 2 + 1 = 5, which is allowed.
            if (collider.GetComponent<NPCController>().IsFree() &&
                HasTheGoodPosition(collider) &&
                colliderController.leader == collider.gameObject &&
                HasFewFollowers(colliderController))
            {
                // Ties go to our side. The count compared is this NPC's own follower list, which
                // stays empty unless this NPC leads.
                if (npcController.followers.Count >= colliderController.followers.Count)
                {
                    ChangeOwnership(npcController.leader, colliderController.leader);
                }
                else
                {
                    //sinon l'autre prend notre position de leader
                    ChangeOwnership(colliderController.leader, npcController.leader);
                }
            }
            
        }
    }

    bool HasTheMostFollowers(NPCAI colliderController)
    {
        if(npcController.followers.Count >= colliderController.followers.Count)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only when this trigger is strictly to the right; equal x gives false on both sides, so
    /// neither merges.
    /// </summary>
    bool HasTheGoodPosition(Collider2D collider)
    {
        if(this.transform.position.x > collider.transform.position.x)
        {
            return true;
        }

        return false;
    }

    bool HasFewFollowers(NPCAI colliderController)
    {
        // The +1 counts the other leader, who joins as a follower.
        if(npcController.leader.GetComponent<NPCAI>().followers.Count +
            colliderController.leader.GetComponent<NPCAI>().followers.Count + 1 <= maxGroupSize)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Makes leader absorb other's group: every follower of other, then other itself, gets leader
    /// as its leader, a fresh random offset and an entry in leader's list; other ends with no
    /// followers.
    /// </summary>
    void ChangeOwnership(GameObject leader, GameObject other)
    {
        NPCAI leaderController = leader.GetComponent<NPCAI>();
        NPCAI otherController = other.GetComponent<NPCAI>();

        //new leader for followers
        Vector3 newLeaderDistance;

        foreach (var follower in new List<GameObject>(otherController.followers))
        {
            NPCAI followerController = follower.GetComponent<NPCAI>();
            // insideUnitCircle gives a 2D point within radius 1, so each slot lies up to 5 units
            // from the leader, with z of 0.
            newLeaderDistance = Random.insideUnitCircle * 5.0f;

            followerController.leader = leader;
            followerController.distanceFromLeader = newLeaderDistance;
            leaderController.followers.Add(follower);
        }

        // Cleared after the transfer so each follower is listed under one leader only.
        otherController.followers.Clear();

        newLeaderDistance = Random.insideUnitCircle * 5.0f;

        otherController.leader = leader;
        leaderController.followers.Add(other);
        otherController.distanceFromLeader = newLeaderDistance;
    }
}
