/*
 * Runs the lobby and the match. The host starts the match with Enter once 2 to 4 connected players
 * have chosen to play. Starting spawns a drone or a viewer for each player, hides the lobby text
 * and starts NPC spawning on all clients. CmdComputePlayers recounts players and viewers on the
 * server and pushes them into the lobby text by ClientRpc. m_PlayersAlive and m_GameStarted are
 * SyncVars whose hooks drive the UI: one hides the lobby, and the other updates the remaining
 * count, ends the match at one drone and shows Victory, or Defeat with a rank.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class GameManager : NetworkBehaviour {
    // Synced to all clients
    [SyncVar(hook = nameof(OnPlayerDeath))] private int m_PlayersAlive;
    [SyncVar(hook = nameof(OnGameStart))] private bool m_GameStarted;
    private Text PlayersRemainingText;
    public GameObject m_GameText;
    public GameObject m_ControlsPanel;
    public GameObject m_GameEndingScreen;
    

    private void Start()
    {
        if (isServer)
        {
            // Expects at least four Text children in this order: prompt, player limit, role keys,
            // current role. ChangeRole rewrites only the fourth.
            Text[] texts = m_GameText.GetComponentsInChildren<Text>();
            texts[0].text = "Press 'Enter' to Start Game";
            texts[1].text = "Requires between 2 and 4 players";
            texts[2].text = "Press P to be a Player | Press V to be a Viewer";
            texts[3].text = "Current role: Player";
        }
        else
        {
            Text[] texts = m_GameText.GetComponentsInChildren<Text>();
            texts[0].text = "Waiting for Server to Start Game";
            texts[1].text = "Requires between 2 and 4 players";
            texts[2].text = "Press P to be a Player | Press V to be a Viewer";
            texts[3].text = "Current role: Player";
        }

        // Needs a scene object named PlayersRemaining, whose Text OnPlayerDeath updates.
        PlayersRemainingText = GameObject.Find("PlayersRemaining").GetComponent<Text>();
    }

    internal void ChangeRole(string role)
    {
        Text[] texts = m_GameText.GetComponentsInChildren<Text>();
        texts[3].text = "Current role: " + role;
    }

    private void Update() {
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
        // только сервер и только если у нас столько же или больше игроков на сервере чем минимум
        if (isServer && !m_GameStarted && Input.GetKeyDown(KeyCode.Return) && (players.Length > 1) && HasEnoughPlayers()) {
            // Stops the discovery broadcast once the match begins.
            CustomNetworkDiscovery.m_Instance.StopBroadcasting();

            // убираем строчки о старте игры
            GameObject myNetworkText = GameObject.Find("NetworkText");
            GameObject myNetworkPlayersText = GameObject.Find("NetworkPlayersText");

            if (myNetworkText)
            {
                myNetworkText.GetComponent<Text>().text = string.Empty;
            }
            if (myNetworkPlayersText)
            {
                myNetworkPlayersText.GetComponent<Text>().text = string.Empty;
            }

            // если уже есть подключения то создать дроны
            SpawnDrone();
            m_GameStarted = true;
        }

        // если клиент то убираем nettext
        if (!isServer)
        {
            // Clients clear this text on every frame, not just once.
            GameObject myNetworkText = GameObject.Find("NetworkText");

            if (myNetworkText)
            {
                myNetworkText.GetComponent<Text>().text = string.Empty;
            }
        }

        // controls
        if (Input.GetKey(KeyCode.F1))
        {
            // The panel shows while F1 is held and hides when F1 is released.
            m_ControlsPanel.SetActive(true);
        }

        if (Input.GetKeyUp(KeyCode.F1))
        {
            m_ControlsPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Counts Player-tagged objects whose PlayerNetwork is the server or still has a live
    /// connection, splitting them by isPlaying. Only the playing count decides the result, and it
    /// must be 2 to 4. For example, 3 playing and 2 viewers returns true, while 5 playing returns
    /// false.
    /// </summary>
    private bool HasEnoughPlayers()
    {
        // count amount of active players
        int playingCount = 0;
        int notPlayingCount = 0;

        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");

        foreach (GameObject p in players)
        {
            var temp = p.GetComponent<PlayerNetwork>().connectionToServer;

            // эти ifы спасают что при смерти сервера он будет считать себя в мертвом подключении

            if (p.GetComponent<PlayerNetwork>() == null)
            {
                continue;
            }
            else if(p.GetComponent<PlayerNetwork>().isServer == false && temp == null)
            {
                continue;
            }    
            else if(p.GetComponent<PlayerNetwork>().isServer == false && temp.isConnected == false)
            {
                continue;
            }

            if(p.GetComponent<PlayerNetwork>().isPlaying == true)
            {
                playingCount++;
            }
            else
            {
                notPlayingCount++;
            }
        }

        // if there are too few or too many active players
        if(playingCount < 2 || playingCount > 4)
        {
            return false;
        }

        return true;
    }
    

    public int PlayersAlive
    {
        get
        {
            return m_PlayersAlive;
        }
    }


    // compute amounts of players
    [Command]
    public void CmdComputePlayers()
    {
        // Once the match has started the counts stop refreshing, so the hidden lobby text stays
        // empty.
        if (m_GameStarted)
            return;

        // count amount of active players
        int playingCount = 0;
        int notPlayingCount = 0;

        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");

        foreach (GameObject p in players)
        {
            // Uses the same connection filter as HasEnoughPlayers, so the lobby text and the start
            // check agree.
            var temp = p.GetComponent<PlayerNetwork>().connectionToServer;

            // эти ifы спасают что при смерти сервера он будет считать себя в мертвом подключении
            if (p.GetComponent<PlayerNetwork>() == null)
            {
                continue;
            }
            else if (p.GetComponent<PlayerNetwork>().isServer == false && temp == null)
            {
                continue;
            }
            else if (p.GetComponent<PlayerNetwork>().isServer == false && temp.isConnected == false)
            {
                continue;
            }

            if (p.GetComponent<PlayerNetwork>().isPlaying == true)
            {
                playingCount++;
            }
            else
            {
                notPlayingCount++;
            }
        }
        
        Rpc_SetAmountsOfPlayers(playingCount, notPlayingCount);
    }

    [ClientRpc]
    internal void Rpc_SetAmountsOfPlayers(int countPlaying, int countNotPlaying)
    {
        GameObject myNetworkPlayersText = GameObject.Find("NetworkPlayersText");
        // Example output: "Players: 3 | Viewers: 1".
        myNetworkPlayersText.GetComponent<Text>().text = "Players: " + countPlaying + " | Viewers: " + countNotPlaying;
    }

    // спавнит дрон на каждом клиенте что играет (в пределах лимита конечно же)
    private void SpawnDrone()
    {
        // colorCode starts at 1 and rises only for playing players, so drones get 1, 2, 3 in the
        // order the tag search returns them. The count passed as the third argument includes
        // viewers.
        GameObject[] players = GameObject.FindGameObjectsWithTag("Player");

        int colorCode = 1;

        foreach (GameObject p in players)
        {
            if (p.GetComponent<PlayerNetwork>().isPlaying)
            {
                // если стоит флаг igrat' y igroka to spawnim dron
                p.GetComponent<PlayerNetwork>().Cmd_SpawnDrone(p, colorCode++, players.Length);
                // Increment player count, for other player to know when to end the game.
                m_PlayersAlive++;
            }
            else
            {
                // else spawnim viewer
                p.GetComponent<PlayerNetwork>().Cmd_SpawnViewer();
            }
        }

        // After spawning, every client clears the count text and starts its NPC spawner.
        Rpc_HideTexts();
        Rpc_StartMatch();
    }

    // убирает textы про кол-во играющих игроков
    [ClientRpc]
    public void Rpc_HideTexts()
    {
        GameObject myNetworkPlayersText = GameObject.Find("NetworkPlayersText");
        myNetworkPlayersText.GetComponent<Text>().text = string.Empty;
    }

    [ClientRpc]
    public void Rpc_StartMatch()
    {
        // Requires a scene object named NPCSpawner.
        GameObject npcSpawner = GameObject.Find("NPCSpawner");
        NPCSpawner npcSpawnerScript = npcSpawner.GetComponent<NPCSpawner>();
        
        npcSpawnerScript.StartSpawning();
    }

    public bool GetGameStarted()
    {
        return m_GameStarted;
    }

    private void OnGameStart(bool gameStarted)
    {
        // With a hook, UNet leaves the assignment to the hook, so this line is what updates the
        // field on clients.
        m_GameStarted = gameStarted;
        m_GameText.SetActive(false);
    }

    private void OnPlayerDeath(int playerAlive)
    {
        // The hook must store the value itself, as in OnGameStart.
        m_PlayersAlive = playerAlive;
        PlayersRemainingText.text = "Drones remaining: " + playerAlive;

        if (GetGameStarted()) {
            // When one drone is left, every drone gets GameOver. Victory appears only on the
            // client that has authority over a live drone.
            if (playerAlive == 1) {
                // Server stops spawning of NPCs.
                FindObjectOfType<MapController>().EndMatch();

                // Server informs remaining player, that he/she won.
                DroneController[] drones = FindObjectsOfType<DroneController>();

                foreach (DroneController drone in drones)
                {
                    drone.GameOver();
                }

                // The winning player, not a viewer (who owns no drone), will print "Victory!" on its screen
                if (isLocalPlayerStillAlive() && System.Array.Exists(drones, d => d.hasAuthority))
                {
                    m_GameEndingScreen.SetActive(true);
                    GameObject endingText = GameObject.Find("EndingText");
                    if (endingText)
                    {
                        endingText.GetComponent<Text>().text = "Victory!";
                    }
                }
            }

            // And all other players print "Defeat!"
            if ((!isLocalPlayerStillAlive()) && (!m_GameEndingScreen.activeInHierarchy))
            {
                // Rank is the alive count plus one. For example, if 3 drones remain after this
                // client's drone dies, it shows "You finished #4". The active-screen check keeps
                // later deaths from overwriting that rank.
                PopEndingScreen(playerAlive + 1);
            }
            
        }
    }

    public void PopEndingScreen(int rank)
    {
        m_GameEndingScreen.SetActive(true);
        // Looks up children named EndingText and Position under the ending screen.
        GameObject endingText = m_GameEndingScreen.transform.Find("EndingText").gameObject;
        GameObject position = m_GameEndingScreen.transform.Find("Position").gameObject;
        // The defeat texts are written only while m_PlayersAlive is above 0.
        if (endingText && this.m_PlayersAlive > 0)
        {
            endingText.GetComponent<Text>().text = "Defeat!";
            position.GetComponent<Text>().text = "You finished #" + rank;
        }
    }
    
    public void DecrementPlayersAliveCount()
    {
        // Deaths before the match starts leave the count unchanged.
        if (!m_GameStarted)
            return;

        // The decrement runs on the server, and clients get the new value through the
        // OnPlayerDeath hook.
        Cmd_DecrementPlayersAliveCount();
    }

    // Decrement player count.
    [Command]
    public void Cmd_DecrementPlayersAliveCount()
    {
        m_PlayersAlive -= 1;
    }
    

    /// <summary>
    /// Returns whether the first drone this client has authority over is alive. With no such drone,
    /// as for viewers or before spawning, it returns true.
    /// </summary>
    public bool isLocalPlayerStillAlive()
    {
        DroneController[] drones = FindObjectsOfType<DroneController>();

        foreach (DroneController drone in drones)
        {
            if (drone.hasAuthority)
            {
                return !drone.IsDead;
            }
        }
        
        return true;
    }
}
