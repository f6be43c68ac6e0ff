// A plain stand-in for Unity's legacy animation: named states with weights and times, and no
// bones moved.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public class AnimationClip : Object
    {
        /// <summary>A second: the stand-in has no curves to measure.</summary>
        public float length => 1f;
    }

    public class AnimationState
    {
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public WrapMode wrapMode { get; set; }
        public int layer { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length { get { return clip != null ? clip.length : 0f; } }
        public float normalizedTime
        {
            // With every clip one second long here, normalizedTime equals time whenever a clip is
            // set, whereas Unity divides time by the clip's real length.
            get { return length > 0f ? time / length : 0f; }
            set { time = value * length; }
        }
        internal AnimationState Copy() { return (AnimationState)MemberwiseClone(); }
    }

    public class Animation : Behaviour
    {
        private List<AnimationState> states = new List<AnimationState>();

        public AnimationState this[string name]
        {
            get { return states.Find(s => s.name == name); }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = clip });
        }

        /// <summary>Plays that state alone in its layer, as PlayMode.StopSameLayer does.</summary>
        public bool Play(string animation)
        {
            AnimationState play = this[animation];
            if (play == null) return false;
            foreach (AnimationState s in states)
                if (s != play && s.layer == play.layer) { s.enabled = false; s.weight = 0f; s.time = 0f; }
            play.enabled = true;
            play.weight = 1f;
            return true;
        }

        // No bones are moved here.
        public void Sample() { }

        protected internal override void Cloned(Func<Object, Object> map)
        {
            base.Cloned(map);
            states = states.ConvertAll(s => s.Copy());
        }
    }
}
