using System;
using UnityEngine;
using UnityEngine.Networking;

public class CustomNetworkDiscovery : NetworkDiscovery
{
    public static CustomNetworkDiscovery m_Instance;

    public Action<string, string> m_OnServerDetected;

    void Awake()
    {
        m_Instance = this;
    }

    public override void OnReceivedBroadcast(string fromAddress, string data)
    {
        if (m_OnServerDetected != null)
        {
            m_OnServerDetected(fromAddress, data);
        }
    }

    public void StartBroadcasting()
    {
        if (running)
            StopBroadcast();
        Initialize();
        StartAsServer();
    }

    public void StopBroadcasting()
    {
        if (running)
            StopBroadcast();
    }

    public void ReceiveBroadcast()
    {
        if (running)
            StopBroadcast();
        Initialize();
        StartAsClient();
    }
}
