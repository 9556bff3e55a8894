/*
 * Spawns a fixed number of networked NPCs at random spawn points and, after a delay, tells the gun
 * spawner to start. Points are drawn without replacement from a working list that is refilled from
 * the full array once it empties, so every point is used once before any point repeats. NPC
 * spawning runs only on the server, but the phase-two timer runs on every instance that calls
 * StartSpawning.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using UnityEngine.UI;

public partial class NPCSpawner : NetworkBehaviour
{
    //we need a list of the spawn points, no condition to check what points to place
    public int mNumberOfEnemies;
    public Transform[] mNPCAllSpawnPoints;
    public GameObject mNPCPrefab;
    public float spawnInterval;
    public float waveDelay;
    public float intervalIncrease;
    public float phaseTwoDelay;

    /// <summary>
    /// Working copy of the spawn points; entries are removed as they are used.
    /// </summary>
    private List<Transform> mNPCCurrentSpawnPoints;

    public override void OnStartServer()
    {
        // The list is created only on the server, which is the only side that runs spawnNPCs.
        mNPCCurrentSpawnPoints = new List<Transform>();
        PopulateList();
    }
    //most basic function of the spawner
    public void StartSpawning()
    {
        if (isServer)
        {
            StartCoroutine(spawnNPCs());
        }
        StartCoroutine(StartPhaseTwo());
    }

    //The delay time includes the closing zone time which is 3 seconds
    IEnumerator StartPhaseTwo()
    {
        //Inform the user
        GameObject.Find("ZoneClosing").GetComponent<Text>().text = "Phase 1: Gather humans";
        yield return new WaitForSeconds(3);
        GameObject.Find("ZoneClosing").GetComponent<Text>().text = "";
        // With phaseTwoDelay 10, this waits 7 more seconds, so the guns start 10 seconds after
        // StartSpawning.
        yield return new WaitForSeconds(phaseTwoDelay - 3);
        GameObject.Find("GunSpawner").GetComponent<GunSpawner>().StartSpawning();
    }

    IEnumerator spawnNPCs()
    {
        int i = 0;
        while (i < mNumberOfEnemies)
        {
            // Refill once every point has been used, so a wave larger than the point count reuses
            // points in a new random order.
            if (mNPCCurrentSpawnPoints.Count <= 0)
            {
                PopulateList();
            }

            // The upper bound is exclusive for ints, so the index is always within the list.
            int spawnNumber = Random.Range(0, mNPCCurrentSpawnPoints.Count);
            Vector3 spawnPosition = mNPCCurrentSpawnPoints[spawnNumber].transform.position;
            // Removing the chosen point stops it from being picked again until the next refill.
            mNPCCurrentSpawnPoints.RemoveAt(spawnNumber);

            GameObject monster = Instantiate(mNPCPrefab, spawnPosition, Quaternion.identity);
            NetworkServer.Spawn(monster);
            yield return new WaitForSeconds(spawnInterval);
            i++;
        }
        yield return new WaitForSeconds(waveDelay);
        // The coroutine ends after this, so the longer interval only affects a later call to
        // spawnNPCs.
        spawnInterval += intervalIncrease;
        
    }

    void PopulateList()
    {
        // Appends rather than clears, so it is only called while the list is empty.
        foreach (Transform tfm in mNPCAllSpawnPoints)
        {
            mNPCCurrentSpawnPoints.Add(tfm);
        }
    }

}
