/*
 * Wraps a Rigidbody2D as a position and orientation for the steering code, holding speed limits
 * and the tuning constants Kinematic uses; orientation reads 90 degrees ahead of the body's
 * rotation.
 */
using UnityEngine;

public partial class Movement : MonoBehaviour {

    private float _InitOrientation;
    private Rigidbody2D _rigidBody2D;

    public Vector3 Velocity;
    public float MaxVelocity;

    public float AngularVelocity;
    public float MaxAngularVelocity;

    public float MaxLinearAcceleration;

    public float AngularAcceleration;
    public float MaxAngularAcceleration;

    public const float RADIUS_OF_SATISFACTION_POS = 0.05f;
    public const float SLOWDOWN_RADIUS_POS = 3f;
    public const float T2T_POS = 0.17f;

    public const float T2T_ORI = 0.5f;
    public const float RADIUS_OF_SATISFACTION_ORI = 1f;
    public const float SLOWDOWN_RADIUS_ORI = 30f;

    /// <summary>
    /// Defaults set here are replaced by any values serialized in the inspector.
    /// </summary>
    public Movement()
    {
        Velocity = Vector3.zero;
        MaxVelocity = 7.0f;
        MaxAngularVelocity = 180;

        MaxLinearAcceleration = 5.0f;

        MaxAngularAcceleration = 360;
    }

    private void Awake()
    {
        _rigidBody2D = GetComponent<Rigidbody2D>();
        _InitOrientation = 90;
    }

    public Vector3 Position
    {
        // The body's position is two-dimensional, so the getter returns z as 0 and the setter
        // drops z.
        get { return _rigidBody2D.position; }
        set { _rigidBody2D.position = value; }
    }

    public float OrientationDeg
    {
        // A body rotation of 0 reads as 90 degrees, and setting 90 gives a body rotation of 0.
        get { return _rigidBody2D.rotation + _InitOrientation; }
        set { _rigidBody2D.rotation = value - _InitOrientation; }
    }

    public float OrientationRad
    {
        get { return Mathf.Deg2Rad * OrientationDeg; }
        set { OrientationDeg = Mathf.Rad2Deg * value; }
    }
}
