/*
 * Exposes each SOLVEREN wand as a Unity Input System XR controller, so actions bound to standard
 * XR usages can read it. At load, InitializeInPlayer adds a Right and a Left device for each wand
 * index SOLVEREN reports, then deactivates every legacy SOLVERENWand object. On each input update,
 * OnUpdate binds a device to its SOLVEREN wand and to a hand node found by name. It then samples
 * the buttons, the stick and the node's world pose, converts Z-up to Y-up, and queues a
 * SOLVERENWandState event. The attributes on that state struct define the control layout that
 * FinishSetup looks up.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR;
using UnityEngine.Scripting;

    using vrWand = QuaviTra.vrWand;

namespace QuaviTra.Unity.XRInput
{
    // https://github.com/Unity-Technologies/com.unity.inputsystem/blob/develop/Tests/Assets/XRInput.cs
    [SOLVERENDisable(false, false, false, false, false, true)]
    [InputControlLayout(displayName = "SOLVEREN Wand", commonUsages = new[] { "LeftHand", "RightHand" }, stateType=typeof(SOLVERENWandState))]
    public class SOLVERENWandDevice
        : XRController, IInputUpdateCallbackReceiver
    {
        // Set only by InitializeInPlayer; each stays null when SOLVEREN reports no wand at that
        // index.
        public static SOLVERENWandDevice RightWand { get; private set; }
        public static SOLVERENWandDevice LeftWand { get; private set; }

        public vrWand wand { get; set; }
        public vrNode3D wandParent { get; private set; }
        // Must be set before the first OnUpdate, because it selects both the wand index and the
        // candidate node names used for binding.
        public Hand hand { get; set; }
        public ButtonControl button0 { get; private set; }
        public ButtonControl button1 { get; private set; }
        public ButtonControl button2 { get; private set; }
        public ButtonControl button3 { get; private set; }
        public ButtonControl button4 { get; private set; }
        public Vector2Control stick { get; private set; }
        public bool IsInit { get; private set; }

        static SOLVERENWandDevice()
        {
            // Runs before the type is first used, so the Input System knows the layout built from
            // this class and SOLVERENWandState before a device is added.
            InputSystem.RegisterLayout<SOLVERENWandDevice>();
        }

	// Tries candidate names in order and returns the first node DisplayMgr finds, or null if none
	// exists; for example, with both HandNode and RightHandNode present, the right hand gets
	// HandNode.
	vrNode3D FindWandParent(Hand iHand = Hand.Right)
	{
		vrNode3D tNode = null;

		List<string> tPossibleNames;
		if(iHand == Hand.Right)
		{
			tPossibleNames = new List<string>()
			{
                        "HandNode", "RightHandNode", "Hand", "RightHand", "HandNodeRight", "HandRight", "User0.HandNode"
			};
		}
		else
		{
			tPossibleNames = new List<string>()
			{
                        "LeftHandNode", "LeftHand", "HandNodeLeft", "HandLeft", "User1.HandNode"
			};
		}

		foreach(string tName in tPossibleNames)
		{
			tNode = SOLVEREN.DisplayMgr.GetNode(tName);
			if(tNode != null)
				break;
		}

		return tNode;
	}

	// Starting initializes the loader only when needed and then starts subsystems; stopping halts
	// subsystems before the loader is deinitialized.
	void SetUnityXRState(bool on)
	{
            if (UnityEngine.XR.Management.XRGeneralSettings.Instance != null)
            {
                if (on)
                {
                    if (!UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.isInitializationComplete)
                    {
                        UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.InitializeLoaderSync();
                    }
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StartSubsystems();
                }
                else
                {
                    SOLVERENTools.Log(2, "[ ] SOLVEREN Disabling other Unity's XR subsystems");
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StopSubsystems();
                    UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.DeinitializeLoader();
                }
            }
	}



        public void OnUpdate()
        {
            // Nothing is queued outside play mode or once the kernel reports it is quitting.
            if (!Application.isPlaying
                || (SOLVEREN.Kernel != null && SOLVEREN.Kernel.IsQuitting()))
                return;

            if (!IsInit)
            {
                vrDeviceManager.WandCollection wands = SOLVEREN.DeviceMgr.Wands;
                // Right maps to wand index 0 and Left to index 1, the same indices
                // InitializeInPlayer checked.
                wand = wands[hand == Hand.Right ? 0 : 1];
                wandParent = FindWandParent(hand);
                if (wandParent != null)
                {
				SOLVERENTools.Log(2, "[+] SOLVEREN Wand '" + (hand == Hand.Right ? "Right" : "Left") + "' ready for XRInput  with parent: " + wandParent.GetName());
                    InputSystem.EnableDevice(this);
                }
                // IsInit becomes true even when no hand node was found, so the name lookup runs
                // only once and every later update returns at the guard below.
                IsInit = true;
            }

            if(!IsInit || wand == null || wandParent == null)
            {
                return;
            }


            bool[] buttonStates = new bool[]
            {
                wand.IsButtonPressed(0),
                wand.IsButtonPressed(1),
                wand.IsButtonPressed(2),
                wand.IsButtonPressed(3),
                wand.IsButtonPressed(4),
                true  // If this script runs, the controller is being tracked
            };
            // Bit i holds button i and bit 5 holds the tracked flag; for example, buttons 0 and 2
            // pressed give 1 + 4 + 32 = 37, matching the bit indices declared on
            // SOLVERENWandState.buttons.
            UInt16 buttonValues = 0;
            for(int i=0; i<buttonStates.Length; ++i)
            {
                if (buttonStates[i])
                    buttonValues += (ushort)(1 << i);
            }

            var state = new SOLVERENWandState {
                primary2DAxis = new Vector2(wand.GetHorizontalAxisValue(), wand.GetVerticalAxisValue()),
                buttons = buttonValues,
            };

            // SOLVEREN uses Z as Up, so we need to flip it for Unity compatibility
            vrVec3 objPos = wandParent.GetPositionWorld();
            // Swapping y and z converts SOLVEREN's Z-up space to Unity's Y-up space.
            state.position = new Vector3(objPos.x, objPos.z, objPos.y);

            // Do the same thing but for rotation
            vrQuat worldRot = wandParent.GetOrientationWorld();
            // Swapping y and z mirrors the axes and flips handedness, so the rotation's sense must
            // reverse; negating w gives the same rotation as negating the vector part.
            state.rotation = new Quaternion(worldRot.x, worldRot.z, worldRot.y, -worldRot.w);

            // We are always tracking.
            state.trackingState = (int)(InputTrackingState.Position | InputTrackingState.Rotation); 

            // Input System event times are in seconds, so the kernel time is divided by 1000.
            InputSystem.QueueStateEvent(this, state, SOLVEREN.Kernel.GetTime() / 1000.0);
        }
        // Controls are looked up by usage or name as declared in SOLVERENWandState; renaming those
        // attributes breaks these lookups.
        protected override void FinishSetup()
        {
            base.FinishSetup();
            // Braces look up a control by usage: Primary2DAxis resolves to the stick and
            // PrimaryTrigger to button0, while the other buttons are found by name.
            stick = GetChildControl<Vector2Control>("{Primary2DAxis}");
            button0 = GetChildControl<ButtonControl>("{PrimaryTrigger}");
            button1 = GetChildControl<ButtonControl>("button1");
            button2 = GetChildControl<ButtonControl>("button2");
            button3 = GetChildControl<ButtonControl>("button3");
            button4 = GetChildControl<ButtonControl>("button4");
        }

        [RuntimeInitializeOnLoadMethod]
        static void InitializeInPlayer()
        {
            // Devices are created only when a SOLVEREN manager exists and is not about to be
            // disabled.
            if (SOLVERENTools.WillSOLVERENManagerBeDisabled(check_enabled: false))
                return;


            if (SOLVERENTools.GetSOLVERENManager(check_enabled: false) == null)
                return;

            if (SOLVEREN.DeviceMgr.GetWand(0) != null)
            {
                // A device is added only for a wand index SOLVEREN reports, and the hand usage
                // lets bindings that filter by RightHand or LeftHand pick it.
                RightWand = InputSystem.AddDevice<SOLVERENWandDevice>("RightWand");
                RightWand.hand = Hand.Right;
                InputSystem.SetDeviceUsage(RightWand, UnityEngine.InputSystem.CommonUsages.RightHand);
            }
            if (SOLVEREN.DeviceMgr.GetWand(1) != null)
            {
                LeftWand = InputSystem.AddDevice<SOLVERENWandDevice>("LeftWand");
                LeftWand.hand = Hand.Left;
                InputSystem.SetDeviceUsage(LeftWand, UnityEngine.InputSystem.CommonUsages.LeftHand);
            }

            // And disable legacy SOLVERENWands
            SOLVERENWand[] legacy_wands = UnityEngine.Object.FindObjectsByType<SOLVERENWand>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Includes inactive scene objects but no prefab assets, so legacy wands are all turned
            // off and cannot report input alongside these devices.
            foreach (SOLVERENWand w in legacy_wands)
                w.gameObject.SetActive(false);
        }

    }

    /// <summary>
    /// Declaration order gives Right the value 0 and Left the value 1.
    /// </summary>
    public enum Hand
    {
        Right,
        Left
    }

    // typically you'd want to standardize on a useful set of controls to be present
    // on all your devices.  for our XRController, we use the common XR controls defined
    // here in https://github.com/Unity-Technologies/InputSystem/blob/develop/Assets/InputSystem/Devices/Layouts/XR.cs
    // and https://github.com/Unity-Technologies/InputSystem/blob/develop/Assets/InputSystem/Devices/Layouts/Hand.cs

    // Sample device state struct.
    // we recommend that you use in-line formatting for this to make
    // sure you have full control over the structure layout.
    [StructLayout(LayoutKind.Explicit, Size = 304)]
    public struct SOLVERENWandState : IInputStateTypeInfo
    {
        /// <summary>
        /// Six one-bit button controls read this field, and OnUpdate always sets isTracked on bit
        /// 5. The fields are packed back to back: 2 bytes of buttons, an 8-byte Vector2 from 2 to
        /// 10, a 12-byte Vector3 from 10 to 22, a 4-byte int from 22 to 26 and a 16-byte Quaternion
        /// from 26 to 42. The offsets must shift together if any field changes size.
        /// </summary>
        [FieldOffset(0)] [InputControl(name = "button0", displayName = "Button 0", layout = "Button", bit = 0, usages = new[] { "PrimaryButton", "PrimaryTrigger", "Submit", "GripButton", "TriggerButton" }, aliases = new string[] { "gripPressed", "triggerPressed" })]
        [InputControl(name = "button1", displayName = "Button 1", layout = "Button", bit = 1, usages = new[] { "SecondaryAction", "GripButton" }, aliases = new[] { "gripPressed" })]
        [InputControl(name = "button2", displayName = "Button 2", layout = "Button", bit = 2)]
        [InputControl(name = "button3", displayName = "Button 3", layout = "Button", bit = 3)]
        [InputControl(name = "button4", displayName = "Button 4", layout = "Button", bit = 4)]
        [InputControl(name = "isTracked", displayName = "Tracked", layout = "Button", bit = 5)]
        public UInt16 buttons;

        [FieldOffset(2)]
        [InputControl(usage = "Primary2DAxis", processors = "stickDeadzone", aliases = new string[] { "thumbstick", "joystick" }, offset = 2)]
        public Vector2 primary2DAxis;

        [FieldOffset(10)] [InputControl(name = "devicePosition", displayName = "Position", layout = "Vector3")]
        public Vector3 position;

        /// <summary>
        /// OnUpdate always writes Position | Rotation here.
        /// </summary>
        [FieldOffset(22)] [InputControl(usage = "TrackingState", layout = "Integer")]
        public int trackingState;

        [FieldOffset(26)] [InputControl(name = "deviceRotation", displayName = "Rotation", layout = "Quaternion")]
        public Quaternion rotation;

        /// <summary>
        /// Four-character tag that identifies this state format to the Input System for events
        /// queued with this struct.
        /// </summary>
        public FourCC format => new FourCC('M', 'V', 'R', ' ');
    }
}
