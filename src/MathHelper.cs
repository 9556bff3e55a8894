/*
 * Angle helpers in degrees: the shortest signed or unsigned difference between two headings, and a
 * vector's heading measured from the x axis.
 */
using UnityEngine;

public class MathHelper
{
    private static float PositiveModulo(float left, float right)
    {
        return ((left % right) + right) % right;
    }

    public static float AngleBetweenSigned(float start, float end)
    {
        float d = end - start;
        // Wraps into [-180, 180). Example: start 350, end 10 gives d = -340, then -160 % 360 =
        // -160, plus 360 = 200, minus 180 = 20.
        float result = PositiveModulo(d + 180f, 360f) - 180f;

        return result;
    }

    public static float AngleBetweenUnsigned(float start, float end)
    {
        return Mathf.Abs(AngleBetweenSigned(start, end));
    }

    public static float VectorToAngle(Vector3 vector)
    {
        return Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg;
    }
}
