/*
 * Turns a Movement toward a direction at its maximum angular speed, or advances its orientation by
 * its stored angular velocity.
 */
using UnityEngine;

public class Rotation
{
    public Rotation() {}

    public static void KinematicAlign(Movement m, Vector3 direction)
    {
        float toDegrees = MathHelper.VectorToAngle(direction);
        float leftToRotate = MathHelper.AngleBetweenSigned(m.OrientationDeg, toDegrees);
        
        // Within one frame's turn (180 degrees per second at 0.02 s is 3.6 degrees), the
        // orientation snaps to the target angle.
        if (Mathf.Abs(leftToRotate) < m.MaxAngularVelocity * Time.deltaTime)
        {
            m.OrientationDeg = toDegrees;
        }
        else
        {
            float sign = Mathf.Sign(leftToRotate);
            m.OrientationDeg = m.OrientationDeg + sign * m.MaxAngularVelocity * Time.deltaTime;
            m.AngularVelocity = sign * m.MaxAngularVelocity;
        }

    }

    internal static void Do(Movement m)
    {
        m.OrientationDeg = m.OrientationDeg + m.AngularVelocity * Time.deltaTime;
    }
}
