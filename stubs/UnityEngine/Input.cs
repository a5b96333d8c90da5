// Part of the stand-in for the Unity engine: the Input System's keyboard, mouse and (absent) touchscreen.
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<TValue> where TValue : struct
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }

    public class ButtonControl : InputControl<float>
    {
        internal int downFrame = -1;
        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame => isPressed && downFrame == Time.frameCount;
        internal void Set(bool down)
        {
            if (down && !isPressed) downFrame = Time.frameCount;
            value = down ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl<Vector2> { }
    public class DeltaControl : Vector2Control { }
    public class TouchPressControl : ButtonControl { }

    public class TouchControl
    {
        public Vector2Control position { get; } = new Vector2Control();
        public TouchPressControl press { get; } = new TouchPressControl();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        /// <summary>
        /// Always the same instance and never null, unlike the Input System, where Keyboard.current
        /// is null when no keyboard is connected; Mouse.current below behaves the same way.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        internal readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        Keyboard()
        {
            // Only letters, F1 to F12 and seven named keys exist here, while the Input System
            // keyboard has a control for every key.
            for (char c = 'a'; c <= 'z'; c++) keys[c.ToString()] = new KeyControl();
            for (int i = 1; i <= 12; i++) keys["f" + i] = new KeyControl();
            foreach (var k in new[] { "space", "escape", "up", "down", "left", "right", "enter" }) keys[k] = new KeyControl();
        }

        public KeyControl aKey => keys["a"];
        public KeyControl bKey => keys["b"];
        public KeyControl cKey => keys["c"];
        public KeyControl dKey => keys["d"];
        public KeyControl eKey => keys["e"];
        public KeyControl kKey => keys["k"];
        public KeyControl lKey => keys["l"];
        public KeyControl mKey => keys["m"];
        public KeyControl nKey => keys["n"];
        public KeyControl oKey => keys["o"];
        public KeyControl pKey => keys["p"];
        public KeyControl f1Key => keys["f1"];
        public KeyControl f3Key => keys["f3"];
        public KeyControl f4Key => keys["f4"];
        public KeyControl spaceKey => keys["space"];
        public KeyControl escapeKey => keys["escape"];
        public KeyControl upArrowKey => keys["up"];
        public KeyControl downArrowKey => keys["down"];
        public KeyControl leftArrowKey => keys["left"];
        public KeyControl rightArrowKey => keys["right"];
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control();
        public DeltaControl delta { get; } = new DeltaControl();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();
    }

    public class Touchscreen : Pointer
    {
        // Не сенсорный экран.
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}
