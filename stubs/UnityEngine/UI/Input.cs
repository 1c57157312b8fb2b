// Stand-in for Unity's legacy input (Input, KeyCode, Cursor, CursorLockMode) (see README): keys share their
// state with the InputSystem devices (Input.Press(KeyCode.Space) also presses Keyboard.current.spaceKey);
// stub-only Input.Press/Release drive it; GetKeyDown is true in the next frame only.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310,
        LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317,
        Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19
    }

    public enum CursorLockMode
    {
        None, Locked, Confined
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
        /// Stub-only: the Input Manager's buttons, name to keys (the project's InputManager asset is not in the
        /// checkout; these are Unity's defaults plus "Shop Menu" = Tab). Editable by host/tests.
        /// </summary>
        public static readonly Dictionary<string, KeyCode[]> ButtonKeys = new Dictionary<string, KeyCode[]>
        {
            { "Fire1", new[] { KeyCode.Mouse0, KeyCode.LeftControl, KeyCode.JoystickButton0 } },
            { "Fire2", new[] { KeyCode.Mouse1, KeyCode.LeftAlt, KeyCode.JoystickButton1 } },
            { "Fire3", new[] { KeyCode.Mouse2, KeyCode.LeftShift, KeyCode.JoystickButton2 } },
            { "Jump", new[] { KeyCode.Space, KeyCode.JoystickButton3 } },
            { "Submit", new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.JoystickButton0 } },
            { "Cancel", new[] { KeyCode.Escape, KeyCode.JoystickButton1 } },
            { "Shop Menu", new[] { KeyCode.Tab } },
        };

        /// <summary>The control that holds this key's state (shared with Keyboard.current / Mouse.current).</summary>
        static ButtonControl Control(KeyCode key)
        {
            Key k = ToKey(key);
            if (k != Key.None) return Keyboard.current[k];
            switch (key)
            {
                case KeyCode.Mouse0: return Mouse.current.leftButton;
                case KeyCode.Mouse1: return Mouse.current.rightButton;
            }
            if (!s_OtherKeys.TryGetValue(key, out ButtonControl b))
            {
                s_OtherKeys[key] = b = new ButtonControl();
            }
            return b;
        }

        static Key ToKey(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z) return Key.A + (key - KeyCode.A);
            if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9) return Key.Digit1 + (key - KeyCode.Alpha1);
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return Key.Numpad0 + (key - KeyCode.Keypad0);
            if (key >= KeyCode.F1 && key <= KeyCode.F12) return Key.F1 + (key - KeyCode.F1);
            switch (key)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Backslash: return Key.Backslash;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Equals: return Key.Equals;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftCommand: return Key.LeftMeta;
                case KeyCode.RightCommand: return Key.RightMeta;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.Pause: return Key.Pause;
            }
            return Key.None;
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
