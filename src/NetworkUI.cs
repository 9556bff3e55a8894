/*
 * Drives the main menu for hosting and joining over the local network. It subscribes to the
 * discovery singleton's server-detected event on start and unsubscribes on destroy. A detected
 * server swaps the menu buttons for a server panel filled with the sender's address, and Back
 * restores them. Joining uses whatever address the text field holds and returns to the main menu
 * after five seconds.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class NetworkUI : MonoBehaviour
{
    [Header("MenuUI")]
    public Button m_HostButton;
    public Button m_JoinButton;
    public Button m_BackButton;
    public Button m_QuitButton;
    public Text m_IpAddressText;
    public GameObject m_ServerPanel;

    [Header("Controls Panel")]
    public Button m_ControlsButton;
    public GameObject m_ControlPanel;

    /// <summary>
    /// Blocks repeated joins while a connection attempt is pending.
    /// </summary>
    bool isJoining;

    void Start()
    {
        CustomNetworkDiscovery.m_Instance.m_OnServerDetected += OnReceiveBroadcast;
        isJoining = false;
        // Stops any broadcast left running, so the menu starts with discovery idle.
        if(CustomNetworkDiscovery.m_Instance.running)
            CustomNetworkDiscovery.m_Instance.StopBroadcast();
    }

    void Update()
    {
        if(m_ControlPanel.activeInHierarchy)
        {
            if(Input.GetKeyDown(KeyCode.Escape))
                CloseControlsPanel();
        }
    }

    void OnDestroy()
    {
        CustomNetworkDiscovery.m_Instance.m_OnServerDetected -= OnReceiveBroadcast;
    }

    public void HostGame()
    {
        // Announces this host on the network before starting it.
        CustomNetworkDiscovery.m_Instance.StartBroadcasting();
        NetworkManager.singleton.StartHost();
    }

    public void JoinGame()
    {
        if(isJoining)
            return;

        NetworkManager.singleton.networkAddress = m_IpAddressText.text;
        NetworkManager.singleton.StartClient();

        CustomNetworkDiscovery.m_Instance.StopBroadcasting();
        isJoining = true;

        // StopJoining runs after 5 seconds whatever the outcome, clearing the flag and resetting
        // the menu.
        Invoke("StopJoining", 5.0f);
    }

    void StopJoining()
    {
        isJoining = false;
        BackToMainMenu();
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    public void OpenControlsPanel()
    {
        m_ControlPanel.SetActive(true);
    }

    public void CloseControlsPanel()
    {
        m_ControlPanel.SetActive(false);
    }

    /// <summary>
    /// Starts listening for hosts; results arrive through OnReceiveBroadcast.
    /// </summary>
    public void ReceiveGameBroadcast()
    {
        CustomNetworkDiscovery.m_Instance.ReceiveBroadcast();
    }

    public void OnReceiveBroadcast(string fromIp, string data)
    {
        m_HostButton.gameObject.SetActive(false);
        m_JoinButton.gameObject.SetActive(false);
        m_QuitButton.gameObject.SetActive(false);
        m_BackButton.gameObject.SetActive(true);
        m_IpAddressText.text = fromIp;
        m_ServerPanel.SetActive(true);
    }

    public void BackToMainMenu()
    {
        m_HostButton.gameObject.SetActive(true);
        m_JoinButton.gameObject.SetActive(true);
        m_QuitButton.gameObject.SetActive(true);
        m_BackButton.gameObject.SetActive(false);
        m_IpAddressText.text = string.Empty;
        m_ServerPanel.SetActive(false);
    }
}
