/*
 * Puts the host's relay join code on screen: each instance registers a string message handler in
 * Awake, and when spawned on a host that uses relay it broadcasts the join code, which the handler
 * writes into RelayText and makes visible.
 */
using QuaviTra.Unity;
using TMPro;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Shows the host's relay join code on every cluster display by broadcasting it through the
/// QuaviTra cluster.
/// </summary>
public class SOLVERENDisplayRelayCode : NetworkBehaviour
{
    private SOLVERENNetworkManager _networkMgr;
    public TextMeshProUGUI RelayText;

    void Awake()
    {
        QuaviTra.Unity.Cluster.AddMessageHandler<string>(this, ClusterDisplayRelayCode);
    }

    private SOLVERENNetworkManager GetSOLVERENNetworkManager()
    {
        // Looks up the manager once and caches it; if none exists the field stays null and the
        // search runs again on the next call.
        if (_networkMgr == null)
            _networkMgr = FindFirstObjectByType<SOLVERENNetworkManager>();
        return _networkMgr;
    }

    private void ClusterDisplayRelayCode(string iRelayCode)
    {
        RelayText.enabled = true;
        RelayText.text = "Relay join code: " + iRelayCode;
    }

    public override void OnNetworkSpawn()
    {
        SOLVERENNetworkManager pMgr = GetSOLVERENNetworkManager();
        if (RelayText != null
            && pMgr != null
            && pMgr.NetType == SOLVERENNetworkManager.NetworkType.Host
            && pMgr.UseRelay)
        {
            QuaviTra.Unity.Cluster.BroadcastMessage(this, pMgr.JoinCode);
        }
    }
}
