// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Keyboard, Mouse, Gamepad, controls,
// InputAction) (see README): devices hold state set by stub-only Press()/Release()/Set(); a press is seen
// by wasPressedThisFrame in the next frame only. Keyboard and Mouse are always present; Gamepad.current is
// null until stub-only Gamepad.Add().
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Frame bookkeeping shared by all controls: a change made now is seen by the next frame.</summary>
    internal static class InputClock
    {
        internal static int NextFrame => Time.frameCount + 1;
    }

    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift,
        LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow,
        UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen,
        ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftCommand = LeftMeta,
        RightCommand = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;
        public string displayName => name;
        public abstract object ReadValueAsObject();

        public override string ToString()
        {
            return path;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();

        public override object ReadValueAsObject()
        {
            return ReadValue();
        }
    }

    public abstract class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> m_Controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        readonly List<InputControl> m_AllControls = new List<InputControl>();

        public bool added { get; internal set; } = true;
        public IReadOnlyList<InputControl> allControls => m_AllControls;

        protected T AddControl<T>(T control, string controlName, params string[] aliases) where T : InputControl
        {
            control.name = controlName;
            control.device = this;
            m_AllControls.Add(control);
            m_Controls[controlName] = control;
            foreach (string alias in aliases)
            {
                m_Controls[alias] = control;
            }
            return control;
        }

        public InputControl TryGetChildControl(string controlPath)
        {
            return controlPath != null && m_Controls.TryGetValue(controlPath.Trim('/'), out InputControl c) ? c : null;
        }

        public override object ReadValueAsObject()
        {
            return null;
        }

        /// <summary>Stub-only: releases every button and zeroes every stick/axis of this device.</summary>
        public void ResetState()
        {
            foreach (InputControl c in m_AllControls)
            {
                if (c is ButtonControl b) b.Release();
                else if (c is Vector2Control v) v.Set(Vector2.zero);
                else if (c is AxisControl a) a.Set(0f);
            }
        }
    }

    public abstract class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        protected Pointer()
        {
            position = AddControl(new Vector2Control(), "position");
            delta = AddControl(new DeltaControl(), "delta");
            press = AddControl(new ButtonControl(), "press");
        }
    }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard s_Keyboard = new Keyboard { name = "Keyboard" };
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        /// <summary>Always present (a stand-in machine has a keyboard).</summary>
        public static Keyboard current => s_Keyboard;

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None || m_Keys.ContainsKey(key)) continue;
                string n = key.ToString();
                string controlName = char.ToLowerInvariant(n[0]) + n.Substring(1);
                var aliases = new List<string>();
                if (n.StartsWith("Digit")) aliases.Add(n.Substring(5));
                if (key == Key.LeftCtrl) aliases.Add("leftControl");
                if (key == Key.RightCtrl) aliases.Add("rightControl");
                if (key == Key.Enter) aliases.Add("return");
                m_Keys[key] = AddControl(new KeyControl(key), controlName, aliases.ToArray());
            }
            anyKey = AddControl(new AnyKeyControl(this), "anyKey");
        }

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out KeyControl k) ? k : throw new ArgumentOutOfRangeException(nameof(key));
        public IEnumerable<KeyControl> allKeys => m_Keys.Values;
        public AnyKeyControl anyKey { get; }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    public class Mouse : Pointer
    {
        static readonly Mouse s_Mouse = new Mouse { name = "Mouse" };

        /// <summary>Always present.</summary>
        public static Mouse current => s_Mouse;

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control scroll { get; }

        public Mouse()
        {
            leftButton = AddControl(new ButtonControl(), "leftButton");
            rightButton = AddControl(new ButtonControl(), "rightButton");
            middleButton = AddControl(new ButtonControl(), "middleButton");
            forwardButton = AddControl(new ButtonControl(), "forwardButton");
            backButton = AddControl(new ButtonControl(), "backButton");
            scroll = AddControl(new DeltaControl(), "scroll");
        }

        public void WarpCursorPosition(Vector2 position)
        {
            this.position.Set(position);
        }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad s_Current;
        static readonly List<Gamepad> s_All = new List<Gamepad>();

        /// <summary>Null until stub-only Add() connects one (a stand-in machine has no pad).</summary>
        public static Gamepad current => s_Current;
        public static IReadOnlyList<Gamepad> all => s_All;

        /// <summary>Stub-only: connects a new gamepad and makes it current.</summary>
        public static Gamepad Add()
        {
            var pad = new Gamepad { name = "Gamepad" };
            s_All.Add(pad);
            s_Current = pad;
            return pad;
        }

        /// <summary>Stub-only: disconnects a gamepad (all of them when null).</summary>
        public static void Remove(Gamepad pad = null)
        {
            if (pad == null) s_All.Clear(); else s_All.Remove(pad);
            if (pad != null) pad.added = false;
            s_Current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public Vector2Control dpad { get; }

        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl crossButton => buttonSouth;
        public ButtonControl circleButton => buttonEast;
        public ButtonControl squareButton => buttonWest;
        public ButtonControl triangleButton => buttonNorth;

        public Gamepad()
        {
            buttonSouth = AddControl(new ButtonControl(), "buttonSouth", "a", "cross");
            buttonEast = AddControl(new ButtonControl(), "buttonEast", "b", "circle");
            buttonWest = AddControl(new ButtonControl(), "buttonWest", "x", "square");
            buttonNorth = AddControl(new ButtonControl(), "buttonNorth", "y", "triangle");
            leftShoulder = AddControl(new ButtonControl(), "leftShoulder");
            rightShoulder = AddControl(new ButtonControl(), "rightShoulder");
            leftTrigger = AddControl(new ButtonControl(), "leftTrigger");
            rightTrigger = AddControl(new ButtonControl(), "rightTrigger");
            startButton = AddControl(new ButtonControl(), "start", "startButton");
            selectButton = AddControl(new ButtonControl(), "select", "selectButton");
            leftStickButton = AddControl(new ButtonControl(), "leftStickPress", "leftStickButton");
            rightStickButton = AddControl(new ButtonControl(), "rightStickPress", "rightStickButton");
            leftStick = AddControl(new StickControl(), "leftStick");
            rightStick = AddControl(new StickControl(), "rightStick");
            dpad = AddControl(new Vector2Control(), "dpad");
        }

        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { }
        public void ResetHaptics() { }
    }

    public enum InputActionType
    {
        Value, Button, PassThrough
    }

    /// <summary>
    /// Polled action built in code: bindings are control paths ("&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/delta",
    /// "&lt;Gamepad&gt;/leftStick") and "2DVector"/"1DAxis" composites. Reads the bound controls when asked.
    /// </summary>
    public class InputAction
    {
        sealed class Binding
        {
            public string Path;
            public string Composite;
            public readonly Dictionary<string, List<string>> Parts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        readonly List<Binding> m_Bindings = new List<Binding>();

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public string expectedControlType { get; set; }

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public void Enable() { enabled = true; }
        public void Disable() { enabled = false; }
        public void Dispose() { enabled = false; }

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            m_Bindings.Add(new Binding { Path = path });
            return new BindingSyntax(this);
        }

        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            var b = new Binding { Composite = composite };
            m_Bindings.Add(b);
            return new CompositeSyntax(b);
        }

        public struct BindingSyntax
        {
            readonly InputAction m_Action;
            internal BindingSyntax(InputAction action) { m_Action = action; }
            public BindingSyntax WithProcessor(string processor) { return this; }
            public BindingSyntax WithInteraction(string interaction) { return this; }
        }

        public struct CompositeSyntax
        {
            readonly Binding m_Binding;
            internal CompositeSyntax(object binding) { m_Binding = (Binding)binding; }

            public CompositeSyntax With(string part, string path, string groups = null, string processors = null)
            {
                if (!m_Binding.Parts.TryGetValue(part, out List<string> list))
                {
                    m_Binding.Parts[part] = list = new List<string>();
                }
                list.Add(path);
                return this;
            }
        }

        /// <summary>Resolves "&lt;Device&gt;/control" against the current devices (null when absent).</summary>
        public static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int close = path.IndexOf('>');
            if (!path.StartsWith("<") || close < 0) return null;
            string device = path.Substring(1, close - 1);
            string control = path.Substring(close + 1).Trim('/');
            InputDevice dev = device.ToLowerInvariant() switch
            {
                "keyboard" => Keyboard.current,
                "mouse" or "pointer" => Mouse.current,
                "gamepad" => Gamepad.current,
                _ => null
            };
            return dev?.TryGetChildControl(control);
        }

        static float Magnitude(object value)
        {
            return value switch
            {
                float f => Mathf.Abs(f),
                Vector2 v => v.magnitude,
                _ => 0f
            };
        }

        static float PartValue(Binding b, string part)
        {
            float best = 0f;
            if (b.Parts.TryGetValue(part, out List<string> paths))
            {
                foreach (string p in paths)
                {
                    object v = Resolve(p)?.ReadValueAsObject();
                    if (v is float f && Mathf.Abs(f) > Mathf.Abs(best)) best = f;
                }
            }
            return best;
        }

        object BindingValue(Binding b)
        {
            if (b.Composite == null) return Resolve(b.Path)?.ReadValueAsObject();
            string c = b.Composite.ToLowerInvariant();
            if (c.StartsWith("2dvector") || c.StartsWith("dpad"))
            {
                var v = new Vector2(PartValue(b, "right") - PartValue(b, "left"), PartValue(b, "up") - PartValue(b, "down"));
                return v.sqrMagnitude > 1f ? v.normalized : v;
            }
            if (c.StartsWith("1daxis") || c.StartsWith("axis"))
            {
                return PartValue(b, "positive") - PartValue(b, "negative");
            }
            return PartValue(b, "button") > 0.5f && (!b.Parts.ContainsKey("modifier") || PartValue(b, "modifier") > 0.5f) ? 1f : 0f;
        }

        object Strongest()
        {
            object best = null;
            foreach (Binding b in m_Bindings)
            {
                object v = BindingValue(b);
                if (v != null && (best == null || Magnitude(v) > Magnitude(best))) best = v;
            }
            return best;
        }

        /// <summary>Reads the bound control with the largest magnitude; default when disabled or unbound.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object v = Strongest();
            if (v is TValue t) return t;
            if (v is float f && typeof(TValue) == typeof(Vector2)) return (TValue)(object)new Vector2(f, 0f);
            return default;
        }

        public object ReadValueAsObject()
        {
            return enabled ? Strongest() : null;
        }

        IEnumerable<ButtonControl> Buttons()
        {
            foreach (Binding b in m_Bindings)
            {
                if (b.Composite == null)
                {
                    if (Resolve(b.Path) is ButtonControl bc) yield return bc;
                }
                else
                {
                    foreach (List<string> paths in b.Parts.Values)
                        foreach (string p in paths)
                            if (Resolve(p) is ButtonControl pc) yield return pc;
                }
            }
        }

        public bool IsPressed()
        {
            return enabled && Magnitude(Strongest()) >= 0.5f;
        }

        public bool WasPressedThisFrame()
        {
            if (!enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.wasPressedThisFrame) return true;
            return false;
        }

        public bool WasReleasedThisFrame()
        {
            if (!enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.wasReleasedThisFrame) return true;
            return false;
        }

        public bool triggered => type == InputActionType.Value ? IsPressed() : WasPressedThisFrame();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        float m_Value;

        public override float ReadValue()
        {
            return m_Value;
        }

        /// <summary>Stub-only: sets the axis value.</summary>
        public virtual void Set(float value)
        {
            m_Value = value;
        }
    }

    public class ButtonControl : AxisControl
    {
        bool m_Pressed;
        int m_PressFrame = int.MinValue;
        int m_ReleaseFrame = int.MinValue;

        public float pressPoint = 0.5f;
        public virtual bool isPressed => m_Pressed;
        public virtual bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

        public override float ReadValue()
        {
            return m_Pressed ? 1f : 0f;
        }

        /// <summary>Stub-only: holds the button down; wasPressedThisFrame is true during the next frame only.</summary>
        public void Press()
        {
            if (m_Pressed) return;
            m_Pressed = true;
            m_PressFrame = InputClock.NextFrame;
        }

        /// <summary>Stub-only: lets go; wasReleasedThisFrame is true during the next frame only.</summary>
        public void Release()
        {
            if (!m_Pressed) return;
            m_Pressed = false;
            m_ReleaseFrame = InputClock.NextFrame;
        }

        public override void Set(float value)
        {
            if (value >= pressPoint) Press(); else Release();
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        public KeyControl(Key key)
        {
            keyCode = key;
        }
    }

    public class AnyKeyControl : ButtonControl
    {
        readonly Keyboard m_Keyboard;

        internal AnyKeyControl(Keyboard keyboard)
        {
            m_Keyboard = keyboard;
        }

        public override bool isPressed
        {
            get
            {
                foreach (KeyControl k in m_Keyboard.allKeys) if (k.isPressed) return true;
                return false;
            }
        }

        public override bool wasPressedThisFrame
        {
            get
            {
                foreach (KeyControl k in m_Keyboard.allKeys) if (k.wasPressedThisFrame) return true;
                return false;
            }
        }

        public override bool wasReleasedThisFrame
        {
            get
            {
                foreach (KeyControl k in m_Keyboard.allKeys) if (k.wasReleasedThisFrame) return true;
                return false;
            }
        }

        public override float ReadValue()
        {
            return isPressed ? 1f : 0f;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 m_Value;

        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };

        public override Vector2 ReadValue()
        {
            return m_Value;
        }

        /// <summary>Stub-only: sets the value (position, stick...); it stays until set again.</summary>
        public virtual void Set(Vector2 value)
        {
            m_Value = value;
            x.Set(value.x);
            y.Set(value.y);
        }
    }

    /// <summary>Motion of one frame: a value set now reads back until the end of the next frame, then zero.</summary>
    public class DeltaControl : Vector2Control
    {
        int m_Frame = int.MinValue;

        public override Vector2 ReadValue()
        {
            return Time.frameCount <= m_Frame ? base.ReadValue() : Vector2.zero;
        }

        public override void Set(Vector2 value)
        {
            base.Set(value);
            m_Frame = InputClock.NextFrame;
        }
    }

    public class StickControl : Vector2Control
    {
    }
}
