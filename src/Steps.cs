using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
/// <summary>
/// What the floors sound like, and choosing it.
///
/// The steps and landings are the game's own recordings where they can be
/// read. Where they can't, a synthesised kit is used instead: noise, shaped
/// for each kind of surface, made once and played at whatever is under the
/// feet.
/// </summary>
internal static class Steps
{
    /// <summary>
    /// The order indexes Kinds and clips: Hard takes paved, Grating metal, Soft grass.
    /// </summary>
    public enum Floor
    {
        /// <summary>Plating, wood, asphalt and anything not recognised.</summary>
        Hard,
        /// <summary>Open gratings and catwalks.</summary>
        Grating,
        /// <summary>Terrain, grass, dirt, sand.</summary>
        Soft,
    }

    /// <summary>Sample rate of the synthesised kit.</summary>
    private const int Rate = 44100;
    /// <summary>Alternatives per kind (synthesised only — recordings choose within the bank below).</summary>
    private const int Takes = 4;
    /// <summary>One set per kind, made once.</summary>
    private static AudioClip[][] clips;
    /// <summary>
    /// Shared by all kinds, so the repeat check is against the last synthesised take on any floor.
    /// </summary>
    private static int last = -1;
    /// <summary>The game's own recordings' name prefixes for the three kinds.</summary>
    private static readonly string[] Kinds = { "step-paved-", "step-metal-", "step-grass-" };
    /// <summary>The recordings' names, per kind.</summary>
    private static List<string>[] recorded;
    /// <summary>The recordings' names for landings.</summary>
    private static List<string> landings;
    /// <summary>Set when reading the recordings failed; from then on only
    /// the synthesised kit is played.</summary>
    private static bool recordedGone;

    /// <summary>What's under the feet, by the name of the collider the ray
    /// meets, its object and its materials.</summary>
    public static Floor Under(Vector3 feet, Vector3 up, int mask)
    {
        RaycastHit hit;
        // The ray starts 0.3 m above the feet and reaches 0.9 m below them. Triggers are ignored,
        // and a miss counts as Hard.
        if (!Physics.Raycast(feet + up * 0.3f, -up, out hit, 1.2f, mask,
                              QueryTriggerInteraction.Ignore) || hit.collider == null)
            return Floor.Hard;

        string name = (hit.collider.name + " " + hit.collider.gameObject.name + " "
                     + (hit.collider.sharedMaterial != null ? hit.collider.sharedMaterial.name : "") + " "
                     + (hit.collider.GetComponent<Renderer>() is Renderer r
                       && r.sharedMaterial != null ? r.sharedMaterial.name : "")).ToLowerInvariant();
        // Grating is tested first, so a name holding both "grid" and "ground" is a grating.
        if (name.Contains("grat") || name.Contains("grid") || name.Contains("mesh")
            || name.Contains("catwalk") || name.Contains("walkway")) return Floor.Grating;
        if (name.Contains("grass") || name.Contains("terrain") || name.Contains("dirt")
            || name.Contains("sand") || name.Contains("ground")) return Floor.Soft;
        return Floor.Hard;
    }

    /// <summary>Plays one step or landing at the feet, by its kind.</summary>
    public static void Play(AudioSource s, Floor floor, bool run, float landing)
    {
        if (s == null || Hush.Paused) return;
        if (clips == null) Make();
        // Another of the kind, so the same thud doesn't come twice running.
        int pick = Random.Range(0, Takes);
        // The integer Range excludes its top, so pick is 0 to 3. A repeat moves on one, so 3
        // becomes 0.
        if (pick == last) pick = (pick + 1) % Takes;
        last = pick;
        // The game's own recording where there is one, the synthesised kit
        // everywhere else.
        AudioClip note = RecordedFor(floor, landing > 0.3f);
        // A landing over 0.3 asks for a landing recording. With nothing returned, the floor's
        // synthesised take plays.
        AudioClip now = note != null ? note : clips[(int)floor][pick];
        // The owner's own setting scales every step, recorded or made, and
        // 0.6 where it isn't there.
        float loud = Foot.steps != null ? Foot.steps.Value : 0.6f;
        // With the setting absent and the game's volume at 1, a running landing of 1 gives 0.6 ×
        // 1.3 × 2.5 = 1.95.
        loud *= GameSettings.AMBIENCE_VOLUME * (run ? 1.3f : 1f) *
                (1f + 1.5f * Mathf.Clamp01(landing));
        if (loud < 0.003f) return;                 // the slider says not to be heard
        // Recordings are pitched up a little; a synthesised landing is
        // pitched lower than a synthesised step.
        s.pitch = (note != null ? Random.Range(1.04f, 1.14f) : Random.Range(0.94f, 1.07f))
            * (landing > 0 && note == null ? 0.85f : 1f);
        // Volume is held at 1.
        s.PlayOneShot(now, Mathf.Min(1f, loud));
    }

    /// <summary>Which of the recordings the last step played, so it isn't the same one twice.</summary>
    private static int lastRecorded = -1;

    private const string Belongs = "OnFoot";

    /// <summary>
    /// The start-of-level call — lists the game's own footfall recordings
    /// and starts reading them, once, before the first step.
    /// </summary>
    public static void AskAhead()
    {
        // Once the lists exist they are never rebuilt, even if they came back empty.
        if (recordedGone || recorded != null) return;
        // Only the listing and starting the reads matter here; the clip is discarded. Any
        // exception switches recordings off from then on.
        try { Read(Floor.Hard, false); }
        catch (System.Exception) { recordedGone = true; }
    }

