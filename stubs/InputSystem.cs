// Stand-in for Unity's Input System (UnityEngine.InputSystem): the keyboard and its keys. The host holds
// keys down for a frame and lets them go afterwards.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A key: held now, and whether it went down this frame.</summary>
    public class KeyControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            wasPressedThisFrame = down && !isPressed;
            isPressed = down;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl leftCtrlKey { get; } = new();
        public KeyControl rightCtrlKey { get; } = new();
        public KeyControl leftShiftKey { get; } = new();
        public KeyControl rightShiftKey { get; } = new();
        public KeyControl eKey { get; } = new();
        public KeyControl fKey { get; } = new();
        public KeyControl qKey { get; } = new();

        private KeyControl[] All => new[] { leftCtrlKey, rightCtrlKey, leftShiftKey, rightShiftKey, eKey, fKey, qKey };

        /// <summary>Host only: exactly these keys are down until the next Hold (none: all up). For the frame
        /// that follows, a key that was up counts as pressed this frame.</summary>
        public void Hold(params KeyControl[] keys)
        {
            foreach (var key in All) key.Set(System.Array.IndexOf(keys, key) >= 0);
        }
    }
}
