/*
 * Server-side connection handling that turns players away once the GameManager reports the game
 * has started, and otherwise keeps a lobby text showing who joined or left and the player count.
 * On a disconnect, it lowers the alive count for a living drone and destroys the player's object.
 * Before the game starts, it also asks the GameManager to recount players.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class CustomNetworkManager : NetworkManager
{
    public Text m_NetworkText;

    public override void OnServerConnect(NetworkConnection connection)
    {
        GameObject game_Manager = GameObject.Find("GameManager");
        if (game_Manager != null && game_Manager.GetComponent<GameManager>() != null &&
            game_Manager.GetComponent<GameManager>().GetGameStarted())
        {

            // Once the match is running, any new connection is disconnected right away.
            connection.Disconnect();
        }
        else
        {
            int playerConnections = NetworkServer.connections.Count;

            // The label is the connection id plus one, so id 0 reads as Player 1.
            m_NetworkText.text = "Player " + (connection.connectionId + 1) + " Connected!" + "\nTotal Players: " + playerConnections;
        }
    }

    public override void OnServerDisconnect(NetworkConnection connection)
    {
        // Connections that never got a player object have nothing to clean up.
        if (connection.playerControllers.Count == 0)
        {
            return;
        }
        GameObject gameManagerObject = GameObject.Find("GameManager");
        GameManager gameManager = gameManagerObject != null ? gameManagerObject.GetComponent<GameManager>() : null;
        if (gameManager)
        {
            if (!gameManager.GetGameStarted())
            {
                // One is subtracted for the connection that is leaving.
                int playerConnections = NetworkServer.connections.Count - 1;
                m_NetworkText.text = "Player " + (connection.connectionId + 1) + " Connection Lost!" + "\nTotal Players: " + playerConnections;
            }

            DroneController droneController = connection.playerControllers[0].gameObject.GetComponentInChildren<DroneController>();

            if (droneController != null && !droneController.IsDead)
            {
                gameManager.DecrementPlayersAliveCount();
            }
        }
        if (connection != null && connection.playerControllers[0] != null && connection.playerControllers[0].gameObject != null)
        {
            Destroy(connection.playerControllers[0].gameObject);
            NetworkServer.Destroy(connection.playerControllers[0].gameObject);
        }

        if (gameManager && !gameManager.GetGameStarted())
        {
            gameManager.CmdComputePlayers();
        }
    }
}
