/*
 * Checks how networked objects pass through the cluster. The host player's spawn and despawn are
 * logged with cluster ids. A client node builds and destroys copies only from broadcast messages.
 * A grabbable object's ownership moves to the client that asks and returns to the server when that
 * client releases it. NetworkString survives a write and read through the buffer serializer.
 * Reflection reaches the private ownership RPCs and the wand event's listener list.
 */
using System.Reflection;
using QuaviTra;
using QuaviTra.Unity;
using QuaviTra_unity3d;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

public class NetworkObjectTests
{
    static SOLVERENNetworkManager Manager => Scene.Find<SOLVERENNetworkManager>("NetworkManager");

    [Fact]
    public void HostPlayerIsSpawnedAndDestroyedThroughTheCluster()
    {
        var log = Scene.Load();
        Scene.Frames(1);

        GameObject avatar = GameObject.Find("Avatar(Clone)");
        NetworkObject player = avatar.GetComponent<NetworkObject>();
        // The first object spawned gets network id 0.
        Assert.Contains("[ ] SOLVERENNetworkManager::InstantiatePrefab: Added object Avatar(Clone), network id = 0.", log);
        Assert.True(player.IsOwner);

        player.Despawn();
        Scene.Frames(1);
        Assert.Contains("[ ] OnClusterDestroy: Destroy network object id 0", log);
        // Uses Unity's overloaded equality, which is true once the object has been destroyed.
        Assert.True(avatar == null);
    }

    [Fact]
    public void ClusterClientNodeFollowsTheServersMessages()
    {
        VRKernel kernel = ExampleScene.CreateKernel();
        kernel.ClusterMgr.Role = vrClusterManager.NodeRole.Client;
        var log = Scene.Load(iKernel: kernel);
        Scene.Frames(1);
        Assert.False(NetworkManager.Singleton.IsServer || NetworkManager.Singleton.IsClient);

        Cluster.BroadcastMessage(Manager, 0UL, (byte)VRClusterMessageId.MVRMSG_NetObjectSpawn);
        Cluster.BroadcastMessage(Manager, 0UL, (byte)VRClusterMessageId.MVRMSG_NetObjectSpawn);
        // Two spawns of prefab 0 give two copies, with ids 0 and 1. Prefab 42 does not exist, so
        // only a log line results.
        Cluster.BroadcastMessage(Manager, 42UL, (byte)VRClusterMessageId.MVRMSG_NetObjectSpawn);
        GameObject[] copies = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
        // The test treats the first copy found as the one with network id 0.
        copies = System.Array.FindAll(copies, go => go.name == "Avatar(Clone)");
        Assert.Equal(2, copies.Length);
        Assert.Equal(0.0f, copies[0].transform.position.y);
        Assert.Contains("[ ] SOLVERENNetworkManager::InstantiatePrefab: Added object Avatar(Clone), network id = 1.", log);
        Assert.Contains("[ ] SOLVERENNetworkManager::OnClusterSpawn failed to find prefab 42", log);

        Cluster.BroadcastMessage(Manager, 0, (byte)VRClusterMessageId.MVRMSG_NetObjectDestroy);
        // Id 9 was never spawned, so destroying it only logs. The destroy for id 0 takes effect
        // after the next frame.
        Cluster.BroadcastMessage(Manager, 9, (byte)VRClusterMessageId.MVRMSG_NetObjectDestroy);
        Scene.Frames(1);
        Assert.True(copies[0] == null);
        Assert.False(copies[1] == null);
        Assert.Contains("[ ] SOLVERENNetworkManager::DestroyNetworkObject failed to find object 9. Already destroyed?", log);
    }

    /// <summary>
    /// Fills ServerRpcParams with the given sender id and invokes the non-public instance method by
    /// name, so the server-side handler runs without a transport. A misspelled name makes GetMethod
    /// return null and Invoke then throws a NullReferenceException.
    /// </summary>
    static void Rpc(SOLVERENNetworkClientTransform iTransform, string iName, ulong iSender)
    {
        var serverRpcParams = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = iSender } };
        typeof(SOLVERENNetworkClientTransform).GetMethod(iName, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(iTransform, new object[] { serverRpcParams });
    }

    /// <summary>
    /// Counts the listeners on the actor's wand-button event by reading the private _listeners
    /// field. That field has to be declared on UnityEvent&lt;int, bool&gt; itself and be an
    /// ICollection; otherwise the lookup or the cast fails.
    /// </summary>
    static int ListenerCount(SOLVERENActor iActor)
        => ((System.Collections.ICollection)typeof(UnityEvent<int, bool>)
            .GetField("_listeners", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(iActor.SOLVERENWandButton)).Count;

    [Fact]
    public void GrabbingHandsOwnershipToTheAskingClientAndBack()
    {
        GameObject notGrabable = null;
        Scene.Load(() =>
        {
            // Built inside the change, before Awake, with the same components as a grabbable
            // object. Its actor still ends up with no listener, while Grabbable's has one.
            notGrabable = new GameObject("NotGrabable", typeof(NetworkObject), typeof(SOLVERENClusterObject), typeof(SOLVERENActor), typeof(SOLVERENNetworkClientTransform));
        });
        Scene.Frames(1);
        var grabbable = Scene.Find<SOLVERENNetworkClientTransform>("Grabbable");
        NetworkObject netObject = grabbable.GetComponent<NetworkObject>();
        Assert.Equal(1, ListenerCount(grabbable.GetComponent<SOLVERENActor>()));
        Assert.Equal(0, ListenerCount(notGrabable.GetComponent<SOLVERENActor>()));

        // The host's own press asks as client 0, which already holds the object.
        grabbable.GetComponent<SOLVERENActor>().SOLVERENWandButton.Invoke(0, true);
        Assert.True(netObject.IsOwnedByServer);

        Rpc(grabbable, "RequestOwnershipServerRpc", 7);
        Assert.Equal(7UL, netObject.OwnerClientId);
        Rpc(grabbable, "RequestOwnershipServerRpc", 3);
        Rpc(grabbable, "ReleaseOwnershipServerRpc", 3);
        // While client 7 holds the object, both a request and a release from client 3 leave 7 as
        // the owner.
        Assert.Equal(7UL, netObject.OwnerClientId);
        Rpc(grabbable, "ReleaseOwnershipServerRpc", 7);
        // Only the holder's release gives the object back to the server.
        Assert.True(netObject.IsOwnedByServer);
    }

    [Fact]
    public void NetworkStringRoundTripsAndRefusesLongText()
    {
        NetworkString written = "Ana Lee";
        var writer = new BufferSerializerWriter();
        written.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(writer));
        var read = new NetworkString();
        read.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(writer.ToArray())));

        Assert.Equal("Ana Lee", (string)read);
        // Fifteen 'é' characters are refused at the implicit conversion from string, with an
        // ArgumentException or a subclass.
        Assert.ThrowsAny<System.ArgumentException>(() => { NetworkString tooLong = new string('é', 15); });
    }
}
