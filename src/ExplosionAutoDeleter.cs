/*
 * Destroys its own GameObject once the frame times summed since Awake exceed lifetime.
 */
using UnityEngine;

public class ExplosionAutoDeleter : MonoBehaviour {

    public float lifetime = 1f;

    private float duration;

	// Use this for initialization
	void Awake () {
        duration = 0f;
	}
	
	// Update is called once per frame
	void Update () {
        duration += Time.deltaTime;
        if (duration > lifetime)
        {
            Destroy(gameObject);
        }
	}
}
