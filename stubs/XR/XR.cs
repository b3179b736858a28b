// Stand-in for Unity XR (UnityEngine.XR), XR Plug-in Management (UnityEngine.XR.Management) and
// XR Core Utils (Unity.XR.CoreUtils). Plain: no headset; the loader and subsystems keep their state.
using UnityEngine;

namespace UnityEngine.XR
{
    [System.Flags]
    public enum InputTrackingState { None = 0, Position = 1, Rotation = 2 }

    [System.Flags]
    public enum TrackingOriginModeFlags { Unknown = 0, Device = 1, Floor = 2 }
}

namespace UnityEngine.XR.Management
{
    public class XRManagerSettings : ScriptableObject
    {
        public bool isInitializationComplete { get; private set; }
        public bool subsystemsRunning { get; private set; }

        public void InitializeLoaderSync() => isInitializationComplete = true;
        public void DeinitializeLoader() => isInitializationComplete = false;
        public void StartSubsystems() => subsystemsRunning = isInitializationComplete;
        public void StopSubsystems() => subsystemsRunning = false;
    }

    /// <summary>The scene's XR settings: Instance is the last one created, null once it is unloaded.</summary>
    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings s_Instance;

        public XRGeneralSettings() { s_Instance = this; }

        public static XRGeneralSettings Instance => s_Instance ? s_Instance : null;
        public XRManagerSettings Manager { get; set; }
    }
}

namespace Unity.XR.CoreUtils
{
    using UnityEngine.XR;

    public class XROrigin : MonoBehaviour
    {
        public enum TrackingOriginMode { NotSpecified, Device, Floor }

        public TrackingOriginModeFlags CurrentTrackingOriginMode { get; set; } = TrackingOriginModeFlags.Device;
        public TrackingOriginMode RequestedTrackingOriginMode { get; set; }
        public GameObject CameraFloorOffsetObject { get; set; }
    }
}
