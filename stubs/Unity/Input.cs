// Stand-in for UnityEngine's input: keys pressed by the host (Game.PressKey) and the cursor state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27 }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Input
    {
        // The frame in which each key goes down; GetKeyDown is true only during that frame.
        private static readonly Dictionary<KeyCode, int> downAt = new Dictionary<KeyCode, int>();

        public static bool GetKeyDown(KeyCode key) => downAt.TryGetValue(key, out var f) && f == Time.frameCount;

        internal static void Press(KeyCode key, int frame) => downAt[key] = frame;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
