/*
 * Stateless kinematic steering helpers that move a Movement straight toward or away from a point
 * each frame, at constant or capped speed. Each returns true once the goal state is reached.
 */
using UnityEngine;

public class Kinematic
{
    public Kinematic() {}


    public static bool Seek(Movement m, Vector3 target)
    {
        Vector3 direction = target - m.Position;
        // Snaps to the target when it is closer than one frame's travel; at MaxVelocity 7 and a
        // 0.02 s frame, that is 0.14 units.
        if ( direction.magnitude < m.MaxVelocity * Time.deltaTime )
        {
            m.Position = target;
            m.Velocity = Vector3.zero;
            return true;
        }
        else
        {
            Vector3 velocity = m.MaxVelocity * direction.normalized;
            m.Position += velocity * Time.deltaTime;
            m.Velocity = velocity;
            return false;
        }
    }


    public static bool Arrive(Movement m, Vector3 target)
    {
        Vector3 direction = target - m.Position;
        if (direction.magnitude > Movement.RADIUS_OF_SATISFACTION_POS)
        {
            // Speed falls off near the target: at 0.5 units it is 0.5 / 0.17, about 2.9, while at
            // 3 units the 17.6 result is capped to MaxVelocity.
            Vector3 velocity = Mathf.Min( m.MaxVelocity, direction.magnitude / Movement.T2T_POS) * direction.normalized;
            m.Position += velocity * Time.deltaTime;
            m.Velocity = velocity;
            return false;
        }
        else
        {
            m.Velocity = Vector3.zero;
            return true;
        }
    }
    
    public static bool Flee(Movement m, Vector3 target)
    {
        Vector3 direction = m.Position - target;
        if ( direction == Vector3.zero )
        {
            m.Position = target;
            m.Velocity = Vector3.zero;
            return true;
        }
        else
        {
            Vector3 velocity = m.MaxVelocity * direction.normalized;
            m.Position += velocity * Time.deltaTime;
            m.Velocity = velocity;
            return false;
        }
    }
}
