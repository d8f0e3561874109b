// Stand-in for UnityEngine's Time, Input, KeyCode and Resources: static values the host sets; only the members LogisticsHub calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        RightShift = 303,
        LeftShift = 304,
    }

    public static class Input
    {
        // The host fills these: keys held, mouse buttons released this frame, and the defined axes with their values.
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<int> mouseButtonsUp = new HashSet<int>();
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) { return keysHeld.Contains(key); }
        public static bool GetMouseButtonUp(int button) { return mouseButtonsUp.Contains(button); }
        public static float GetAxis(string axisName)
        {
            float v;
            if (axisName != null && axes.TryGetValue(axisName, out v)) return v;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    public static class Resources
    {
        // The host holds none of the game's resources: nothing is found.
        public static T Load<T>(string path) where T : Object
        {
            return null;
        }
    }
}
