/*
 * Checks how the network manager starts. By default it starts as host, shows its relay join code
 * in the log and the RelayCode text, and uses a wss relay. A client loaded with that code joins
 * over udp once WebSockets is off. Command-line flags start a server or client directly in a
 * separate process. In the editor, OnValidate makes the transport follow the manager's relay and
 * WebSockets settings. Unknown or empty join codes leave the client unstarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Relay;
using TMPro;
using Xunit;

public class NetworkStartTests
{
    static SOLVERENNetworkManager Manager => Scene.Find<SOLVERENNetworkManager>("NetworkManager");
    static UnityTransport Transport => Scene.Find<UnityTransport>("NetworkManager");

    /// <summary>Runs the example with flags, as a user starts it.</summary>
    static string RunExample(params string[] iArgs)
    {
        // Runs example.dll from the test output folder under dotnet. Each flag is added as its own
        // argument, so no shell quoting applies.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (string arg in iArgs)
            start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        // Reads all of the output before WaitForExit, so the child cannot block on a full output
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public void SceneWithTheNetworkManagerLoadsAndRunsFrames()
    {
        var log = Scene.Load();
        Scene.Frames(2);

        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Contains("[+] SOLVERENNetworkManager: Server started.", log);
    }

    [Fact]
    public void FlagsStartTheNetworkDirectly()
    {
        // The user name spans two arguments that carry literal quote marks. The example joins them
        // into "Ana Lee", as the next asserts show.
        string server = RunExample("--solveren-net-start-server", "--solveren-net-connect-port", "9998", "--solveren-net-username", "\"Ana", "Lee\"");
        Assert.Contains("[+] Multiuser server started!", server);
        Assert.Contains("== Network: Server, relay False, user Ana Lee, server True", server);
        Assert.Contains("== Transport: 127.0.0.1:9998 listening on 0.0.0.0, websockets True, relay data none", server);

        // Without a port or user flag, the client reports port 9997 and user LocalUser. The udp
        // flag turns WebSockets off.
        string client = RunExample("--solveren-net-connect", "127.0.0.1", "--solveren-net-udp");
        Assert.Contains("== Network: Client, relay False, user LocalUser, server False, host False, client True", client);
        Assert.Contains("== Transport: 127.0.0.1:9997 listening on 0.0.0.0, websockets False", client);
    }

    [Fact]
    public void RelayHostShowsItsJoinCodeAndAClientJoinsWithIt()
    {
        var log = Scene.Load();
        Scene.Frames(1);

        string code = Manager.JoinCode;
        Assert.Contains("[+] *** Host - This is the join code that you must send to other users: " + code, log);
        // WebSockets is on by default, so the relay uses the wss connection type.
        Assert.Equal("wss", Transport.RelayData?.ConnectionType);
        Assert.True(NetworkManager.Singleton.IsHost);
        TextMeshProUGUI text = Scene.Find<TextMeshProUGUI>("RelayCode");
        Assert.True(text.enabled);
        Assert.Equal("Relay join code: " + code, text.text);

        // A second load reuses the host's code as a client with WebSockets off. The relay then
        // connects over udp and the code text is hidden.
        Scene.Load(() =>
        {
            Manager.NetType = SOLVERENNetworkManager.NetworkType.Client;
            Manager.JoinCode = code;
            Manager.WebSockets = false;
        });
        Scene.Frames(1);
        Assert.True(NetworkManager.Singleton.IsClient);
        Assert.Equal("udp", Transport.RelayData?.ConnectionType);
        Assert.False(Scene.Find<TextMeshProUGUI>("RelayCode").enabled);
    }

    [Fact]
    public void OnValidateMakesTheTransportFollowUseRelayAndWebSockets()
    {
        Scene.Load(() =>
        {
            // Set inside the change because Scene.Load resets isEditor to false before building
            // the scene.
            UnityEngine.Application.isEditor = true;
            Manager.UseRelay = false;
            Manager.WebSockets = false;
            Manager.NetworkPort = 9998;
        });
        // These asserts run before any frame, so the transport already follows the manager once
        // the load ends.
        Assert.False(Transport.UseWebSockets);
        Assert.Equal(9998, Transport.ConnectionData.Port);
        Assert.Null(Transport.RelayData);

        Scene.Load(() =>
        {
            UnityEngine.Application.isEditor = true;
            Transport.UseWebSockets = false;
        });
        // The transport's own WebSockets value is overridden by the manager's default.
        Assert.True(Transport.UseWebSockets);
        Assert.NotNull(Transport.RelayData);
    }

    [Fact]
    public void UnknownJoinCodeIsRaisedThroughTheEvent()
    {
        RelayServiceException raised = null;
        var log = Scene.Load(() =>
        {
            Manager.NetType = SOLVERENNetworkManager.NetworkType.Client;
            Manager.JoinCode = "NOSUCH";
            Manager._onRelayServiceException = new SOLVERENNetworkManager.RelayExceptionEvent();
            Manager._onRelayServiceException.AddListener(e => raised = e);
        });
        Scene.Frames(1);

        Assert.NotNull(raised);
        Assert.Contains(log, line => line.StartsWith("[X] " + raised.Message));
        Assert.False(NetworkManager.Singleton.IsClient);
    }

    [Fact]
    public void EmptyJoinCodeOnlyWarns()
    {
        var log = Scene.Load(() =>
        {
            Manager.NetType = SOLVERENNetworkManager.NetworkType.Client;
            Manager.JoinCode = "";
        });
        Scene.Frames(1);

        Assert.Contains("[~] JoinRelayWithCode: Code empty!", log);
        Assert.False(NetworkManager.Singleton.IsClient);
        // An empty code gives only a warning: no client starts and no relay data is set.
        Assert.Null(Transport.RelayData);
    }
}
