// Stand-in for the Unity engine: time, the frame loop, keyboard input, screen and immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's player loop: one call runs one frame.</summary>
    public static class Engine
    {
        // host's part: advance time, run Start, Update and OnGUI on every live, enabled behaviour, then destroy what Destroy marked.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            List<MonoBehaviour> behaviours = Live();
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour && !behaviour.m_started && behaviour.isActiveAndEnabled) { behaviour.m_started = true; Object.SendMessageTo(behaviour, "Start"); }
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour && behaviour.isActiveAndEnabled) Object.SendMessageTo(behaviour, "Update");
            foreach (MonoBehaviour behaviour in Live())
                if (behaviour && behaviour.isActiveAndEnabled) Object.SendMessageTo(behaviour, "OnGUI");
            Input.EndFrame();
            GUI.EndFrame();
            Object.DestroyPending();
        }

        // host's part: run frames for the given span of game time.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += deltaTime) RunFrame(deltaTime);
        }

        private static List<MonoBehaviour> Live() =>
            Object.s_live.OfType<MonoBehaviour>().Where(b => b.m_awoken).OrderBy(b => b.GetInstanceID()).ToList();
    }

    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space, A, B, C, D, E, F, G, H, Q, R, T, V, X, Z, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        // host's part: the key goes down in the next frame and is released after it.
        public static void PressKey(KeyCode key) => Down.Add(key);
        // host's part: hold or release a key.
        public static void HoldKey(KeyCode key, bool held) { if (held) Held.Add(key); else Held.Remove(key); }
        internal static void EndFrame() => Down.Clear();
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUILayoutOption
    {
        internal readonly float Value;
        internal GUILayoutOption(float value) { Value = value; }
    }

    public static class GUI
    {
        private static readonly List<string> Clicks = new List<string>();
        public static Color backgroundColor { get; set; } = Color.white;
        public static void Box(Rect position, string text) { }
        // host's part: a click on the button with this label, seen by the next frame's GUI pass.
        public static void Click(string label) => Clicks.Add(label);
        internal static bool Consume(string label) => Clicks.Remove(label);
        internal static void EndFrame() => Clicks.Clear();
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Consume(text);
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);
    }
}
