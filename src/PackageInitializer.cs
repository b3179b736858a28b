/*
 * Runs once after the first scene loads and chooses between SOLVEREN and Unity's own XR stack,
 * depending on whether an enabled SOLVEREN manager is found. If one is found,
 * SOLVERENDisableAttributes is called with false and Unity XR is shut down, in the editor only.
 * Every active XROrigin in the scene is then adapted: Device tracking becomes Floor, the camera
 * offset height is zeroed, and objects named TunnelingVignette are deactivated. If none is found,
 * Unity XR is started, in a built player only, so the editor keeps its own XR state.
 * SetUnityXRState handles both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.XR;
using UnityEngine.Scripting;

public static class PackageInitializer
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Initialize()
    {
        // A disabled manager counts as absent: the player keeps Unity XR and the rig fixes below
        // are skipped.
        if (QuaviTra.Unity.SOLVERENTools.GetSOLVERENManager(check_enabled: true))
        {
            QuaviTra.Unity.SOLVERENTools.SOLVERENDisableAttributes(false);
            if (Application.isEditor)
            {
                Debug.Log("[ ] XRInput: SOLVEREN Manager is present and enabled. Disabling Unity XR.");
                SetUnityXRState(on: false);
            }
            // FindObjectsByType skips inactive objects by default, so an inactive rig keeps Device
            // mode and its original camera offset.
            Unity.XR.CoreUtils.XROrigin[] xrOrigins = UnityEngine.Object.FindObjectsByType<Unity.XR.CoreUtils.XROrigin>(FindObjectsSortMode.None);
            foreach (Unity.XR.CoreUtils.XROrigin xro in xrOrigins)
            {
                // Switch XROrigin from Device to Floor mode
                if (xro.CurrentTrackingOriginMode == TrackingOriginModeFlags.Device)
                {
                    // Only Device mode is switched; a rig already set to Floor or any other mode
                    // keeps it.
                    xro.RequestedTrackingOriginMode = Unity.XR.CoreUtils.XROrigin.TrackingOriginMode.Floor;
                }

                Vector3 pos = xro.CameraFloorOffsetObject.transform.localPosition;
                pos.y = 0.0f; // To avoid double height problems where SOLVEREN height is already handled.
                xro.CameraFloorOffsetObject.transform.localPosition = pos;

                // XROrigin spawns a tunneling vignette for the teleportation tool, which tends to be huge when VR is on.
                IEnumerable<GameObject> tunnelingVignettes = Resources
                                                            .FindObjectsOfTypeAll<GameObject>()
                                                            .Where(obj => obj.name == "TunnelingVignette");

                // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets,
                // and the exact-name match covers all of them, not just children of this origin;
                // the lazy query is evaluated again by the foreach.
                if (tunnelingVignettes.Count() > 0)
                {
                    Debug.Log("[ ] SOLVEREN XRInput: Disabling Tunneling Vignette");
                    foreach (GameObject tunnel in tunnelingVignettes)
                    {
                        tunnel.SetActive(false);
                    }
                }
            }
        }
        else
        {
            if (!Application.isEditor)
            {
                Debug.Log("[ ] XRInput: SOLVEREN Manager is absent or disabled. Enabling Unity XR.");
                SetUnityXRState(on: true);
            }
        }
    }

    static void SetUnityXRState(bool on)
    {
        // Without XR general settings there is no manager to drive, so the call does nothing.
        if (UnityEngine.XR.Management.XRGeneralSettings.Instance != null)
        {
            if (on)
            {
                // Initialization is skipped when a loader is already active; InitializeLoaderSync
                // completes before StartSubsystems runs, so there is a loader to start.
                if (!UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.isInitializationComplete)
                {
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
                }

                UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StartSubsystems();
            }
            else
            {
                    QuaviTra.Unity.SOLVERENTools.Log(2, "[ ] SOLVEREN Disabling other Unity's XR subsystems");
                    // Subsystems are stopped before the loader that owns them is deinitialized.
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StopSubsystems();
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            }
        }
    }
}
