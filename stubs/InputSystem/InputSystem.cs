// Stand-in for Unity's Input System (UnityEngine.InputSystem and its .Controls, .Layouts, .LowLevel,
// .Utilities, .XR namespaces): layouts, devices whose controls are built from their state struct,
// usages, state events applied in the update that follows. Plain: no processors, no real hardware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class CommonUsages
    {
        public const string LeftHand = "LeftHand";
        public const string RightHand = "RightHand";
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public string[] usages { get; internal set; }
        public InputDevice device { get; internal set; }
        internal int _offset;
        internal int _bit;
    }

    public class InputControl<TValue> : InputControl where TValue : struct
    {
        public virtual TValue ReadValue() => MemoryMarshal.Read<TValue>(device._state.AsSpan(_offset));
    }

    public class InputDevice : InputControl
    {
        internal byte[] _state;
        internal readonly List<InputControl> _controls = new List<InputControl>();

        public bool enabled { get; internal set; } = true;

        /// <summary>By name, or by usage written as "{Usage}"; throws when there is none, as Unity does.</summary>
        public TControl GetChildControl<TControl>(string path) where TControl : InputControl
        {
            bool byUsage = path.StartsWith("{") && path.EndsWith("}");
            string key = path.Trim('{', '}');
            return (TControl)_controls.First(c => byUsage
                ? c.usages.Contains(key, StringComparer.OrdinalIgnoreCase)
                : string.Equals(c.name, key, StringComparison.OrdinalIgnoreCase));
        }

        protected virtual void FinishSetup() { }
        internal void Setup() => FinishSetup();
    }

    public static class InputSystem
    {
        static readonly Dictionary<Type, Type> s_Layouts = new Dictionary<Type, Type>();
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly List<Action> s_Events = new List<Action>();

        public static IReadOnlyList<InputDevice> devices => s_Devices;

        public static void RegisterLayout<T>() where T : InputDevice
            => s_Layouts[typeof(T)] = typeof(T).GetCustomAttribute<InputControlLayoutAttribute>()?.stateType;

        /// <summary>Builds the device's controls from its layout's state struct, then calls FinishSetup.</summary>
        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var device = new T { name = name ?? typeof(T).Name, usages = new string[0] };
            if (!s_Layouts.TryGetValue(typeof(T), out Type stateType) || stateType == null)
                throw new ArgumentException($"No layout with a state struct registered for {typeof(T).Name}");
            device._state = new byte[Marshal.SizeOf(stateType)];
            foreach (FieldInfo field in stateType.GetFields())
                foreach (InputControlAttribute attribute in field.GetCustomAttributes<InputControlAttribute>())
                {
                    // In this stub the control class comes only from the Button layout or the
                    // field type, so a Vector3 field gives a plain InputControl<Vector3>. Unity
                    // picks the class by layout, which gives a Vector3Control there.
                    Type controlType = attribute.layout == "Button" ? typeof(ButtonControl)
                        : field.FieldType == typeof(Vector2) ? typeof(Vector2Control)
                        : typeof(InputControl<>).MakeGenericType(field.FieldType);
                    var control = (InputControl)Activator.CreateInstance(controlType);
                    control.name = attribute.name ?? field.Name;
                    control.usages = (attribute.usages ?? new string[0]).Concat(attribute.usage != null ? new[] { attribute.usage } : new string[0]).ToArray();
                    control.device = device;
                    // An attribute offset of 0 falls back to the field's own offset here, while in
                    // Unity only an unset offset does and an explicit 0 means byte 0.
                    control._offset = attribute.offset != 0 ? (int)attribute.offset : (int)Marshal.OffsetOf(stateType, field.Name);
                    control._bit = (int)attribute.bit;
                    device._controls.Add(control);
                }
            device.Setup();
            s_Devices.Add(device);
            return device;
        }

        public static void EnableDevice(InputDevice device) => device.enabled = true;

        public static void SetDeviceUsage(InputDevice device, string usage) => device.usages = new[] { usage };

        /// <summary>The state is applied in the update, after every device's OnUpdate; a disabled device drops it.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
            => s_Events.Add(() => { if (device.enabled) MemoryMarshal.Write(device._state.AsSpan(), in state); });

        internal static void Update()
        {
            foreach (IInputUpdateCallbackReceiver receiver in s_Devices.OfType<IInputUpdateCallbackReceiver>().ToArray())
                receiver.OnUpdate();
            Action[] events = s_Events.ToArray();
            s_Events.Clear();
            foreach (Action apply in events)
                apply();
        }

        internal static void Reset()
        {
            s_Devices.Clear();
            s_Events.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public override float ReadValue() => (device._state[_offset + _bit / 8] >> (_bit % 8)) & 1;
        public bool isPressed => ReadValue() > 0.5f;
    }

    public class Vector2Control : InputControl<Vector2> { }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InputControlLayoutAttribute : Attribute
    {
        public string displayName { get; set; }
        public string[] commonUsages { get; set; }
        public Type stateType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class InputControlAttribute : Attribute
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public string layout { get; set; }
        public uint bit { get; set; }
        public uint offset { get; set; }
        public string usage { get; set; }
        public string[] usages { get; set; }
        public string[] aliases { get; set; }
        public string processors { get; set; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    using UnityEngine.InputSystem.Utilities;

    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    public interface IInputUpdateCallbackReceiver
    {
        void OnUpdate();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC
    {
        readonly int _code;
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { _code = (a << 24) | (b << 16) | (c << 8) | d; }
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class XRController : InputDevice { }
}
