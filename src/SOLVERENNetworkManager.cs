/*
 * Configures and starts Netcode for GameObjects as a server, host or client, either directly over
 * an address and port or through Unity Relay, and mirrors networked prefab spawns and despawns
 * across a cluster. Start registers cluster message handlers and a prefab handler for the player
 * prefab. Except on cluster clients, it then applies command-line overrides, subscribes logging
 * callbacks and calls StartNetwork unless ManualStartNetwork is set. The relay paths sign in
 * anonymously, allocate or join a relay and feed its data into the transport before starting. When
 * Netcode instantiates or destroys the registered prefab, ClusterSpawn and ClusterDestroy keep a
 * local table keyed by a sequential id and broadcast spawn and destroy messages to the cluster.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.Events;

using QuaviTra.Unity;
using QuaviTra_unity3d;

public class SOLVERENNetworkManager : MonoBehaviour
{
    /// <summary>
    /// None makes StartNetwork only log and start nothing; each of the other three selects which
    /// NetworkManager start call or relay path runs.
    /// </summary>
    public enum NetworkType
    {
        None = 0,
        Server,
        Host,
        Client
    }

    /// <summary>
    /// Read by StartNetwork; ProcessCommandLineArguments runs before it in Start, so command-line
    /// flags win over the inspector value.
    /// </summary>
    public NetworkType NetType = NetworkType.Server;

    // Start server - User only specifies the NetType
    // Start connection - User specifies the JoinCode when starting the client.
    //
    // Example - For a connection of one server with two clients:
    //   Server 1 (Join code npt set) >>>
    //   Client_1 [in: Server_1 joincode] >>>
    //   Client_2 [in: Server_1 joincode]
    public string JoinCode;
    /// <summary>
    /// Chooses between a relay allocation through Unity Services and a direct connection to
    /// ConnectionAddress and NetworkPort; several command-line flags set it together with NetType.
    /// </summary>
    public bool UseRelay = true;
    /// <summary>
    /// Picks the wss relay connection type instead of udp in the relay setup methods, and is copied
    /// into the transport's UseWebSockets.
    /// </summary>
    public bool WebSockets = true;
    /// <summary>
    /// Passed to the relay allocation request as the number of connections it accepts.
    /// </summary>
    public int MaxConnectionNb = 10;
    /// <summary>
    /// Replaced by the --solveren-net-username argument, whose value may span several quoted
    /// arguments.
    /// </summary>
    public string LocalUserName = "LocalUser";

    /// <summary>
    /// Direct-connection address; the connect flag replaces it, and the client start logs show it.
    /// </summary>
    public string ConnectionAddress = "127.0.0.1";
    /// <summary>
    /// Port for direct connections, used with ConnectionAddress in both OnValidate and
    /// StartNetwork.
    /// </summary>
    public ushort NetworkPort = 9997;

    /// <summary>
    /// When true, Start still does all its setup but leaves the call to StartNetwork to other code.
    /// </summary>
    public bool ManualStartNetwork = false;

    /// <summary>
    /// Maps a prefab's NetworkObjectId to the prefab, so OnClusterSpawn can turn the id received in
    /// a spawn message back into a prefab to instantiate.
    /// </summary>
    private Dictionary<ulong, GameObject> _prefabs = new Dictionary<ulong, GameObject>();
    /// <summary>
    /// Holds every object made through InstantiatePrefab, keyed by a local sequential id; nodes
    /// that instantiate in the same order give the same id to the same object, and that id is what
    /// destroy messages carry.
    /// </summary>
    private Dictionary<int, NetworkObject> _clusterNetworkObjects = new Dictionary<int, NetworkObject>();
    /// <summary>
    /// Next id handed out by InstantiatePrefab; it starts at 0 and only grows, which lets
    /// ClusterDestroy use -1 to mean no id.
    /// </summary>
    private int _lastClusterNetworkObjectId = 0;

    [Serializable]
    public class RelayExceptionEvent : UnityEvent<RelayServiceException> { };
    /// <summary>
    /// Invoked with any RelayServiceException caught while creating or joining a relay, after it
    /// has been logged.
    /// </summary>
    [HideInInspector] public RelayExceptionEvent _onRelayServiceException;


    #region NetworkManager overrides ================================================

    /// <summary>
    /// Unity calls this in the editor when inspector values change, keeping the transport on this
    /// object in step with WebSockets and UseRelay; with relay it gets empty relay data until a
    /// real allocation replaces it.
    /// </summary>
    void OnValidate()
    {
        UnityTransport unityTransport = GetComponent<UnityTransport>();
        unityTransport.UseWebSockets = this.WebSockets;
        if(UseRelay)
        {
            unityTransport.SetRelayServerData(new RelayServerData());
        }
        else
        {
            unityTransport.SetConnectionData(ConnectionAddress, NetworkPort);
        }
    }

    void OnTransportFailure()
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_WARNING, "[X] SOLVERENNetworkManager: OnTransportFailure");
    }

    void OnClientConnected(ulong id)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[+] SOLVERENNetworkManager: Successfully connected client id {id}.");
    }

    void OnClientDisconnected(ulong id)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[+] SOLVERENNetworkManager: Client id {id} disconnected.");
    }

    void OnServerStarted() 
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[+] SOLVERENNetworkManager: Server started.");
    }

    void OnServerStopped(bool iWasHost)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] SOLVERENNetworkManager: Server stopped.");
    }

    void Start()
    {
        if(UseRelay)
        {
            // A server or host always takes a fresh join code from its own allocation, so any code
            // typed into the inspector is dropped.
            if (NetType == NetworkType.Server || NetType == NetworkType.Host)
            {
                JoinCode = "";
            }
        }

        // Message handlers and the player prefab handler are set up before the early return below,
        // so cluster clients get them as well, even though they never start the network.
        if(SOLVERENTools.GetSOLVERENManager(false))
        {
            Cluster.AddMessageHandler<ulong>(this, OnClusterSpawn, (byte)VRClusterMessageId.MVRMSG_NetObjectSpawn, true);
            Cluster.AddMessageHandler<int>(this, OnClusterDestroy, (byte)VRClusterMessageId.MVRMSG_NetObjectDestroy, true);
        }

        // Only the player prefab gets the cluster prefab handler here; registering the same prefab
        // id twice would make Dictionary.Add throw.
        GameObject playerPrefab = NetworkManager.Singleton.NetworkConfig.PlayerPrefab;
        RegisterPrefab(playerPrefab);

        // Only the server and noclusterconfig should execute below
        if(SOLVERENTools.GetSOLVERENManager(false) && SOLVEREN.ClusterMgr.IsClusterConfig() && SOLVEREN.ClusterMgr.IsClient())
        {
            return;
        }

        ProcessCommandLineArguments();

        // Subscribed only on nodes that go on to run the network, so cluster clients log none of
        // these events.
        NetworkManager.Singleton.OnTransportFailure += OnTransportFailure;
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        NetworkManager.Singleton.OnServerStarted += OnServerStarted;
        NetworkManager.Singleton.OnServerStopped += OnServerStopped;

        if (!ManualStartNetwork)
        {
            StartNetwork();
        }
    }

    /// <summary>
    /// Puts a ClusterPrefabInstanceHandler on the prefab, so Netcode routes its instantiation and
    /// destruction through ClusterSpawn and ClusterDestroy. The prefab is recorded under its
    /// NetworkObjectId, which ClusterSpawn later broadcasts as the prefab key.
    /// </summary>
    private void RegisterPrefab(GameObject iPrefab)
    {
        NetworkManager.Singleton.PrefabHandler.AddHandler(iPrefab, new ClusterPrefabInstanceHandler(this, iPrefab));

        ulong prefabId = iPrefab.GetComponent<NetworkObject>().NetworkObjectId;
        _prefabs.Add(prefabId, iPrefab);
    }

    /// <summary>
    /// Creates the object locally and gives it the next cluster id; for example, the first three
    /// calls on a node get ids 0, 1 and 2. The object is only instantiated here and then returned
    /// to the caller.
    /// </summary>
    public NetworkObject InstantiatePrefab(GameObject iPrefab, Vector3 position, Quaternion rotation)
    {
        NetworkObject netObj = GameObject.Instantiate(iPrefab, position, rotation).GetComponent<NetworkObject>();

        _clusterNetworkObjects.Add(_lastClusterNetworkObjectId, netObj);

        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] SOLVERENNetworkManager::InstantiatePrefab: Added object {netObj.name}, network id = {_lastClusterNetworkObjectId}.");
        _lastClusterNetworkObjectId++;
        return netObj;
    }

    /// <summary>
    /// Destroys the GameObject registered under the cluster id; an unknown id only produces a log
    /// line.
    /// </summary>
    public void DestroyNetworkObject(int iClusterNetworkObjectId)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] SOLVERENNetworkManager::DestroyNetworkObject: Trying to destroy object network id = {iClusterNetworkObjectId}.");
        NetworkObject obj;
        if (_clusterNetworkObjects.TryGetValue(iClusterNetworkObjectId, out obj))
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, "[ ] DestroyNetworkObject: Found object " + obj.name);
            GameObject.Destroy(obj.gameObject);
        }
        else
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] SOLVERENNetworkManager::DestroyNetworkObject failed to find object {iClusterNetworkObjectId}. Already destroyed?");
        }
    }

    /// <summary>
    /// Instantiates locally first. Then, on a cluster server or a node without cluster config, it
    /// broadcasts the prefab's NetworkObjectId so cluster clients make their own copy; only this
    /// prefab key is sent, not the position or rotation.
    /// </summary>
    public NetworkObject ClusterSpawn(GameObject iPrefab, Vector3 position, Quaternion rotation)
    {
        NetworkObject netObj = InstantiatePrefab(iPrefab, position, rotation);

        if(SOLVERENTools.GetSOLVERENManager(false) && SOLVEREN.ClusterMgr.IsServerOrNoClusterConfig())
        {
            Cluster.BroadcastMessage(this, iPrefab.GetComponent<NetworkObject>().NetworkObjectId, (byte)VRClusterMessageId.MVRMSG_NetObjectSpawn);
        }

        return netObj;
    }

    private void OnClusterSpawn(ulong iPrefabId)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, "[ ] OnClusterSpawn");
        // Server must not listen to this, only client, for two reasons:
        // 1. The Server is already instantiated
        // 2. The Server objects will be duplicated (with a different network id)
        if(SOLVEREN.ClusterMgr.IsServerOrNoClusterConfig())
        {
            return;
        }

        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] OnClusterSpawn: Instantiate prefab {iPrefabId}");
        GameObject prefab;
        // The copy is placed at the origin with identity rotation because the message carries only
        // the prefab id. Its cluster id is whatever InstantiatePrefab hands out next, so it
        // matches the sender's only if both sides instantiated in the same order. An id never
        // given to RegisterPrefab is logged as an error and nothing is created.
        if (_prefabs.TryGetValue(iPrefabId, out prefab))
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, "[ ] OnClusterSpawn: Found prefab " + prefab.name);
            InstantiatePrefab(prefab, Vector3.zero, Quaternion.identity);
        }
        else
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, $"[ ] SOLVERENNetworkManager::OnClusterSpawn failed to find prefab {iPrefabId}");
        }
    }

    /// <summary>
    /// Finds the object's cluster id by scanning the whole table; if the same object were stored
    /// twice, the last match wins. A cluster server or a node without cluster config broadcasts the
    /// id so receivers destroy their copy through OnClusterDestroy, while any other node destroys
    /// locally.
    /// </summary>
    public void ClusterDestroy(NetworkObject iNetworkObject)
    {
        int clusterNetworkObjectId = -1;
        foreach(KeyValuePair<int, NetworkObject> entry in _clusterNetworkObjects)
        {
            if(entry.Value == iNetworkObject)
            {
                clusterNetworkObjectId = entry.Key;
            }
        }

        // -1 can never be a real id, since ids start at 0, so it marks an object that never went
        // through InstantiatePrefab.
        if(clusterNetworkObjectId == -1)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_WARNING, "[X] SOLVERENNetworkManager::ClusterDestroy: Failed to find cluster id for object " + iNetworkObject.name);
            return;
        }

        if(SOLVERENTools.GetSOLVERENManager(false) && SOLVEREN.ClusterMgr.IsServerOrNoClusterConfig())
        {
            Cluster.BroadcastMessage(this, clusterNetworkObjectId, (byte)VRClusterMessageId.MVRMSG_NetObjectDestroy);
        }
        else
        {
            this.DestroyNetworkObject(clusterNetworkObjectId);
        }
    }

    /// <summary>
    /// Handler for the destroy message registered in Start; unlike OnClusterSpawn, it does not
    /// check the node's role before destroying.
    /// </summary>
    private void OnClusterDestroy(int iClusterNetworkObjectId)
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] OnClusterDestroy: Destroy network object id {iClusterNetworkObjectId}");
        DestroyNetworkObject(iClusterNetworkObjectId);
    }

    public void StartNetwork()
    {
        UnityTransport unityTransport = NetworkManager.Singleton.GetComponent<UnityTransport>();
        unityTransport.SetConnectionData(ConnectionAddress, NetworkPort, "0.0.0.0");

        switch(NetType)
        {
            case NetworkType.None:
            {
                SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[ ] Multiuser: Disabled because SOLVERENNetworkManager's Net Type is set to 'None'");
                break;
            }
            case NetworkType.Server:
            {
                // A direct start returns a bool that gets logged, but the relay paths are async
                // void, so this switch returns before a relay server is actually up.
                if(!UseRelay)
                {
                    if(NetworkManager.Singleton.StartServer())
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] Multiuser server started!");
                    }
                    else
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, "[X] Multiuser server failed to start");
                    }
                }
                else
                {
                    CreateRelayServer();
                }
                break;
            }
            case NetworkType.Host:
            {
                if(!UseRelay)
                {
                    if(NetworkManager.Singleton.StartHost())
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] Multiuser host started!");
                    }
                    else
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, "[X] Multiuser host failed to start");
                    }
                }
                else
                {
                    CreateRelayHost();
                }
                break;
            }
            case NetworkType.Client:
            {
                if(!UseRelay)
                {
                    SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[ ] Multiuser network attempting to connect to: '" + ConnectionAddress + "'");
                    if(NetworkManager.Singleton.StartClient())
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] Multiuser connected to '" + ConnectionAddress + "'");
                    }
                    else
                    {
                        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, "[X] Multiuser failed to connect to '" + ConnectionAddress + "'");
                    }
                }
                else
                {
                    // JoinCode is empty unless it was set in the inspector or by
                    // --solveren-net-connect-relay; an empty code only logs a warning.
                    JoinRelayWithCode(JoinCode);
                }
                break;
            }
            default:
            {
                SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[ ] Multiuser: Disabled because SOLVERENNetworkManager's Net Type is set to 'Unknown type'");
                break;
            }
        }
    }

    /// <summary>
    /// Scans every argument, with index 0 being the executable path, and compares flags in
    /// lowercase so their case does not matter. Later flags override earlier ones: for example,
    /// --solveren-net-start-host followed by --solveren-net-connect-relay ABC ends as a relay
    /// client with code ABC.
    /// </summary>
    private void ProcessCommandLineArguments()
    {
        string[] cmdLineArgs = System.Environment.GetCommandLineArgs();
        for (UInt32 i = 0; i < cmdLineArgs.Length; ++i)
        {
            string arg = cmdLineArgs[i].ToLower();
            if (arg == "--solveren-net-start-host")
            {
                NetType = SOLVERENNetworkManager.NetworkType.Host;
                UseRelay = false;
            }
            else if (arg == "--solveren-net-start-server")
            {
                NetType = SOLVERENNetworkManager.NetworkType.Server;
                UseRelay = false;
            }
            else if (arg == "--solveren-net-connect" && (i + 1) < cmdLineArgs.Length)
            {
                // Reads the next argument as the address; a flag given last is ignored.
                ConnectionAddress = cmdLineArgs[++i];
                NetType = SOLVERENNetworkManager.NetworkType.Client;
                UseRelay = false;
            }
            else if (arg == "--solveren-net-start-host-relay")
            {
                NetType = SOLVERENNetworkManager.NetworkType.Host;
                UseRelay = true;
            }
            else if (arg == "--solveren-net-start-server-relay")
            {
                NetType = SOLVERENNetworkManager.NetworkType.Server;
                UseRelay = true;
            }
            else if (arg == "--solveren-net-connect-relay" && (i + 1) < cmdLineArgs.Length)
            {
                // Same as the connect flag: the join code must follow, or the flag is ignored.
                JoinCode = cmdLineArgs[++i];
                NetType = SOLVERENNetworkManager.NetworkType.Client;
                UseRelay = true;
            }
            else if (arg == "--solveren-net-username" && (i + 1) < cmdLineArgs.Length)
            {
                LocalUserName = cmdLineArgs[++i];
                // A quoted name split into several arguments is rejoined: tokens such as "Test and
                // User" are joined with a space into "Test User", then Trim removes the quotes. If
                // no closing quote follows, every remaining argument becomes part of the name.
                if (LocalUserName.StartsWith("\""))
                {
                    while (!LocalUserName.EndsWith("\"") && (i + 1) < cmdLineArgs.Length)
                    {
                        LocalUserName += " " + cmdLineArgs[++i];
                    }
                    LocalUserName = LocalUserName.Trim('\"');
                }
            }
            else if (arg == "--solveren-net-websocket")
            {
                WebSockets = true;
                // Set directly on the transport because OnValidate runs only in the editor and
                // StartNetwork never touches UseWebSockets; the relay setup reads the WebSockets
                // field as well.
                GetComponent<UnityTransport>().UseWebSockets = WebSockets;
            }
            else if (arg == "--solveren-net-udp")
            {
                WebSockets = false;
                GetComponent<UnityTransport>().UseWebSockets = WebSockets;
            }
            else if (arg == "--solveren-net-connect-port" && (i + 1) < cmdLineArgs.Length)
            {
                // A value that does not parse keeps the configured port.
                if (ushort.TryParse(cmdLineArgs[++i], out ushort port))
                {
                    NetworkPort = port;
                }
            }
        }
    }

    /// <summary>
    /// Initializes Unity Services and signs in anonymously; each relay path awaits this before any
    /// Relay call, and it runs again on every attempt.
    /// </summary>
    public async Task OnSignIn()
    {
        await UnityServices.InitializeAsync();
        await AuthenticationService.Instance.SignInAnonymouslyAsync();
        string playerId = AuthenticationService.Instance.PlayerId;
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] Signed in. Client ID: " + playerId);
    }

    /// <summary>
    /// StartNetwork does not wait for this async void method. StartServer runs only after the relay
    /// data is set, and only RelayServiceException is caught, logged and passed on to the event.
    /// </summary>
    async void CreateRelayServer()
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] SOLVERENNetworkRelayManager: CreateRelayServer!");
        try
        {
            await OnSignIn();
            await SetRelayServerData();
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[ ] StartServer");
            NetworkManager.Singleton.StartServer();
        }
        catch (RelayServiceException ex)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, $"[X] {ex.Message}\n{ex.StackTrace}");
            _onRelayServiceException?.Invoke(ex);
        }
    }

    /// <summary>
    /// Requests an allocation, stores its join code in JoinCode, and converts the allocation into
    /// transport relay data, choosing the wss or udp connection type from the WebSockets field.
    /// </summary>
    async Task SetRelayServerData()
    {
        UnityTransport transport = NetworkManager.Singleton.GetComponentInChildren<UnityTransport>();
        Allocation allocation = await RelayService.Instance.CreateAllocationAsync(MaxConnectionNb);
        // This code is what clients must pass with --solveren-net-connect-relay or put in JoinCode.
        JoinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] *** Server - This is the join code that you must send to other users: " + JoinCode);

        if (WebSockets)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: Websockets");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "wss");
            transport.SetRelayServerData(relayServerData);
        }
        else
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: UDP");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "udp");
            transport.SetRelayServerData(relayServerData);
        }
    }

    /// <summary>
    /// Follows the same sequence as CreateRelayServer but ends in StartHost, so this process also
    /// acts as a client.
    /// </summary>
    async void CreateRelayHost()
    {
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] SOLVERENNetworkRelayManager: CreateRelayHost!");
        try
        {
            await OnSignIn();
            await SetRelayHostData();
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[ ] StartHost");
            NetworkManager.Singleton.StartHost();
        }
        catch (RelayServiceException ex)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, $"[X] {ex.Message}\n{ex.StackTrace}");
            _onRelayServiceException?.Invoke(ex);
        }
    }

    /// <summary>
    /// Same as SetRelayServerData apart from the log text; the host's join code is also what
    /// clients must pass in.
    /// </summary>
    async Task SetRelayHostData()
    {
        UnityTransport transport = NetworkManager.Singleton.GetComponentInChildren<UnityTransport>();
        Allocation allocation = await RelayService.Instance.CreateAllocationAsync(MaxConnectionNb);
        JoinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, "[+] *** Host - This is the join code that you must send to other users: " + JoinCode);

        if (WebSockets)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: Websockets");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "wss");
            transport.SetRelayServerData(relayServerData);
        }
        else
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: UDP");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "udp");
            transport.SetRelayServerData(relayServerData);
        }
    }

    /// <summary>
    /// Returns before signing in when the code is null or empty, so no client is started.
    /// </summary>
    async void JoinRelayWithCode(string iJoinCode)
    {
        if(String.IsNullOrEmpty(iJoinCode))
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_WARNING, $"[~] JoinRelayWithCode: Code empty!");
            return;
        }

        try
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[+] JoinRelayWithCode {iJoinCode}");
            await OnSignIn();
            await SetRelayClientData(iJoinCode);
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[+] Starting client.");
            NetworkManager.Singleton.StartClient();

        }
        catch (RelayServiceException ex)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_ERROR, $"[X] {ex.Message}\n{ex.StackTrace}");
            _onRelayServiceException?.Invoke(ex);
        }
    }

    /// <summary>
    /// Joins the existing allocation named by the code instead of creating one, then sets relay
    /// data using the wss or udp choice from this node's WebSockets field.
    /// </summary>
    async Task SetRelayClientData(string iJoinCode)
    {
        UnityTransport transport = NetworkManager.Singleton.GetComponentInChildren<UnityTransport>();
        SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] SetRelayClientData - Joining host allocation using join code "+ iJoinCode+". Upon success, I have 10 seconds to BIND to the Relay server that I've allocated.");
        JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(iJoinCode);

        if (WebSockets)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: Websockets");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "wss");
            transport.SetRelayServerData(relayServerData);
        }
        else
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_INFO, $"[ ] Connection type: UDP");
            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "udp");
            transport.SetRelayServerData(relayServerData);
        }
    }

    string AddressFromEndpoint(NetworkEndpoint endpoint)
    {
        return endpoint.Address.Split(':')[0];
    }
    #endregion

    /// <summary>
    /// Class that handles spawning a networked prefab on the clients when running as a server or a cluster
    /// </summary>
    private class ClusterPrefabInstanceHandler : INetworkPrefabInstanceHandler
    {
        SOLVERENNetworkManager _mgr;
        GameObject _prefab;
        public ClusterPrefabInstanceHandler(SOLVERENNetworkManager iMgr, GameObject iPrefab)
        {
            _prefab = iPrefab;
            _mgr = iMgr;
        }

        /// <summary>
        /// Netcode calls this instead of its default instantiation for the registered prefab.
        /// ownerClientId is only logged, and the object comes from ClusterSpawn, so it also gets a
        /// cluster id and, on a cluster server or a node without cluster config, a spawn broadcast.
        /// </summary>
        NetworkObject INetworkPrefabInstanceHandler.Instantiate(ulong ownerClientId, Vector3 position, Quaternion rotation)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, $"[ ] INetworkPrefabInstanceHandler.Instantiate {_prefab.name} [ClientID = {ownerClientId}]");
            return _mgr.ClusterSpawn(_prefab, position, rotation);
        }

        /// <summary>
        /// Routes the despawn through ClusterDestroy, so on a cluster server or a node without
        /// cluster config the destruction goes out as a cluster message rather than a local
        /// Destroy.
        /// </summary>
        void INetworkPrefabInstanceHandler.Destroy(NetworkObject networkObject)
        {
            SOLVERENTools.Log((int)QuaviTra.VRLogLevel.MVRLOG_LEVEL_VERBOSE_DEBUG, "[ ] ClusterPrefabInstanceHandler::Destroy " + networkObject.name);
            _mgr.ClusterDestroy(networkObject);
        }
    }
}
