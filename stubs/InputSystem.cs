// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard and a gamepad whose keys,
// buttons and sticks the host sets. Members marked "host's" are for the host alone.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key { Space, A, D, R, S, W, LeftArrow, RightArrow, UpArrow, DownArrow }

    public class Keyboard
    {
        private readonly System.Collections.Generic.Dictionary<Key, KeyControl> keys = new();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();
    }

    public class Gamepad
    {
        // Host's to set: null when no gamepad is plugged in.
        public static Gamepad current { get; set; }
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressedFrame = -1;
        public bool isPressed { get; private set; }
        // True in the first frame after the press came.
        public bool wasPressedThisFrame => isPressed && pressedFrame == Time.frameCount;

        // Host's, between frames: the button goes down, or up.
        public void Press() { if (!isPressed) pressedFrame = Time.frameCount + 1; isPressed = true; }
        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }

    public class StickControl
    {
        // Host's to set: where the stick is pushed, each axis from -1 to 1.
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}
