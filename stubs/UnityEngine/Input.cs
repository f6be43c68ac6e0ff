// A plain stand-in for Unity's input, time, cursor, screen, application, log and immediate-mode GUI: fed by
// Player's frames and keys; what the GUI draws goes to Player.Drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> now = new HashSet<KeyCode>(), was = new HashSet<KeyCode>();
        internal static float moveX, moveY;
        static float axisX, axisY;

        internal static void Begin()
        {
            was.Clear();
            was.UnionWith(now);
            now.Clear();
            now.UnionWith(held);
            now.UnionWith(pressed);
            pressed.Clear();
            axisX = moveX; axisY = moveY;
            moveX = moveY = 0f;
        }
        internal static void End() { axisX = axisY = 0f; }

        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !was.Contains(key);
        /// <summary>
        /// Any axis name but Mouse X and Mouse Y gives 0 in this stub, unlike Unity, which throws
        /// for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName == "Mouse X" ? axisX : axisName == "Mouse Y" ? axisY : 0f;
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// captureFramerate is only stored in this stub, whereas in Unity a nonzero value fixes
        /// each frame's time step to one over it.
        /// </summary>
        public static int captureFramerate { get; set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaledTime += seconds;
            time += deltaTime;
            realtimeSinceStartup += seconds;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1280 by 720 in this stub, unlike Unity, which reports the real screen or window
        /// size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Always LinuxPlayer in this stub, whatever system it runs on, unlike Unity, which reports
        /// the platform it is running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        internal static void Said(string text, string trace, LogType type) => logMessageReceived?.Invoke(text, trace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Say(message, LogType.Log);
        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
            Application.Said(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
        }
        static void Say(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(text);
            Application.Said(text, "", type);
        }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => Player.Drawn.Add(text);
    }

    public static class GUILayout
    {
        /// <summary>
        /// Adds no space in this stub, unlike Unity, which leaves that many pixels of gap in the
        /// layout.
        /// </summary>
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => Player.Drawn.Add(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Player.Drawn.Add(text);
        // Clicked when Player.Click named it for this pass, and only while GUI.enabled.
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Player.Drawn.Add("[" + text + "]" + (GUI.enabled ? "" : " (greyed)"));
            if (!GUI.enabled || Player.click != text) return false;
            Player.click = null;
            return true;
        }
    }
}
