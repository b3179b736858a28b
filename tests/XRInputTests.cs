/*
 * Checks the XR input wiring. The kernel's wands become input-system devices with hand usages, and
 * each frame feeds them buttons, stick, pose and tracking. A wand whose hand node is missing
 * reports untracked at the origin. With the manager, XR origins request floor tracking with a
 * camera offset, lose the tunneling vignette and keep Unity XR running. In the editor, Unity XR is
 * stopped and deinitialized. Without the manager, or with it disabled, a player starts Unity XR
 * again and adds no wand device.
 */
using QuaviTra.Unity.XRInput;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.XR.Management;
using Xunit;

public class XRInputTests
{
    /// <summary>
    /// Both helpers find a child control by name on the device.
    /// </summary>
    static Vector3 Position(InputDevice iDevice) => iDevice.GetChildControl<InputControl<Vector3>>("devicePosition").ReadValue();
    static bool Tracked(InputDevice iDevice) => iDevice.GetChildControl<ButtonControl>("isTracked").isPressed;

    [Fact]
    public void WandsBecomeInputDevicesFedFromTheKernel()
    {
        GameObject legacyWandPrefab = null;
        // Adds a SOLVERENWand to the LegacyWand prefab before Awake. The first SOLVERENWand found
        // afterwards is inactive, while the prefab itself stays active.
        Scene.Load(() => legacyWandPrefab = Player.Prefab("LegacyWand").AddComponent<SOLVERENWand>().gameObject);
        SOLVERENWandDevice right = SOLVERENWandDevice.RightWand;
        SOLVERENWandDevice left = SOLVERENWandDevice.LeftWand;
        Assert.Equal(new[] { "RightHand" }, right.usages);
        Assert.Equal(new[] { "LeftHand" }, left.usages);
        Assert.False(Resources.FindObjectsOfTypeAll<SOLVERENWand>()[0].gameObject.activeSelf);
        Assert.True(legacyWandPrefab.activeSelf);

        Scene.Frames(1);
        // Buttons 0 and 2 read pressed, button 1 reads released, and the stick reads (0.5, -0.25).
        Assert.Equal((true, false, true), (right.button0.isPressed, right.button1.isPressed, right.button2.isPressed));
        Assert.Equal((0.5f, -0.25f), (right.stick.ReadValue().x, right.stick.ReadValue().y));
        Scene.Near(1.0f, 3.0f, 2.0f, Position(right));
        Quaternion rotation = right.GetChildControl<InputControl<Quaternion>>("deviceRotation").ReadValue();
        // The rotation is compared exactly: the kernel's quaternion reaches the device unchanged.
        Assert.Equal((0.1f, 0.3f, 0.2f, -0.9274f), (rotation.x, rotation.y, rotation.z, rotation.w));
        Scene.Near(-0.3f, 1.2f, 0.4f, Position(left));
        Assert.True(Tracked(left));
    }

    [Fact]
    public void WandWithoutAHandNodeStaysSilent()
    {
        Scene.Load(iKernel: Scene.KernelWithout("LeftHandNode"));
        Scene.Frames(1);

        Assert.True(Tracked(SOLVERENWandDevice.RightWand));
        Assert.False(Tracked(SOLVERENWandDevice.LeftWand));
        // The untracked left wand's position stays at zero.
        Scene.Near(0.0f, 0.0f, 0.0f, Position(SOLVERENWandDevice.LeftWand));
    }

    [Fact]
    public void WithTheManagerXROriginsUseTheFloorAndLoseTheirVignette()
    {
        Scene.Load();
        XROrigin origin = Object.FindFirstObjectByType<XROrigin>();

        Assert.Equal(XROrigin.TrackingOriginMode.Floor, origin.RequestedTrackingOriginMode);
        // The camera floor offset is set to (0.2, 0, 0.1).
        Scene.Near(0.2f, 0.0f, 0.1f, origin.CameraFloorOffsetObject.transform.localPosition);
        Assert.Null(GameObject.Find("TunnelingVignette"));
        Assert.True(XRGeneralSettings.Instance.Manager.subsystemsRunning);
    }

    [Fact]
    public void InTheEditorUnityXRIsStopped()
    {
        // Set in the change so that the components see the editor flag from Awake on.
        Scene.Load(() => Application.isEditor = true);

        Assert.False(XRGeneralSettings.Instance.Manager.subsystemsRunning);
        Assert.False(XRGeneralSettings.Instance.Manager.isInitializationComplete);
    }

    [Fact]
    public void WithoutTheManagerAPlayerStartsUnityXRAndAddsNoWand()
    {
        Scene.Load(() =>
        {
            XRGeneralSettings.Instance.Manager.StopSubsystems();
            XRGeneralSettings.Instance.Manager.DeinitializeLoader();
        }, iWithManager: false);

        Assert.True(XRGeneralSettings.Instance.Manager.subsystemsRunning);
        Assert.Empty(InputSystem.devices);
        Assert.Equal(XROrigin.TrackingOriginMode.NotSpecified, Object.FindFirstObjectByType<XROrigin>().RequestedTrackingOriginMode);

        // A disabled manager counts as absent.
        Scene.Load(() =>
        {
            // The manager is disabled before Awake. It then counts as absent: XR is restarted and
            // the floor offset height stays at 1.36.
            Scene.Find<SOLVERENManager>("SOLVERENManager").enabled = false;
            XRGeneralSettings.Instance.Manager.StopSubsystems();
        });

        Assert.True(XRGeneralSettings.Instance.Manager.subsystemsRunning);
        Assert.Equal(1.36f, Object.FindFirstObjectByType<XROrigin>().CameraFloorOffsetObject.transform.localPosition.y);
    }
}