    /// <summary>
    /// One alternative of the game's own recordings for the floor's kind;
    /// null where none are known or ready, which is when the caller falls
    /// back to the synthesised step.
    /// </summary>
    private static AudioClip RecordedFor(Floor floor, bool landing)
    {
        if (recordedGone) return null;
        try { return Read(floor, landing); }
        catch (System.Exception) { recordedGone = true; return null; }
    }

    private static AudioClip Read(Floor floor, bool landing)
    {
        if (recorded == null)
        {
            recorded = new List<string>[Kinds.Length];
            for (int k = 0; k < Kinds.Length; k++) recorded[k] = new List<string>();
            landings = new List<string>();
            foreach (string name in Keystone.Sounds.Names(Belongs))
            {
                for (int k = 0; k < Kinds.Length; k++)
                    if (name.StartsWith(Kinds[k])) recorded[k].Add(name);
                if (name.StartsWith("land-")) landings.Add(name);
                // The empty callback only starts each read; clips are fetched later through Ready.
                Keystone.Sounds.Get(Belongs, name, _ => { });     // start the reads off
            }
        }
        // Landings use the floor's own steps when none were listed.
        List<string> kind = (landing && landings.Count > 0) ? landings : recorded[(int)floor];
        if (kind.Count == 0) return null;
        int take = Random.Range(0, kind.Count);
        // Shared across kinds and landings. With a single recording it repeats.
        if (take == lastRecorded && kind.Count > 1) take = (take + 1) % kind.Count;
        lastRecorded = take;
        // A null here sends the caller to the synthesised kit.
        return Keystone.Sounds.Ready(Belongs, kind[take]);
    }

    /// <summary>Four takes of each of the three kinds.</summary>
    private static void Make()
    {
        clips = new AudioClip[Kinds.Length][];
        // A fixed seed makes the kit the same every session. The takes draw from it in turn, Hard,
        // Grating, then Soft, so reordering changes them all.
        System.Random luck = new System.Random(5150);
        for (int k = 0; k < Kinds.Length; k++)
        {
            clips[k] = new AudioClip[Takes];
            for (int i = 0; i < Takes; i++) clips[k][i] = One((Floor)k, luck);
        }
    }

    private static AudioClip One(Floor floor, System.Random luck)
    {
        float Rnd() { return (float)luck.NextDouble(); }

        // A decaying body tone and a burst of noise on top, for heel then
        // toe, low-passed. Grass is soft; a grating is long and rings.
        float length = floor == Floor.Soft ? 0.25f : floor == Floor.Grating ? 0.45f : 0.18f;
        // At 44100 Hz this is 7938 samples for Hard, 11025 for Soft and 19845 for Grating.
        int n = (int)(length * Rate);
        float[] wave = new float[n];
        float a = 0, b = 0, state = 0, prev = 0;
        // The toe lands 30 to 60 ms after the heel.
        float time = 0.03f + 0.03f * Rnd();                                 // heel, then toe
        // The body tone is 90–130 Hz on soft ground and 160–240 Hz elsewhere.
        float tone = floor == Floor.Soft ? 90 + 40 * Rnd() : 160 + 80 * Rnd();
        float ring = 900 + 900 * Rnd();
        // The second ring is 1.41 to 1.61 times the first, which itself lies between 900 and 1800
        // Hz.
        float ring2 = ring * (1.41f + 0.2f * Rnd());
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // One noise value per sample, shared by heel, toe and every layer.
            float noise = Rnd() * 2 - 1;
            float v = 0;
            for (int hit = 0; hit < 2; hit++)
            {
                float at = hit == 0 ? 0 : time;
                float s = t - at;
                if (s < 0) continue;
                // The heel is weighted 0.6 and the toe at full.
                float weight = hit == 0 ? 0.6f : 1f;
                v += weight * Mathf.Sin(2 * Mathf.PI * tone * s)
                    * Mathf.Exp(-s / (floor == Floor.Soft ? 0.03f : 0.018f));
                v += weight * noise * Mathf.Exp(-s / (floor == Floor.Soft ? 0.004f : 0.0025f))
                    * (floor == Floor.Soft ? 0.25f : 0.7f);
                if (floor == Floor.Grating)
                {
                    // The two rings a grating gives, and its rattle.
                    v += weight * 0.35f * (Mathf.Sin(2 * Mathf.PI * ring * s)
                         + 0.6f * Mathf.Sin(2 * Mathf.PI * ring2 * s)) * Mathf.Exp(-s / 0.12f);
                    v += weight * 0.2f * noise * Mathf.Exp(-s / 0.05f)
                         * (0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 31 * s));
                }
                if (floor == Floor.Soft) v += weight * 0.35f * noise * Mathf.Exp(-s / 0.06f);
            }
            // Low-pass it twice.
            float cut = floor == Floor.Soft ? 0.25f : floor == Floor.Grating ? 0.75f : 0.5f;
            // Each pole moves a fraction cut towards its input, and a smaller cut is darker, so
            // soft ground is the dullest.
            a += cut * (v - a);
            b += cut * (a - b);
            // And take the DC off it, or the clip starts and ends on a step.
            state = 0.993f * (state + b - prev);
            prev = b;
            wave[i] = state;
        }
        // Peak and fade.
        float peak = 1e-6f;
        // Peak starts at 1e-6 so a silent wave is never divided by zero.
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(wave[i]));
        for (int i = 0; i < n; i++)
            wave[i] = wave[i] / peak * 0.8f * (i > n - 200 ? (n - i) / 200f : 1f);
        AudioClip clip = AudioClip.Create("On Foot step " + floor, n, 1, Rate, false);
        clip.SetData(wave, 0);
        return clip;
    }
}
}
