// Stand-in for the Unity engine: Input as state that a driver sets (stand-in only setters
// SetMouseButton, SetKey, SetAxis; mousePosition settable), KeyCode, Screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<int> buttons = new HashSet<int>(), buttonsDown = new HashSet<int>(), buttonsUp = new HashSet<int>();
        private static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>(), keysDown = new HashSet<KeyCode>(), keysUp = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Settable (stand-in).</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;

        /// <summary>Stand-in only: press or release a mouse button; Down/Up hold for the current frame.</summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed == buttons.Contains(button)) return;
            if (pressed) { buttons.Add(button); buttonsDown.Add(button); }
            else { buttons.Remove(button); buttonsUp.Add(button); }
        }

        /// <summary>Stand-in only: press or release a key; Down/Up hold for the current frame.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed == keys.Contains(key)) return;
            if (pressed) { keys.Add(key); keysDown.Add(key); }
            else { keys.Remove(key); keysUp.Add(key); }
        }

        /// <summary>Stand-in only: an axis value ("Horizontal", "Vertical", "Mouse ScrollWheel"), kept until changed.</summary>
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        internal static void EndFrame()
        {
            buttonsDown.Clear();
            buttonsUp.Clear();
            keysDown.Clear();
            keysUp.Clear();
        }
    }

    public enum KeyCode
    {
        Escape = 27,
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        F2 = 283,
        LeftControl = 306,
    }

    public static class Screen
    {
        /// <summary>Settable (stand-in); 1920x1080 by default.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        public static Resolution currentResolution => new Resolution { width = width, height = height };
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }
}

namespace UnityEngine.Experimental.UIElements
{
    public enum MouseButton
    {
        LeftMouse = 0,
        RightMouse = 1,
        MiddleMouse = 2,
    }
}
