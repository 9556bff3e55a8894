/*
 * Steers around obstacles with one whisker ray of whiskerLength along facing. When it hits an
 * Object, Structures or Water collider, the returned target is pushed off the hit point along the
 * surface normal; otherwise target comes back unchanged.
 */
using UnityEngine;

public class MovementHelper {
    public static Vector3 AvoidWall(Vector3 facing, Movement movement, Vector3 target, float whiskerLength)
    {
        //on caste un rayon avec une facing et une dimension spécifique (longueur)
        RaycastHit2D hit = Physics2D.Raycast(movement.Position,
                                            facing,
                                            whiskerLength,
                                            LayerMask.GetMask("Objects","Water"));

        Vector3 offsetPosition = facing * whiskerLength;
        Vector3 avoidPosition = movement.Position + offsetPosition;

        Debug.DrawLine(movement.Position, avoidPosition);

        if (hit)
        {
            //si la couche atteinte est un obstacle on essaie de l'eviter
            if (hit.collider.CompareTag("Object") || 
                hit.collider.CompareTag("Structures") ||
                hit.collider.CompareTag("Water"))
            {
                // Example: facing (1,0), whiskerLength 3, hit at (2,0) with normal (-1,0) gives
                // target (-1,0); facing must be unit length for the push to equal whiskerLength.
                Vector3 perpendicularVec = hit.normal * offsetPosition.magnitude;
                Vector3 newTarget = (Vector3)hit.point + perpendicularVec;

                Debug.DrawRay((Vector3)hit.point, perpendicularVec, Color.red);
                return newTarget;
            }
        
        }

        return target;
    }
}
