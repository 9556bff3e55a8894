/*
 * Spawns gun pickups on the server in endless waves and runs the phase text and timer that start
 * the arena's shrinking. A wave places mNumberOfGuns guns, each with a weighted random level. Each
 * gun goes to a random spawn point drawn without repeats from a working list, which is refilled
 * from mGunSpawnPoints once it is empty. After waveDelay, the spawn interval grows by
 * intervalIncrease and the coroutine starts itself again. The phase coroutine runs on every
 * instance that calls StartSpawning, while spawning runs only on the server.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class GunSpawner : NetworkBehaviour
{
    public int mNumberOfGuns;
    public GameObject[] mGunPrefabs;
    public Transform[] mGunSpawnPoints;
    public float spawnInterval;
    public float waveDelay;
    public float intervalIncrease;
    public float phaseThreeDelay;

    /// <summary>
    /// Spawn points not yet used in the current cycle; it is created and filled in OnStartServer,
    /// so it exists only on the server.
    /// </summary>
    private List<Transform> mGunCurrentSpawnPoints;

    public override void OnStartServer()
    {
        mGunCurrentSpawnPoints = new List<Transform>();
        PopulateList();
    }

    public void StartSpawning()
    {
        if (isServer)
            StartCoroutine(SpawnGuns());
        StartCoroutine(StartPhaseThree());
    }

    IEnumerator StartPhaseThree()
    {
        GameObject.Find("ZoneClosing").GetComponent<Text>().text = "Phase 2: Fight to DEATH!";
        yield return new WaitForSeconds(3.0f);
        GameObject.Find("ZoneClosing").GetComponent<Text>().text = string.Empty;
        // Waits the rest of phaseThreeDelay after the three seconds already spent, then
        // MapController.StartMatch begins the storm rounds.
        yield return new WaitForSeconds(phaseThreeDelay - 3.0f);
        GameObject.Find("Arena").GetComponent<MapController>().StartMatch();
        yield break;
    }

    IEnumerator SpawnGuns()
    {
        for (int i = 0; i < mNumberOfGuns; i++)
        {

            if (mGunCurrentSpawnPoints.Count <= 0)
            {
                PopulateList();
            }

            //Find random valid transform within the mGunCurrentSpawnPoints list
            int spawnIndex = UnityEngine.Random.Range(0, mGunCurrentSpawnPoints.Count);
            Vector3 spawnPosition = mGunCurrentSpawnPoints[spawnIndex].transform.position;

            //Remove used spawnpoint from list
            mGunCurrentSpawnPoints.RemoveAt(spawnIndex);

            // An int roll of 0 to 99 gives levels 1 to 4 odds of 36, 30, 25 and 9 percent; a roll
            // of 50, for example, picks level 2.
            int gunTypeToSpawn = UnityEngine.Random.Range(0, 100);
            GameObject GunToSpawn;
            if (gunTypeToSpawn <= 35)
            {
                GunToSpawn = mGunPrefabs[(int)EGunLevelTypes.ELT_Level1];
            }
            else if (gunTypeToSpawn <= 65)
            {
                GunToSpawn = mGunPrefabs[(int)EGunLevelTypes.ELT_Level2];
            }
            else if (gunTypeToSpawn <= 90)
            {
                GunToSpawn = mGunPrefabs[(int)EGunLevelTypes.ELT_Level3];
            }
            else
            {
                GunToSpawn = mGunPrefabs[(int)EGunLevelTypes.ELT_Level4];
            }

            // Create an instance of GameObject gun.
            var gun = (GameObject)Instantiate(GunToSpawn, spawnPosition, Quaternion.identity);
            NetworkServer.Spawn(gun);

            yield return new WaitForSeconds(spawnInterval);
        }
        yield return new WaitForSeconds(waveDelay);
        //increase the delay between a spawn and the another.
        spawnInterval += intervalIncrease;
        StartCoroutine(SpawnGuns());
        yield break;
    }

    void PopulateList()
    {
        foreach (Transform mGunSpawnPoint in mGunSpawnPoints)
        {
            mGunCurrentSpawnPoints.Add(mGunSpawnPoint);
        }
    }
}
