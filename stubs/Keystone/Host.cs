// A small replacement of the Keystone settings shelf: its window, which holds the registered mods.
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    public sealed class Host : MonoBehaviour
    {
        internal static Host live;
        internal readonly List<Mod> mods = new List<Mod>();
        static GUIStyle rich, small;

        // The live window, or null once it is destroyed.
        public static Host Instance { get { return live != null ? live : null; } }

        public bool Open { get; set; }

        public static GUIStyle Rich
        {
            get { return rich ?? (rich = new GUIStyle { richText = true, wordWrap = true }); }
        }

        public static GUIStyle Small
        {
            get { return small ?? (small = new GUIStyle { richText = true, wordWrap = true, fontSize = 11 }); }
        }

        private void OnGUI()
        {
            if (!Open) return;
            // A copy, as a page's Panel may register or close.
            foreach (Mod mod in mods.ToArray()) mod.Draw();
        }
    }
}
