using Unity.Netcode;
using UnityEngine;
using Xunit;

public class NetworkStartTests
{
    [Fact]
    public void SceneWithTheNetworkManagerLoadsAndRunsFrames()
    {
        var log = Scene.Load();
        Scene.Frames(2);

        Assert.NotNull(NetworkManager.Singleton);
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Contains("[+] SOLVERENNetworkManager: Server started.", log);
    }
}
