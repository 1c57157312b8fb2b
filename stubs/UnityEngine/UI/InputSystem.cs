// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Keyboard, Mouse, Gamepad, controls,
// InputAction) (see README): buttons hold state set by stub-only Press()/Release(); a press is seen by
// wasPressedThisFrame in the next frame only. Keyboard and Mouse are always present; Gamepad.current is
// always null; mouse motion and scroll read zero.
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
        None = 0, Space, Enter, Tab, A, C, D, Q, S, W, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8,
        Digit9, LeftShift, Escape, NumpadEnter
    }

    public abstract class InputControl
    {
        public abstract object ReadValueAsObject();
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

        protected T AddControl<T>(T control, string controlName) where T : InputControl
        {
            m_Controls[controlName] = control;
            return control;
        }

        public InputControl TryGetChildControl(string controlPath)
        {
            // Only a single control name is looked up in this stub, so a nested path such as
            // "delta/x" gives null, unlike the Input System, which resolves child paths below a
            // control.
            return controlPath != null && m_Controls.TryGetValue(controlPath.Trim('/'), out InputControl c) ? c : null;
        }

        public override object ReadValueAsObject()
        {
            return null;
        }

        /// <summary>Stub-only: lets go of every button of this device and forgets its press and release frames.</summary>
        public void ResetState()
        {
            foreach (InputControl c in m_Controls.Values)
            {
                if (c is ButtonControl b) b.ResetState();
            }
        }
    }

    public class Keyboard : InputDevice
    {
        static readonly Keyboard s_Keyboard = new Keyboard();
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        /// <summary>Always present (a stand-in machine has a keyboard).</summary>
        public static Keyboard current => s_Keyboard;

        public Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string n = key.ToString();
                m_Keys[key] = AddControl(new KeyControl(), char.ToLowerInvariant(n[0]) + n.Substring(1));
            }
        }

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out KeyControl k) ? k : throw new ArgumentOutOfRangeException(nameof(key));
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl cKey => this[Key.C];
        public KeyControl digit2Key => this[Key.Digit2];
    }

    public class Mouse : InputDevice
    {
        static readonly Mouse s_Mouse = new Mouse();

        /// <summary>Always present.</summary>
        public static Mouse current => s_Mouse;

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        /// <summary>
        /// This stub's mouse has only delta, scroll and the left and right buttons, so a binding to
        /// another mouse control such as "&lt;Mouse&gt;/position" resolves to null, unlike the
        /// Input System's Mouse, which has it.
        /// </summary>
        public Mouse()
        {
            AddControl(new Vector2Control(), "delta");
            AddControl(new Vector2Control(), "scroll");
            leftButton = AddControl(new ButtonControl(), "leftButton");
            rightButton = AddControl(new ButtonControl(), "rightButton");
        }
    }

    public class Gamepad : InputDevice
    {
        /// <summary>Always null: a stand-in machine has no pad.</summary>
        public static Gamepad current => null;

        /// <summary>
        /// Never set in this stub, so it is null on any Gamepad, unlike the Input System, where
        /// every gamepad has a south button.
        /// </summary>
        public ButtonControl buttonSouth { get; }
    }

    public enum InputActionType
    {
        Value, Button
    }

    /// <summary>
    /// Polled action built in code: bindings are control paths ("&lt;Keyboard&gt;/space", "&lt;Mouse&gt;/delta",
    /// "&lt;Gamepad&gt;/leftStick") and "2DVector" composites. Paths are resolved when bound (the devices
    /// never change); the bound controls are read when asked.
    /// </summary>
    public class InputAction
    {
        sealed class Binding
        {
            public InputControl Control;
            public string Composite;
            public readonly Dictionary<string, List<InputControl>> Parts = new Dictionary<string, List<InputControl>>(StringComparer.OrdinalIgnoreCase);
        }

        readonly List<Binding> m_Bindings = new List<Binding>();

        bool m_Enabled;

        /// <summary>
        /// The name and type arguments are ignored in this stub, unlike the Input System, which
        /// keeps them as the action's name and type.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public void Enable() { m_Enabled = true; }

        public void AddBinding(string path)
        {
            m_Bindings.Add(new Binding { Control = Resolve(path) });
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var b = new Binding { Composite = composite };
            m_Bindings.Add(b);
            return new CompositeSyntax(b);
        }

        public struct CompositeSyntax
        {
            readonly Binding m_Binding;
            internal CompositeSyntax(object binding) { m_Binding = (Binding)binding; }

            public CompositeSyntax With(string part, string path)
            {
                if (!m_Binding.Parts.TryGetValue(part, out List<InputControl> list))
                {
                    m_Binding.Parts[part] = list = new List<InputControl>();
                }
                list.Add(Resolve(path));
                return this;
            }
        }

        /// <summary>Resolves "&lt;Device&gt;/control" against the current devices (null when absent).</summary>
        static InputControl Resolve(string path)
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
            if (b.Parts.TryGetValue(part, out List<InputControl> controls))
            {
                foreach (InputControl c in controls)
                {
                    object v = c?.ReadValueAsObject();
                    if (v is float f && Mathf.Abs(f) > Mathf.Abs(best)) best = f;
                }
            }
            return best;
        }

        object BindingValue(Binding b)
        {
            if (b.Composite == null) return b.Control?.ReadValueAsObject();
            // Every composite is read as a 2D vector from its right, left, up and down parts,
            // whatever name it was added with, so a "1DAxis" composite also gives a Vector2 here,
            // unlike the Input System.
            var v = new Vector2(PartValue(b, "right") - PartValue(b, "left"), PartValue(b, "up") - PartValue(b, "down"));
            return v.sqrMagnitude > 1f ? v.normalized : v;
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
            if (!m_Enabled) return default;
            return Strongest() is TValue t ? t : default;
        }

        IEnumerable<ButtonControl> Buttons()
        {
            foreach (Binding b in m_Bindings)
            {
                if (b.Composite == null)
                {
                    if (b.Control is ButtonControl bc) yield return bc;
                }
                else
                {
                    foreach (List<InputControl> controls in b.Parts.Values)
                        foreach (InputControl c in controls)
                            if (c is ButtonControl pc) yield return pc;
                }
            }
        }

        public bool IsPressed()
        {
            return m_Enabled && Magnitude(Strongest()) >= 0.5f;
        }

        public bool WasPressedThisFrame()
        {
            if (!m_Enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.wasPressedThisFrame) return true;
            return false;
        }

        public bool WasReleasedThisFrame()
        {
            if (!m_Enabled) return false;
            foreach (ButtonControl b in Buttons()) if (b.wasReleasedThisFrame) return true;
            return false;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        bool m_Pressed;
        int m_PressFrame = int.MinValue;
        int m_ReleaseFrame = int.MinValue;

        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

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

        /// <summary>Stub-only: up, with no press or release pending (the frame count starts over on a reset).</summary>
        internal void ResetState()
        {
            m_Pressed = false;
            m_PressFrame = int.MinValue;
            m_ReleaseFrame = int.MinValue;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    /// <summary>Reads zero: no stub hook moves the mouse.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        public override Vector2 ReadValue()
        {
            return Vector2.zero;
        }
    }
}
