// Stand-in for the Input System package: the keyboard and actions bound to keyboard paths. The host
// presses a key with Keyboard.Press (the stand-in's own call); it counts as pressed for the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        internal KeyControl(Key key) { keyCode = key; }

        public Key keyCode { get; }

        public bool wasPressedThisFrame => Keyboard.pressed.Contains(keyCode);

        public bool isPressed => Keyboard.pressed.Contains(keyCode);
    }

    public class Keyboard
    {
        private static readonly HashSet<Key> pending = new HashSet<Key>();
        internal static readonly HashSet<Key> pressed = new HashSet<Key>();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    keys[key] = control = new KeyControl(key);
                }
                return control;
            }
        }

        // The stand-in's own call: the host presses this key for the next frame.
        public static void Press(Key key) => pending.Add(key);

        internal static void NextFrame()
        {
            pressed.Clear();
            pressed.UnionWith(pending);
            pending.Clear();
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough,
    }

    // An action bound by path; a keyboard path (<Keyboard>/r) fires from the host's presses of that key.
    public class InputAction
    {
        private readonly string binding;
        private bool enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.binding = binding ?? "";
        }

        public string name { get; }

        public InputActionType type { get; }

        internal string Binding => binding;

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;

        public bool WasPressedThisFrame() => enabled && BoundKey(binding) is Key key && Keyboard.pressed.Contains(key);

        // "<Keyboard>/r" is the R key; a path on another device, or no device, is no key.
        internal static Key? BoundKey(string path)
        {
            const string device = "<Keyboard>/";
            if (!path.StartsWith(device, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return System.Enum.TryParse(path.Substring(device.Length), true, out Key key) && key != Key.None ? key : (Key?)null;
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static string GetBindingDisplayString(this InputAction action)
        {
            string control = action.Binding.Substring(action.Binding.LastIndexOf('/') + 1);
            return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }
    }
}
