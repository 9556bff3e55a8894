/*
 * Mutes and unmutes this object's audio with the M key; the static flag carries the state across
 * instances and scene reloads.
 */
using UnityEngine;

public class MusicManager : MonoBehaviour
{
    private static bool muted = false;
    private AudioSource audioSource;

    void Start()
    {
        audioSource = GetComponent<AudioSource>();
        audioSource.mute = muted;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M))
        {
            muted = !muted;
            audioSource.mute = muted;
        }
    }
}
