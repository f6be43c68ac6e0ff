// A plain stand-in for Unity's audio: clips are sample data, and a source's one-shots are
// written down in Player.Heard and keep it playing for the clip's length.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        private float[] data;
        private AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        /// <summary>
        /// The stream flag is ignored in this stub, and every sample is held in one array, whereas
        /// in Unity it chooses a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float until, left;
        private bool paused;
        /// <summary>
        /// spatialBlend and dopplerLevel are only stored in this stub, whereas Unity uses them to
        /// place the sound in space and to shift its pitch with motion.
        /// </summary>
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public bool isPlaying { get { return !paused && Time.unscaledTime < until; } }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            Player.Heard.Add(new KeyValuePair<AudioClip, float>(clip, volumeScale * volume));
            float end = clip.length / Mathf.Abs(pitch);
            if (paused) left = Mathf.Max(left, end);
            else until = Mathf.Max(until, Time.unscaledTime + end);
        }

        public void Pause()
        {
            if (paused) return;
            left = Mathf.Max(0f, until - Time.unscaledTime);
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            until = Time.unscaledTime + left;
            paused = false;
        }
    }
}
