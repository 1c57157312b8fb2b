// Stand-in for Unity's legacy input (Input, KeyCode, Cursor, CursorLockMode) (see README): keys share their
// state with the InputSystem devices (Input.Press(KeyCode.Tab) also presses Keyboard.current[Key.Tab]);
// stub-only Input.Press/Release drive it; GetKeyDown is true in the next frame only.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Alpha5 = 53, KeypadEnter = 271, Mouse0 = 323, JoystickButton0 = 330,
        JoystickButton1 = 331
    }

    public enum CursorLockMode
    {
        None, Locked
    }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.None;
        public static bool visible = true;
    }

    public static class Input
    {
        static readonly Dictionary<KeyCode, ButtonControl> s_OtherKeys = new Dictionary<KeyCode, ButtonControl>();

        /// <summary>
        /// The Input Manager's buttons, name to keys (the project's InputManager asset is not in the checkout):
        /// the ones the game reads, Unity's default Submit and Cancel, and "Shop Menu" = Tab.
        /// </summary>
        internal static readonly Dictionary<string, KeyCode[]> ButtonKeys = new Dictionary<string, KeyCode[]>
        {
            { "Submit", new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.JoystickButton0 } },
            { "Cancel", new[] { KeyCode.Escape, KeyCode.JoystickButton1 } },
            { "Shop Menu", new[] { KeyCode.Tab } },
        };

        /// <summary>The control that holds this key's state (shared with Keyboard.current / Mouse.current).</summary>
        static ButtonControl Control(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Return: return Keyboard.current[Key.Enter];
                case KeyCode.KeypadEnter: return Keyboard.current[Key.NumpadEnter];
                case KeyCode.Tab: return Keyboard.current[Key.Tab];
                case KeyCode.Escape: return Keyboard.current[Key.Escape];
                case KeyCode.Alpha5: return Keyboard.current[Key.Digit5];
                case KeyCode.Mouse0: return Mouse.current.leftButton;
            }
            if (!s_OtherKeys.TryGetValue(key, out ButtonControl b))
            {
                s_OtherKeys[key] = b = new ButtonControl();
            }
            return b;
        }

        /// <summary>Stub-only: holds a key (or mouse button) down from the next frame on.</summary>
        public static void Press(KeyCode key)
        {
            Control(key).Press();
        }

        /// <summary>Stub-only: lets a key go.</summary>
        public static void Release(KeyCode key)
        {
            Control(key).Release();
        }

        /// <summary>Stub-only: lets go of everything on keyboard, mouse and other keys, with no press pending.</summary>
        public static void ResetAll()
        {
            Keyboard.current.ResetState();
            Mouse.current.ResetState();
            foreach (ButtonControl b in s_OtherKeys.Values) b.ResetState();
        }

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && Control(key).wasPressedThisFrame; }

        static KeyCode[] Buttons(string buttonName)
        {
            if (buttonName != null && ButtonKeys.TryGetValue(buttonName, out KeyCode[] keys)) return keys;
            throw new ArgumentException("Input Button " + buttonName + " is not setup.");
        }

        public static bool GetButtonDown(string buttonName)
        {
            foreach (KeyCode k in Buttons(buttonName)) if (GetKeyDown(k)) return true;
            return false;
        }
    }
}
