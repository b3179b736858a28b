/*
 * Syncs a grabbable object's transform with owner authority and passes ownership between the
 * server and clients around a wand button. Pressing button 0 asks the server for ownership and
 * releasing it asks to hand it back; the public methods send the same requests. The server grants
 * a grab only while it holds the object itself, so one client holds it at a time.
 */
using Unity.Netcode.Components;
using Unity.Netcode;

[UnityEngine.RequireComponent(typeof(SOLVERENClusterObject))]
[UnityEngine.DisallowMultipleComponent]
public class SOLVERENNetworkClientTransform : NetworkTransform
{
    void Start()
    {
        SOLVERENActor pActor = GetComponent<SOLVERENActor>();
        if( pActor != null && pActor.Grabable )
            pActor.SOLVERENWandButton.AddListener(ButtonPressed);
    }

    /// <summary>
    /// Returning false lets the owning client write the transform, so a client that grabbed the
    /// object drives its motion.
    /// </summary>
    protected override bool OnIsServerAuthoritative()
    {
        return false;
    }

    void ButtonPressed(int iButton, bool iPressed)
    {
        if (iButton == 0)
        {
            if (iPressed)
            {
                RequestOwnershipServerRpc();
            }
            else
            {
                ReleaseOwnershipServerRpc();
            }
        }
    }

    public void RequestOwnership()
    {
        RequestOwnershipServerRpc();
    }

    public void ReleaseOwnership()
    {
        ReleaseOwnershipServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    void RequestOwnershipServerRpc(ServerRpcParams serverRpcParams = default)
    {
        NetworkObject pNetObject = GetComponent<NetworkObject>();
        ulong pSender = serverRpcParams.Receive.SenderClientId;
        if (pNetObject.OwnerClientId == pSender)
            return;
        // Only an object currently held by the server can be grabbed
        if (!pNetObject.IsOwnedByServer)
            return;
        pNetObject.ChangeOwnership(pSender);
    }

    [ServerRpc(RequireOwnership = false)]
    void ReleaseOwnershipServerRpc(ServerRpcParams serverRpcParams = default)
    {
        NetworkObject pNetObject = GetComponent<NetworkObject>();
        // Only the client currently holding the object can hand it back
        if (pNetObject.OwnerClientId != serverRpcParams.Receive.SenderClientId)
            return;
        // On the server this is the server's own client ID, so the object becomes grabbable again.
        pNetObject.ChangeOwnership(NetworkManager.Singleton.LocalClientId);
    }
}
