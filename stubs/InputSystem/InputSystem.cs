// Stands in for the Input System package (UnityEngine.InputSystem): devices added by the game or a test, whose queued states take effect at the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();

        static InputSystem() { PlayerLoop.resetHooks += Reset; }

        /// No device is attached here until one is added; the added one becomes current.
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        /// The state replaces the device's whole state at the next frame.
        public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null || !devices.Contains(device)) throw new ArgumentException("The device has not been added.", nameof(device));
            device.Queue(device.Values(state));
        }

        /// For in-process tests: no devices attached again.
        internal static void Reset()
        {
            devices.Clear();
            Gamepad.current = null;
            Keyboard.current = null;
            Mouse.current = null;
        }
    }

    /// A device's controls are slots of values: as they are now, and as they stood when this frame began.
    public abstract class InputDevice
    {
        float[] now, before;
        readonly List<(int frame, float[] values)> queued = new List<(int, float[])>();
        int frame = int.MinValue;

        internal InputDevice(int slots) { now = before = new float[slots]; }

        public abstract void MakeCurrent();

        internal virtual float[] Values(object state) => throw new ArgumentException(state.GetType().Name + " is not a state of " + GetType().Name);

        internal void Queue(float[] values) => queued.Add((Time.frameCount + 1, values));

        internal float Read(int slot, bool atFrameStart)
        {
            int f = Time.frameCount;
            if (f != frame)
            {
                // States queued for earlier frames make the state this frame began with; this frame's come on top.
                frame = f;
                foreach (var q in queued) if (q.frame < f) now = q.values;
                before = now;
                foreach (var q in queued) if (q.frame == f) now = q.values;
                queued.RemoveAll(q => q.frame <= f);
            }
            return (atFrameStart ? before : now)[slot];
        }
    }

    /// <summary>
    /// Only the fourteen bits 0 to 13 exist here. The package's enum also has LeftTrigger and
    /// RightTrigger, and aliases such as A, B, X and Y.
    /// </summary>
    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select
    }

    public class Gamepad : InputDevice
    {
        const int LeftStickX = 14, RightStickX = 16, LeftTrigger = 18, RightTrigger = 19;

        /// <summary>
        /// This is set only by AddDevice, MakeCurrent and Reset here; the package also makes a
        /// device current when it receives input.
        /// </summary>
        public static Gamepad current { get; internal set; }

        public Gamepad() : base(20)
        {
            dpad = new DpadControl(this, (int)GamepadButton.DpadUp);
            buttonNorth = new ButtonControl(this, (int)GamepadButton.North);
            buttonEast = new ButtonControl(this, (int)GamepadButton.East);
            buttonSouth = new ButtonControl(this, (int)GamepadButton.South);
            buttonWest = new ButtonControl(this, (int)GamepadButton.West);
            leftStickButton = new ButtonControl(this, (int)GamepadButton.LeftStick);
            rightStickButton = new ButtonControl(this, (int)GamepadButton.RightStick);
            leftShoulder = new ButtonControl(this, (int)GamepadButton.LeftShoulder);
            rightShoulder = new ButtonControl(this, (int)GamepadButton.RightShoulder);
            startButton = new ButtonControl(this, (int)GamepadButton.Start);
            selectButton = new ButtonControl(this, (int)GamepadButton.Select);
            leftStick = new Vector2Control(this, LeftStickX);
            rightStick = new Vector2Control(this, RightStickX);
            leftTrigger = new ButtonControl(this, LeftTrigger);
            rightTrigger = new ButtonControl(this, RightTrigger);
        }

        public DpadControl dpad { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public Vector2Control leftStick { get; }
        public Vector2Control rightStick { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }

        /// The rumble motors' speeds, as last set (there is no motor to turn).
        internal float lowMotor, highMotor;
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowMotor = lowFrequency; highMotor = highFrequency; }

        public override void MakeCurrent() => current = this;

        internal override float[] Values(object state)
        {
            if (!(state is GamepadState s)) return base.Values(state);
            var v = new float[20];
            for (int b = 0; b <= (int)GamepadButton.Select; b++) v[b] = (s.buttons >> b & 1) != 0 ? 1f : 0f;
            v[LeftStickX] = s.leftStick.x; v[LeftStickX + 1] = s.leftStick.y;
            v[RightStickX] = s.rightStick.x; v[RightStickX + 1] = s.rightStick.y;
            v[LeftTrigger] = s.leftTrigger; v[RightTrigger] = s.rightTrigger;
            return v;
        }
    }

    /// Not attached here (Keyboard.current stays null) unless a test adds one; no key is pressed on it.
    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        /// <summary>
        /// Only anyKey exists, and queueing any state for this device throws, because Values is not
        /// overridden. The package's Keyboard has a control for each key.
        /// </summary>
        public Keyboard() : base(1) { anyKey = new ButtonControl(this, 0); }
        public ButtonControl anyKey { get; }
        public override void MakeCurrent() => current = this;
    }

    /// Not attached here (Mouse.current stays null) unless a test adds one; warping it moves the engine's pointer.
    public class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public Mouse() : base(3) { delta = new Vector2Control(this, 0); leftButton = new ButtonControl(this, 2); }
        public Vector2Control delta { get; }
        public ButtonControl leftButton { get; }
        public override void MakeCurrent() => current = this;
        public void WarpCursorPosition(Vector2 position) => Input.SimulateMousePosition(new Vector3(position.x, position.y, 0f));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    /// Pressed at half way or more, as the package's default press point.
    public class ButtonControl : InputControl<float>
    {
        const float PressPoint = 0.5f;
        readonly InputDevice device;
        readonly int slot;
        internal ButtonControl(InputDevice device, int slot) { this.device = device; this.slot = slot; }
        public override float ReadValue() => device.Read(slot, false);
        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => isPressed && device.Read(slot, true) < PressPoint;
        public bool wasReleasedThisFrame => !isPressed && device.Read(slot, true) >= PressPoint;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly InputDevice device;
        readonly int x;
        internal Vector2Control(InputDevice device, int x) { this.device = device; this.x = x; }
        public override Vector2 ReadValue() => new Vector2(device.Read(x, false), device.Read(x + 1, false));
    }

    public class DpadControl : InputControl<Vector2>
    {
        internal DpadControl(InputDevice device, int first)
        {
            up = new ButtonControl(device, first);
            down = new ButtonControl(device, first + 1);
            left = new ButtonControl(device, first + 2);
            right = new ButtonControl(device, first + 3);
        }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    /// <summary>
    /// An empty subclass here, whereas the package's DualShock class adds controls such as
    /// touchpadButton and a light bar setter.
    /// </summary>
    public class DualShockGamepad : Gamepad { }
}

namespace UnityEngine.InputSystem.Switch
{
    public class SwitchProControllerHID : Gamepad { }
}
