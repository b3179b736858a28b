// Unity's part for the four parts: loads the example scene, runs a few frames, despawns the host's
// player, quits, then prints what the scene shows. The --solveren-net-* flags reach
// SOLVERENNetworkManager unchanged: it reads the command line itself.
using System;
using System.Linq;
using QuaviTra.Unity.XRInput;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR.Management;
using Object = UnityEngine.Object;

// The kernel is set before the scene loads because the SOLVERENManager reads the kernel's display
// nodes as soon as it wakes.
QuaviTra.SOLVEREN.Kernel = ExampleScene.CreateKernel();
Player.LoadScene(() => ExampleScene.Build());
for (int i = 0; i < 3; ++i)
    Player.Frame();

SOLVERENNetworkManager pMgr = Object.FindFirstObjectByType<SOLVERENNetworkManager>();
// The transport sits on the same object as the NetworkManager, since Build created that object
// with both components.
UnityTransport transport = pMgr.GetComponent<UnityTransport>();
NetworkManager network = NetworkManager.Singleton;
TextMeshProUGUI relayText = GameObject.Find("RelayCode").GetComponent<TextMeshProUGUI>();
Console.WriteLine($"== Network: {pMgr.NetType}, relay {pMgr.UseRelay}, user {pMgr.LocalUserName}, server {network.IsServer}, host {network.IsHost}, client {network.IsClient}");
Console.WriteLine($"== Transport: {transport.ConnectionData.Address}:{transport.ConnectionData.Port} listening on {transport.ConnectionData.ServerListenAddress}, websockets {transport.UseWebSockets}, relay data {transport.RelayData?.ConnectionType ?? "none"}");
Console.WriteLine($"== Relay text: '{relayText.text}', shown {relayText.enabled}");

// Unity's Instantiate names a copy after its prefab with '(Clone)'. A null result means no player
// copy was made, and every avatar step below is then skipped.
GameObject avatar = GameObject.Find("Avatar(Clone)");
if (avatar != null)
{
    // The query is evaluated lazily: the disabled renderers are collected only when string.Join
    // runs below.
    var hidden = avatar.GetComponentsInChildren<Renderer>().Where(r => !r.enabled).Select(r => r.name);
    SOLVERENAvatar pAvatar = avatar.GetComponent<SOLVERENAvatar>();
    Console.WriteLine($"== Avatar: owner {avatar.GetComponent<NetworkObject>().OwnerClientId}, head at {pAvatar.Head.transform.position}, right hand at {pAvatar.HandRight.transform.position}, hidden: {string.Join(", ", hidden)}");
}

if (SOLVERENWandDevice.RightWand != null)
{
    SOLVERENWandDevice wand = SOLVERENWandDevice.RightWand;
    // GetChildControl throws when the device has no control named devicePosition.
    Console.WriteLine($"== RightWand: button0 {wand.button0.isPressed}, button1 {wand.button1.isPressed}, button2 {wand.button2.isPressed}, stick {wand.stick.ReadValue()}, position {wand.GetChildControl<UnityEngine.InputSystem.InputControl<Vector3>>("devicePosition").ReadValue()}");
}

GameObject quad = GameObject.Find("Quad");
if (quad != null)
{
    // Renderer.material gives the renderer its own material instance, so reading it can copy the
    // shared material.
    Material material = quad.GetComponent<Renderer>().material;
    var texture = (RenderTexture)material.mainTexture;
    Console.WriteLine($"== Camera render: {texture.width}x{texture.height} on '{material.shader.name}', quad scale {quad.transform.localScale} at {quad.transform.localPosition}");
}

VolumeProfile profile = GameObject.Find("Global Volume").GetComponent<Volume>().profile;
Console.WriteLine($"== Effects active: {string.Join(", ", profile.components.Select(c => c.GetType().Name + " " + c.active))}");
SOLVERENManager manager = Object.FindFirstObjectByType<SOLVERENManager>();
// The manager is absent when Build ran with iWithManager false.
if (manager != null)
    Console.WriteLine($"== Manager: overscan {manager.Overscan}, HDR forced {manager.advancedProperties.ForceCompositorHDRRender}");
Console.WriteLine($"== Renderer 0 features: {string.Join(", ", ExampleScene.RendererData.rendererFeatures.Select(f => f.GetType().Name))}");
XROrigin xrOrigin = Object.FindFirstObjectByType<XROrigin>();
// Resources.FindObjectsOfTypeAll includes inactive objects, so the wand is still found, and its
// activeSelf printed, after it has been deactivated.
Console.WriteLine($"== XR: origin requests {xrOrigin.RequestedTrackingOriginMode}, floor offset at {xrOrigin.CameraFloorOffsetObject.transform.localPosition}, loader initialized {XRGeneralSettings.Instance.Manager.isInitializationComplete}, legacy wand active {Resources.FindObjectsOfTypeAll<SOLVERENWand>()[0].gameObject.activeSelf}");

if (avatar != null)
{
    // Destroy takes effect only at the end of a frame, so one frame runs before the check, and
    // Unity's overloaded == makes a destroyed object compare equal to null.
    avatar.GetComponent<NetworkObject>().Despawn();
    Player.Frame();
    Console.WriteLine($"== Avatar after despawn: destroyed {avatar == null}");
}

// The feature count is read after Quit to show what shutting down left on renderer 0.
Player.Quit();
Console.WriteLine($"== Quit: renderer 0 features left {ExampleScene.RendererData.rendererFeatures.Count}");
