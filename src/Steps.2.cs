using KSP.UI.Screens;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace OnFoot.Older
{
    /// <summary>
    /// The sound of walking: footsteps made here out of filtered noise, a few
    /// takes for each kind of floor.
    /// </summary>
    internal static class Steps
    {
        public enum Floor { Hard, Grating, Soft }

        const int Rate = 44100;
        const int Takes = 4;                    // A few is enough that the stride is not one noise on a loop
        static AudioClip[][] clips;             // [floor][take]
        static int last = -1;

        /// <summary>The floor under these feet, read off the names of what the ray
        /// hits. A miss is the hard floor.</summary>
        public static Floor Under(Vector3 feet, Vector3 up, int mask)
        {
            // The ray starts 0.3 above the feet and reaches 1.2, so it finds a floor up to 0.9
            // below them; triggers are ignored, so a trigger volume never decides the floor.
            if (Physics.Raycast(feet + up * 0.3f, -up, out RaycastHit hit, 1.2f, mask,
                                QueryTriggerInteraction.Ignore) && hit.collider != null)
            {
                // Collider, object and both material names are joined into one lowercase string,
                // so a keyword in any of them counts.
                string name = (hit.collider.name + " " + hit.collider.gameObject.name + " "
                             + (hit.collider.sharedMaterial != null ? hit.collider.sharedMaterial.name : "") + " "
                             + (hit.collider.GetComponent<Renderer>() is Renderer r && r.sharedMaterial != null
                                    ? r.sharedMaterial.name : "")).ToLowerInvariant();

                // Gratings are tested before soft ground, so a name holding both kinds of word
                // plays as a grating.
                if (name.Contains("grat") || name.Contains("grid") || name.Contains("mesh")
                 || name.Contains("catwalk") || name.Contains("walkway")) return Floor.Grating;
                if (name.Contains("grass") || name.Contains("terrain") || name.Contains("dirt")
                 || name.Contains("sand") || name.Contains("ground"))      return Floor.Soft;
            }
            return Floor.Hard;
        }

        /// <summary>Plays one step on the given source, with a little pitch jitter.
        /// 'landing' is how hard the hit was, 0 for a footfall and up to 1, and it is
        /// played heavier and a touch lower.</summary>
        public static void Play(AudioSource src, Floor floor, bool run, float landing)
        {
            if (src == null) return;
            if (clips == null) Make();

            // Random.Range with ints leaves out the top, so take is 0 to Takes-1.
            int take = UnityEngine.Random.Range(0, Takes);
            // Stepping on by one keeps the take in range and never repeats the previous one; with
            // Takes at 1 it would always give 0.
            if (take == last) take = (take + 1) % Takes;     // every step not the same twice over
            last = take;

            AudioClip clip = clips[(int)floor][take];
            // A full landing multiplies the level by 2.5 and a run by 1.3, so 0.6 times ambience,
            // running and landing hard, comes to 1.95 times ambience before the cap below.
            float level = (Foot.steps != null ? Foot.steps.Value : .6f) * GameSettings.AMBIENCE_VOLUME
                        * (run ? 1.3f : 1f)
                        * (1f + 1.5f * Mathf.Clamp01(landing));
            // Steps too quiet to hear are skipped rather than played.
            if (level < .003f) return;
            // A pitch a little either side, and for a landing a fraction below that again
	    src.pitch = UnityEngine.Random.Range(.94f, 1.07f) * (landing > 0f ? .85f : 1f);
            // The volume is capped at 1 because the product above can pass it.
            src.PlayOneShot(clip, Mathf.Min(1f, level));
        }

        static void Make()
        {
            clips = new AudioClip[3][];
            // A fixed seed makes the same takes every run, so the step sounds never change between
            // sessions.
            var luck = new System.Random(5150);
            // The bound 3 is the number of Floor values, and the index is cast back to Floor, so
            // the enum's order picks the row.
            for (int f = 0; f < 3; f++)
            {
                clips[f] = new AudioClip[Takes];
                for (int t = 0; t < Takes; t++) clips[f][t] = One((Floor)f, luck);
            }
        }

        /// <summary>One step of noise: a heel-strike transient, and for the gratings the grid's
        /// own ring, put through a two-pole lowpass.</summary>
        static AudioClip One(Floor floor, System.Random luck)
        {
            float Rnd() { return (float)luck.NextDouble(); }

            // At 44100 per second the hard step is 7938 samples, the soft 11025 and the grating
            // 19845.
            float seconds = floor == Floor.Soft ? .25f : floor == Floor.Grating ? .45f : .18f;
            int n = (int)(seconds * Rate);
            var v = new float[n];

            float y1 = 0, y2 = 0, pb = 0, prevLp = 0;
            float heel    = .03f + .03f * Rnd();                                // second strike of a heel-first touch
            float f0      = floor == Floor.Soft ? 90 + 40 * Rnd() : 160 + 80 * Rnd();
            float ring    = 900 + 900 * Rnd();                                  // the grid's own tone
            float ringB   = ring * (1.41f + .2f * Rnd());                       // an inharmonic partial, as anything struck

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float white = Rnd() * 2 - 1;

                float drive = 0;
                for (int k = 0; k < 2; k++)
                {
                    // The first strike starts at 0 and the second at 'heel', 30 to 60 ms later.
                    float start = k == 0 ? 0 : heel;
                    float u = t - start;
                    // Before its start a strike adds nothing.
                    if (u < 0) continue;
                    float heft = k == 0 ? .6f : 1f;                             // the first strike is the softer of the two
                    drive += heft * Mathf.Sin(2 * Mathf.PI * f0 * u) * Mathf.Exp(-u / (floor == Floor.Soft ? .03f : .018f));
                    drive += heft * white * Mathf.Exp(-u / (floor == Floor.Soft ? .004f : .0025f))
                               * (floor == Floor.Soft ? .25f : .7f);            // the grip of the sole against it
                    if (floor == Floor.Grating)
                    {
                        drive += heft * .35f * (Mathf.Sin(2 * Mathf.PI * ring * u)
                                              + .6f * Mathf.Sin(2 * Mathf.PI * ringB * u)) * Mathf.Exp(-u / .12f);
                        // The 31 Hz sine sets the loudness of the rattle's noise, so it swells and
                        // fades as it decays.
                        drive += heft * .2f * white * Mathf.Exp(-u / .05f)
                               * (.5f + .5f * Mathf.Sin(2 * Mathf.PI * 31 * u));
                    }
                    if (floor == Floor.Soft)
                        drive += heft * .35f * white * Mathf.Exp(-u / .06f);    // scuff of grit
                }

                // Two-pole lowpass, driven by the impulse train
                float cut = floor == Floor.Soft ? .25f : floor == Floor.Grating ? .75f : .5f;
                // Two one-pole stages in a row make the two-pole lowpass; a larger 'cut' lets more
                // of the high end through.
                y1 += cut * (drive - y1);
                y2 += cut * (y1 - y2);

                // A one-pole highpass with 0.993 feedback takes out the steady offset the lowpass
                // leaves.
                pb = .993f * (pb + y2 - prevLp);
                prevLp = y2;
                v[i] = pb;
            }

            // Starting the peak above zero keeps the division below finite on an all-silent
            // buffer.
            float peak = 1e-6f;
            for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(v[i]));
            const float Amplitude = .8f;
            // Normalised, with a short fade over the last 200 samples
            for (int i = 0; i < n; i++) v[i] = v[i] / peak * Amplitude * (i > n - 200 ? (n - i) / 200f : 1f);

            // Mono, not streamed, so SetData can fill it at once.
            var clip = AudioClip.Create("On Foot step " + floor, n, 1, Rate, false);
            clip.SetData(v, 0);
            return clip;
        }
    }
}
