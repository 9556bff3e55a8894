/*
 * Follows the drone given to SetTarget in x and y, keeps its own depth, and stays still until a
 * target is set.
 */
using UnityEngine;

public partial class CameraController : MonoBehaviour
{
    private GameObject mDrone;

    private void Update()
    {
        if (mDrone)
        {
            transform.position = new Vector3(mDrone.transform.position.x, mDrone.transform.position.y, transform.position.z);
        }
    }

    public void SetTarget(GameObject drone)
    {
        mDrone = drone;
    }
}
