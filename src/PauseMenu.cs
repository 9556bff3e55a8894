/*
 * Toggles a pause panel with the Escape key and handles leaving the networked game. Pausing only
 * shows the panel and sets the flag; game time is not stopped here. The flag is static, so every
 * PauseMenu in the process shares it.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class PauseMenu : NetworkBehaviour
{

    public static bool m_GameIsPaused = false;
    GameManager m_GameManager;
    public GameObject m_PauseMenu;

    void Start()
    {
       // Looked up by object name, so the scene needs an object called GameManager with that
       // component.
       m_GameManager = GameObject.Find("GameManager").GetComponent<GameManager>();
    }

    // Update is called once per frame
    void Update()
    {
        // Each press flips the state, using the shared flag to choose between Resume and Pause.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (m_GameIsPaused)
            {
                Resume();
            }
            else
            {
                Pause();
            }

        }
    }

    public void Resume()
    {
        
            m_PauseMenu.SetActive(false);
            m_GameIsPaused = false;
       
    }

    void Pause()
    {

            m_PauseMenu.SetActive(true);
            m_GameIsPaused = true;
        
    }

    public void BackToMenu()
    {

            // The host stops the whole session, while a client only disconnects itself.
            if (isServer)
            {
                NetworkManager.singleton.StopHost();
            }
            else
            {
                NetworkManager.singleton.StopClient();
            }
        // The alive-player count is lowered after the network shutdown call.
        m_GameManager.DecrementPlayersAliveCount();

    }

    public void QuitGame()
    {

            if (isServer)
            {
                NetworkManager.singleton.StopHost();
                // Application.Quit does nothing in the editor, so play mode continues on to the
                // decrement.
                Application.Quit();
            }
            else
            {
                NetworkManager.singleton.StopClient();
                Application.Quit();
            }
        m_GameManager.DecrementPlayersAliveCount();

    }

}
