// Stand-in for Unity's input and player loop: one RunFrame call is one frame, with the keys held and
// the mouse-wheel delta of that frame.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Space,
        Alpha1,
        E,
        Q,
        Mouse0,
        LeftShift,
        RightShift,
        LeftControl,
        RightControl,
        LeftAlt,
        RightAlt,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_heldBefore = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        /// <summary>
        /// True on the first frame that the key is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return s_held.Contains(key) && !s_heldBefore.Contains(key);
        }

        internal static void SetFrame(IEnumerable<KeyCode> held, float wheel)
        {
            s_heldBefore = s_held;
            s_held = new HashSet<KeyCode>(held);
            mouseScrollDelta = new Vector2(0f, wheel);
        }
    }

    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>
        /// Runs one frame: sets Input, then calls Update on every MonoBehaviour that has one, in the
        /// order they were added.
        /// </summary>
        public static void RunFrame(IEnumerable<KeyCode> held, float wheel)
        {
            Input.SetFrame(held, wheel);
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                MethodInfo update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                update?.Invoke(behaviour, null);
            }
        }
    }
}
