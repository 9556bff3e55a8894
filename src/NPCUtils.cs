using System.Collections.Generic;
using UnityEngine;

public enum Formation
{
    Circle,
    HalfCircle
}

public class NPCUtils : MonoBehaviour
{
    /// <summary>
    /// The radius is half the world-space bounds width, so it follows the object's scale;
    /// multiplyFactor widens it, e.g. width 4 with factor 1.5 gives radius 3.
    /// </summary>
    public static List<GameObject> GetAllNPCsInZone(CircleCollider2D col, float multiplyFactor = 1f)
    {
        // query the circular zone covered by the collider on the influence layer
        Collider2D[] colliders = Physics2D.OverlapCircleAll(col.bounds.center, col.bounds.size.x / 2 * multiplyFactor, LayerMask.GetMask("InfluenceLayer"));

        // Iterate over the colliders and find all NPC controller
        List<GameObject> npcs = new List<GameObject>();
        foreach (Collider2D collider in colliders)
        {
            // An NPC with several colliders in the zone is added once per collider, so the list
            // can hold duplicates.
            NPCController npc = collider.GetComponentInParent<NPCController>();

            // if the collider is an NPC controller, add it to the list
            if (npc != null)
            {
                npcs.Add(npc.gameObject);
            }
        }
        return npcs;
    }

    /// <summary>
    /// Unlike the NPC search, this checks every layer and cannot widen the radius.
    /// </summary>
    public static List<T> GetAllInZone<T>(CircleCollider2D col) where T : MonoBehaviour
    {
        // query the circular zone covered by the collider
        Collider2D[] colliders = Physics2D.OverlapCircleAll(col.bounds.center, col.bounds.size.x / 2);

        // Iterate over the colliders and find all components of type T
        List<T> objects = new List<T>();
        foreach (Collider2D collider in colliders)
        {
            T obj = collider.GetComponentInParent<T>();

            // if the collider belongs to a component of type T, add it to the list
            if (obj != null)
            {
                objects.Add(obj);
            }
        }
        return objects;
    }
}
