/*
 * Builds the example in code: CreateKernel returns a VRKernel with three display nodes, a camera
 * named VPCamera and two wands, and Build creates the scene's objects with their fields set as the
 * Inspector would. Program assigns the kernel to QuaviTra.SOLVEREN.Kernel before passing Build to
 * Player.LoadScene, so the kernel exists when the scene's components wake. The Child helper places
 * each avatar, XR rig and camera part at its parent's origin. Build keeps the renderer data it
 * creates in RendererData, which Program reads after the frames have run and again after quitting.
 */
using QuaviTra;
using QuaviTra.Unity.URP;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR.Management;

/// <summary>
/// Unity's part: the scene that holds every component of the four parts, built in code as Unity
/// would load it with its Inspector values.
/// </summary>
public static class ExampleScene
{
    /// <summary>The kernel as the SDK would fill it from its configuration.</summary>
    public static VRKernel CreateKernel()
    {
        var kernel = new VRKernel();
        // The SOLVERENManager in this document places a node's (x, y, z) at Unity (x, z, y), so
        // HeadNode at (0, 0.5, 1.7) lands at (0, 1.7, 0.5).
        kernel.DisplayMgr.AddNode(new vrNode3D("HeadNode", new vrVec3(0.0f, 0.5f, 1.7f), new vrQuat(0, 0, 0, 1)));
        // The quaternion's squares sum to about 1 (0.01 + 0.04 + 0.09 + 0.8601 = 1.0001), so it is
        // nearly a unit rotation.
        kernel.DisplayMgr.AddNode(new vrNode3D("HandNode", new vrVec3(1.0f, 2.0f, 3.0f), new vrQuat(0.1f, 0.2f, 0.3f, 0.9274f)));
        kernel.DisplayMgr.AddNode(new vrNode3D("LeftHandNode", new vrVec3(-0.3f, 0.4f, 1.2f), new vrQuat(0, 0, 0, 1)));
        kernel.DisplayMgr.AddCamera(new vrCamera("VPCamera", 0.1f, -0.05f, 0.08f, -0.03f, 0.05f));
        vrWand wand = kernel.DeviceMgr.AddWand(new vrWand());
        wand.SetButtonPressed(0, true);
        wand.SetButtonPressed(2, true);
        wand.SetAxisValues(0.5f, -0.25f);
        kernel.DeviceMgr.AddWand(new vrWand());
        return kernel;
    }

    /// <summary>
    /// Assigning transform.parent keeps the new object's world position, so localPosition is reset
    /// afterwards to put it at the parent's origin. Components are added in the order given, and a
    /// null iParent throws at iParent.transform.
    /// </summary>
    static GameObject Child(string iName, GameObject iParent, params System.Type[] iComponents)
    {
        var go = new GameObject(iName);
        go.transform.parent = iParent.transform;
        go.transform.localPosition = Vector3.zero;
        foreach (System.Type type in iComponents)
            go.AddComponent(type);
        return go;
    }

    /// <summary>Renderer 0 of the default pipeline asset.</summary>
    public static ScriptableRendererData RendererData { get; private set; }

