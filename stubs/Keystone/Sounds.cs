// A small replacement of the Keystone settings shelf: the sounds a mod ships in GameData/<owner>/Sounds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Keystone
{
    public static class Sounds
    {
        static readonly Dictionary<string, AudioClip> read = new Dictionary<string, AudioClip>();

        static string PathOf(string owner, string name)
        {
            return Path.Combine(KSPUtil.ApplicationRootPath, "GameData", owner, "Sounds", name + ".wav");
        }

        // The .wav files' names, without the extension; none when there is no folder.
        public static IEnumerable<string> Names(string owner)
        {
            string dir = Path.GetDirectoryName(PathOf(owner, "x"));
            if (!Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir)
                .Where(f => string.Equals(Path.GetExtension(f), ".wav", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        // Reads the clip (at once, here), then hands it on; null when it cannot be read.
        public static void Get(string owner, string name, Action<AudioClip> done)
        {
            AudioClip clip = Ready(owner, name);
            if (clip == null)
            {
                string path = PathOf(owner, name);
                try { read[path] = clip = Wav(path, name); }
                catch (Exception e) { Kit.Log("Keystone", "could not read " + path + ": " + e.Message); }
            }
            done?.Invoke(clip);
        }

        // The clip once read, else null.
        public static AudioClip Ready(string owner, string name)
        {
            AudioClip clip;
            return read.TryGetValue(PathOf(owner, name), out clip) && clip != null ? clip : null;
        }

        // A plain PCM 16-bit WAV: its format chunk, then its data chunk.
        static AudioClip Wav(string path, string name)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                string riff = Tag(r);
                r.ReadInt32();
                if (riff != "RIFF" || Tag(r) != "WAVE") throw new InvalidDataException("no WAV");
                int format = 0, channels = 0, rate = 0, bits = 0;
                while (true)
                {
                    string id = Tag(r);
                    int size = r.ReadInt32();
                    if (id == "data")
                    {
                        if (format != 1 || bits != 16 || channels < 1) throw new InvalidDataException("not 16-bit PCM");
                        byte[] b = r.ReadBytes(size);
                        var data = new float[b.Length / 2 / channels * channels];
                        if (data.Length == 0) throw new InvalidDataException("no samples");
                        for (int i = 0; i < data.Length; i++) data[i] = (short)(b[2 * i] | b[2 * i + 1] << 8) / 32768f;
                        AudioClip clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
                        clip.SetData(data, 0);
                        return clip;
                    }
                    byte[] chunk = r.ReadBytes(size + (size & 1));
                    if (id == "fmt " && chunk.Length >= 16)
                    {
                        format = chunk[0] | chunk[1] << 8;
                        channels = chunk[2] | chunk[3] << 8;
                        rate = BitConverter.ToInt32(chunk, 4);
                        bits = chunk[14] | chunk[15] << 8;
                    }
                }
            }
        }

        static string Tag(BinaryReader r)
        {
            byte[] b = r.ReadBytes(4);
            if (b.Length < 4) throw new EndOfStreamException();
            return Encoding.ASCII.GetString(b);
        }
    }
}
