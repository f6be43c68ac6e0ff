// The player's side of the engine stand-in (not Unity's API): runs the frames, feeds the keys, the mouse, the
// pointer and the clicks, and keeps what the GUI drew and what was heard. Used by the example and the tests.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Player
    {
        // What the last GUI pass drew: a line per label, "[caption]" per button, "[caption] (greyed)" when disabled.
        public static readonly List<string> Drawn = new List<string>();
        // Each clip played, with its volume.
        public static readonly List<KeyValuePair<AudioClip, float>> Heard = new List<KeyValuePair<AudioClip, float>>();

        internal static string click;
        static GameObject pointed;

        public static void Hold(params KeyCode[] keys) => Input.held.UnionWith(keys);
        public static void Release(params KeyCode[] keys) => Input.held.ExceptWith(keys);
        // Down for the next frame only.
        public static void Press(params KeyCode[] keys) => Input.pressed.UnionWith(keys);
        // The mouse's axes for the next frame.
        public static void Mouse(float x, float y) { Input.moveX = x; Input.moveY = y; }
        // The next GUI pass's button or toggle of that caption is clicked.
        public static void Click(string caption) => click = caption;

        // What the pointer is over now, null for nothing.
        public static void Point(GameObject target)
        {
            if (pointed == target) return;
            if (pointed != null) foreach (Component c in pointed.parts.ToArray()) World.Send(c, "OnMouseExit");
            pointed = target;
            if (target != null) foreach (Component c in target.parts.ToArray()) World.Send(c, "OnMouseEnter");
        }

        public static void Frames(int count, float seconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(seconds);
        }

        public static void Frame(float seconds = 1f / 60f)
        {
            Time.Advance(seconds);
            Input.Begin();
            var all = new List<MonoBehaviour>();
            foreach (GameObject g in World.objects.ToArray())
                foreach (Component c in g.parts) if (c is MonoBehaviour b) all.Add(b);
            foreach (MonoBehaviour b in all)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; World.Send(b, "Start"); }
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                if (message == "OnGUI") { Drawn.Clear(); GUI.enabled = true; Event.current = new Event { type = EventType.Repaint }; }
                foreach (MonoBehaviour b in all) if (b.started && b.isActiveAndEnabled) World.Send(b, message);
            }
            click = null;
            while (World.doomed.Count > 0)
            {
                Object[] going = World.doomed.ToArray();
                World.doomed.Clear();
                foreach (Object o in going) World.Kill(o);
            }
            Input.End();
        }

        // An empty engine, as a new process has it.
        public static void Reset()
        {
            foreach (GameObject g in World.objects.ToArray()) if (g.transform.parent == null) World.Kill(g);
            World.objects.Clear();
            World.doomed.Clear();
            Drawn.Clear();
            Heard.Clear();
            click = null;
            pointed = null;
            Input.held.Clear();
            Input.pressed.Clear();
            Input.End();
            Time.Advance(-Time.unscaledTime);
            Time.time = Time.realtimeSinceStartup = 0f;
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