    public static void Build(bool iWithManager = true)
    {
        if (iWithManager)
            new GameObject("SOLVERENManager", typeof(SOLVERENManager));

        // The player avatar, a prefab outside the scene.
        GameObject avatar = Player.Prefab("Avatar");
        avatar.AddComponent<NetworkObject>();
        SOLVERENAvatar pAvatar = avatar.AddComponent<SOLVERENAvatar>();
        pAvatar.Head = Child("Head", avatar, typeof(MeshRenderer));
        Child("Eyes", pAvatar.Head, typeof(MeshRenderer));
        pAvatar.HandLeft = Child("HandLeft", avatar, typeof(MeshRenderer));
        pAvatar.HandLeftRenderer = Child("HandLeftRenderer", pAvatar.HandLeft, typeof(SkinnedMeshRenderer));
        pAvatar.HandRight = Child("HandRight", avatar, typeof(MeshRenderer));
        pAvatar.HandRightRenderer = Child("HandRightRenderer", pAvatar.HandRight, typeof(SkinnedMeshRenderer));

        var network = new GameObject("NetworkManager", typeof(NetworkManager), typeof(UnityTransport));
        // As the editor's OnValidate left it when the scene was saved.
        network.GetComponent<UnityTransport>().UseWebSockets = true;
        // A host start instantiates this prefab, and Program finds that copy as 'Avatar(Clone)',
        // the name Unity's Instantiate gives it.
        network.GetComponent<NetworkManager>().NetworkConfig.PlayerPrefab = avatar;
        SOLVERENNetworkManager pMgr = network.AddComponent<SOLVERENNetworkManager>();
        pMgr.NetType = SOLVERENNetworkManager.NetworkType.Host;
        pMgr.UseRelay = true;
        // A listener as the Inspector would wire it, for a refused join code.
        pMgr._onRelayServiceException = new SOLVERENNetworkManager.RelayExceptionEvent();
        pMgr._onRelayServiceException.AddListener(e => Debug.LogWarning("Relay refused the connection: " + e.Message));

        var relayCode = new GameObject("RelayCode", typeof(NetworkObject), typeof(TextMeshProUGUI));
        // Because the text starts disabled, Program's 'shown' value is true only if something
        // enabled it during the frames.
        relayCode.GetComponent<TextMeshProUGUI>().enabled = false;
        relayCode.AddComponent<SOLVERENDisplayRelayCode>().RelayText = relayCode.GetComponent<TextMeshProUGUI>();

        var grabbable = new GameObject("Grabbable", typeof(NetworkObject), typeof(SOLVERENClusterObject), typeof(SOLVERENActor));
        grabbable.GetComponent<SOLVERENActor>().Grabable = true;
        grabbable.AddComponent<SOLVERENNetworkClientTransform>();

        new GameObject("VPCamera", typeof(Camera), typeof(SOLVERENProjectiveTransform));
        SOLVERENDisplayCameraRender pRender = new GameObject("CameraRender").AddComponent<SOLVERENDisplayCameraRender>();
        pRender.XResolution = 1280;
        pRender.YResolution = 800;

        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.Add<Vignette>();
        profile.Add<ChromaticAberration>();
        profile.Add<LensDistortion>();
        profile.Add<Bloom>();
        profile.Add<DepthOfField>();
        profile.Add<MotionBlur>();
        new GameObject("Global Volume", typeof(Volume)).GetComponent<Volume>().profile = profile;
        // This asset becomes renderer 0 of the default pipeline, and Program lists its renderer
        // features after the frames and again after Player.Quit.
        RendererData = ScriptableObject.CreateInstance<ScriptableRendererData>();
        GraphicsSettings.defaultRenderPipeline = UniversalRenderPipelineAsset.Create(RendererData);
        // It is added only after the default pipeline is assigned, so the pipeline asset and
        // RendererData already exist when this object is created.
        new GameObject("URPSettings", typeof(SOLVEREN_URPSettings));

        // Unity XR as a player starts it: loader initialized, subsystems running.
        XRGeneralSettings xrSettings = ScriptableObject.CreateInstance<XRGeneralSettings>();
        xrSettings.Manager = ScriptableObject.CreateInstance<XRManagerSettings>();
        // The loader is initialized first because StartSubsystems starts nothing without an active
        // loader.
        xrSettings.Manager.InitializeLoaderSync();
        xrSettings.Manager.StartSubsystems();
        var xrOrigin = new GameObject("XR Origin", typeof(XROrigin));
        GameObject cameraOffset = Child("Camera Offset", xrOrigin);
        // This is set after Child has zeroed it, and Program prints this value as the floor
        // offset.
        cameraOffset.transform.localPosition = new Vector3(0.2f, 1.36f, 0.1f);
        xrOrigin.GetComponent<XROrigin>().CameraFloorOffsetObject = cameraOffset;
        // With the origin at the world origin, the camera sits at world (0.2, 1.36, 0.1).
        GameObject mainCamera = Child("Main Camera", cameraOffset, typeof(Camera), typeof(SOLVERENProjectiveTransform),
            typeof(SOLVERENWarperMesh), typeof(UnityTemplateProjects.SimpleCameraController));
        Child("TunnelingVignette", mainCamera, typeof(MeshRenderer));
        // These positions are relative to the offset, so the controllers end up at world (0, 1.36,
        // 0.4) and (0.4, 1.36, 0.4).
        Child("Left Controller", cameraOffset).transform.localPosition = new Vector3(-0.2f, 0.0f, 0.3f);
        Child("Right Controller Stabilized", cameraOffset).transform.localPosition = new Vector3(0.2f, 0.0f, 0.3f);

        new GameObject("SOLVERENWand", typeof(SOLVERENWand));
    }
}
