// Stand-in for the Input System package: the keyboard, the mouse's left button and actions bound to
// their paths. The host presses a control with Keyboard.Press or Mouse.PressLeftButton (the stand-in's
// own calls); it counts as pressed for the next frame.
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
        internal KeyControl(string path) { this.path = path; }

        internal readonly string path;

        public bool wasPressedThisFrame => Controls.Pressed(path);
    }

    // The controls the host pressed, by binding path, for the next frame.
    internal static class Controls
    {
        private static readonly HashSet<string> pending = new HashSet<string>();
        private static readonly HashSet<string> pressed = new HashSet<string>();

        internal static void Press(string path) => pending.Add(path.ToLowerInvariant());

        internal static bool Pressed(string path) => pressed.Contains(path.ToLowerInvariant());

        internal static void NextFrame()
        {
            pressed.Clear();
            pressed.UnionWith(pending);
            pending.Clear();
        }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    keys[key] = control = new KeyControl("<Keyboard>/" + key);
                }
                return control;
            }
        }

        // The stand-in's own: the host presses this key for the next frame.
        public static void Press(Key key) => Controls.Press("<Keyboard>/" + key);
    }

    public class Mouse
    {
        // The stand-in's own: the host clicks the left button for the next frame.
        public static void PressLeftButton() => Controls.Press("<Mouse>/leftButton");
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

        // Fires from a press of the control its path names ("<Keyboard>/r", "<Mouse>/leftButton");
        // a path without a device names no control.
        public bool WasPressedThisFrame() => enabled && Controls.Pressed(binding);

        // A value the host moved; it moves nothing, so the value is at rest.
        public TValue ReadValue<TValue>() where TValue : struct => default;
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

namespace UnityEngine.InputSystem
{
    public class InputActionAsset
    {
        private readonly System.Collections.Generic.List<InputAction> actions = new System.Collections.Generic.List<InputAction>();

        // The stand-in's own: an asset holding these actions.
        public InputActionAsset(params InputAction[] actions) { this.actions.AddRange(actions); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = actions.Find(a => a.name == actionNameOrId);
            if (found == null && throwIfNotFound)
            {
                throw new System.ArgumentException($"No action '{actionNameOrId}'");
            }
            return found;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }
}
