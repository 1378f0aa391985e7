// Stand-in for Unity's Input System: a mouse, a keyboard, controllers the host connects, and
// actions that read the button their binding path names. InputSystem's members are the host's
// side: it presses, releases, moves and connects.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputControl
    {
        public string displayName { get; internal set; }
    }

    public sealed class ButtonControl : InputControl
    {
        internal int pressFrame = -1;

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
    }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public class InputDevice
    {
        public bool added => true;
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; } = new Mouse();

        public readonly Vector2Control position = new Vector2Control(), delta = new Vector2Control();
        public readonly ButtonControl leftButton = new ButtonControl { displayName = "Left Button" };
        public readonly ButtonControl middleButton = new ButtonControl { displayName = "Middle Button" };

        // Moves the pointer without a delta.
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        readonly Dictionary<string, ButtonControl> keys = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        internal ButtonControl Key(string name) =>
            keys.TryGetValue(name, out var key) ? key : keys[name] = new ButtonControl { displayName = name };
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
    }

    public sealed class Joystick : InputDevice
    {
        public static Joystick current { get; internal set; }
    }

    public struct InputBinding
    {
        public string path;
        public string overridePath;
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction : IDisposable
    {
        readonly List<InputBinding> list = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            if (binding != null) list.Add(new InputBinding { path = binding });
        }

        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => list;

        // A disabled action reports nothing.
        ButtonControl control => enabled && list.Count > 0 ? InputSystem.Control(list[0].effectivePath) : null;

        public InputControl activeControl => control is { isPressed: true } pressed ? pressed : null;

        public void Enable() => enabled = true;

        public bool WasPressedThisFrame() => control?.wasPressedThisFrame ?? false;

        public bool IsPressed() => control?.isPressed ?? false;

        // Rebinding: the same action now reads another control.
        public void ApplyBindingOverride(string path) => list[0] = list[0] with { overridePath = path };

        public void Dispose()
        {
            enabled = false;
            list.Clear();
        }
    }

    public static class InputSystem
    {
        // "<Mouse>/middleButton" or "<Keyboard>/e"; null for anything else.
        internal static ButtonControl Control(string path)
        {
            var parts = (path ?? "").Split('/');
            if (parts.Length != 2) return null;
            return parts[0] switch
            {
                "<Keyboard>" => Keyboard.current.Key(parts[1]),
                "<Mouse>" => parts[1] switch
                {
                    "leftButton" => Mouse.current.leftButton,
                    "middleButton" => Mouse.current.middleButton,
                    _ => null,
                },
                _ => null,
            };
        }

        // The press shows as wasPressedThisFrame during the next frame.
        public static void Press(string path)
        {
            var button = Control(path) ?? throw new ArgumentException("no such button: " + path);
            button.isPressed = true;
            button.pressFrame = Time.frameCount + 1;
        }

        public static void Release(string path) =>
            (Control(path) ?? throw new ArgumentException("no such button: " + path)).isPressed = false;

        // Pointer pixels, y up.
        public static void Move(float dx, float dy)
        {
            var mouse = Mouse.current;
            mouse.position.value = new Vector2(mouse.position.value.x + dx, mouse.position.value.y + dy);
            mouse.delta.value = new Vector2(mouse.delta.value.x + dx, mouse.delta.value.y + dy);
        }

        public static void ConnectGamepad(bool connected) => Gamepad.current = connected ? new Gamepad() : null;

        internal static void Reset()
        {
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
            Gamepad.current = null;
        }
    }
}
