/*
 * Spawns ElectricityPrefab at a collision's first contact point with a random rotation, on first
 * contact and periodically while contact lasts.
 */
using UnityEngine;

public partial class Electric : MonoBehaviour {


    public GameObject ElectricityPrefab;
    private int stay;


    void OnCollisionEnter2D(Collision2D collision)
    {
        stay++;
        Instantiate(ElectricityPrefab, collision.contacts[0].point, Quaternion.Euler(0, 0, Random.Range(0f, 360f)));
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        stay++;
        // stay counts contact frames across all collisions, so the repeat spawn fires every 15th.
        if (stay % 15 == 1)
        {
            Instantiate(ElectricityPrefab, (Vector3)collision.contacts[0].point, Quaternion.Euler(0, 0, Random.Range(0f, 360f)));
        }
    }
}
