// Stand-in for UnityEngine.InputSystem.InputSystem and InputSettings: the device list and the per-frame input update.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }

        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        static readonly List<(InputDevice device, object state)> queue = new List<(InputDevice, object)>();
        static InputSettings currentSettings;

        static InputSystem()
        {
            Loop.EarlyUpdate += RunUpdate;
            Loop.Resetting += Clear;
        }

        internal static List<InputDevice> Devices => devices;

        public static InputSettings settings
        {
            get => currentSettings ? currentSettings : currentSettings = ScriptableObject.CreateInstance<InputSettings>();
            set => currentSettings = value ? value : throw new ArgumentNullException(nameof(value));
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            device.controlName = string.IsNullOrEmpty(name) ? typeof(TDevice).Name : name;
            device.added = true;
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot remove device '{device}' as it has not been added to the system");
            device.added = false;
            devices.Remove(device);
            queue.RemoveAll(e => e.device == device);
            device.OnRemoved();
        }

        /// <summary>Queues the device's whole new state; it applies at the next frame's input update.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, LowLevel.IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot queue state event for device '{device}' because device has not been added to system");
            if (!device.Accepts(state)) throw new ArgumentException($"{typeof(TState).Name} is not a state of device '{device}'", nameof(state));
            // Only the device and state are queued: the time argument is ignored, whereas Unity
            // stamps the event with it, or with the current time when it is negative.
            queue.Add((device, state));
        }

        static void RunUpdate()
        {
            foreach (InputDevice device in devices) device.BeginFrame();
            var events = queue.ToArray();
            queue.Clear();
            foreach (var e in events)
            {
                if (!e.device.added) continue;
                e.device.ApplyState(e.state);
                e.device.MakeCurrent();
            }
        }

        static void Clear()
        {
            foreach (InputDevice device in devices) device.added = false;
            devices.Clear();
            queue.Clear();
            Keyboard.ClearCurrent();
            Mouse.ClearCurrent();
            currentSettings = null;
        }
    }
}
