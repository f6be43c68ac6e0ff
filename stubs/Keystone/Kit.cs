// A small replacement of the Keystone settings shelf: mods register a page of settings on it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        // A mod registered again under its name replaces the old one. The mods are held by the
        // shelf's window, so an emptied engine leaves an empty shelf.
        public static Mod Register(string name, string version, string description)
        {
            Host host = Host.Instance;
            if (host == null)
            {
                var go = new GameObject("Keystone");
                host = Host.live = go.AddComponent<Host>();
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
            var mod = new Mod(name, version);
            host.mods.RemoveAll(m => m.name == name);
            host.mods.Add(mod);
            return mod;
        }

        public static Mod Find(string name)
        {
            Host host = Host.Instance;
            return host == null ? null : host.mods.Find(m => m.name == name);
        }

        public static void Log(string who, string text)
        {
            Debug.Log("[" + who + "] " + text);
        }
    }

    // One mod's page: its settings, in order, and the keys it uses.
    public sealed class Mod
    {
        internal readonly string name, version;
        readonly List<Func<string>> rows = new List<Func<string>>();
        readonly List<string> keys = new List<string>();
        bool advanced;

        internal Mod(string name, string version) { this.name = name; this.version = version; }

        public Action Panel { get; set; }

        public void Heading(string text) { rows.Add(() => text); }

        public Slider Slider(string id, string label, float value, float min, float max, string unit, int decimals, string tip)
        {
            var s = new Slider(min, max) { Value = value };
            string more = Tag();
            rows.Add(() => label + ": " + s.Value.ToString("F" + Math.Max(0, decimals), System.Globalization.CultureInfo.InvariantCulture) + unit + more);
            return s;
        }

        public Toggle Toggle(string id, string label, bool value, string tip)
        {
            var t = new Toggle { Value = value };
            string more = Tag();
            rows.Add(() => label + ": " + (t.Value ? "on" : "off") + more);
            return t;
        }

        public void Uses(KeyCode key, bool modifier, string what)
        {
            keys.Add((modifier ? "Alt-" : "") + key + ": " + what);
        }

        public void Advanced() { advanced = true; }
        public void Simple() { advanced = false; }

        string Tag() { return advanced ? " (advanced)" : ""; }

        // The page: title, headings and settings, keys, then the mod's own rows.
        internal void Draw()
        {
            GUILayout.Label(name + " " + version, Host.Rich);
            foreach (Func<string> row in rows) GUILayout.Label(row(), Host.Small);
            foreach (string key in keys) GUILayout.Label(key, Host.Small);
            try { Panel?.Invoke(); }
            catch (Exception e) { Kit.Log("Keystone", name + "'s panel: " + e); }
        }
    }

    public sealed class Slider
    {
        readonly float min, max;
        float value;

        internal Slider(float min, float max) { this.min = min; this.max = max; }

        public float Value
        {
            get { return value; }
            set { this.value = Math.Max(min, Math.Min(max, value)); }
        }

        public static explicit operator float(Slider s) { return s.Value; }
    }

    public sealed class Toggle
    {
        public bool Value { get; set; }
    }
}
