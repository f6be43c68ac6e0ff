using System;
using Keystone;
using UnityEngine;

namespace OnFoot
{
    public sealed class Walk : MonoBehaviour
    {
        // The body, a capsule the height of a man
        public const float Radius = 0.25f;
        public const float Height = 1.0f;

        const float Step = 0.30f;
        const float Rung = 0.30f;

        const float Slope = 50f;

        const float Jump = 0.5f;

        const float Ease = 0.7f;
        const float EaseOut = 0.45f;

        Place place;
        CharacterController body;

        float heading;
        float pitch;
        Vector3 going;        // metres a second, along the ground
        float rising;
        bool grounded = true;
        float stride;
        float bobbing;
        float dip = 0f;
        /// <summary>
        /// Starting the dip far in the past means no sag plays until a real landing.
        /// </summary>
        float dipAt = -10f;
        float running;

        bool paused;
        float settled;        // Mouse look waits until this time after the pause ends
        float clock;          // Seconds since you set off, counted by the simulation rather than the camera
        float began;
        float ending = -1f;

        Vector3 fromEye;
        Vector3 leaveEye;
        Quaternion fromLook;
        Quaternion leaveLook;
        float fromFov;
        float leaveFov;

        Vector3 lastFeet;
        float lowest;
        bool finished;

        AudioSource feetSound;
        int footfalls;
        Steps.Floor floorNow;
        /// <summary>
        /// A time far in the past makes the first footfall look up the floor.
        /// </summary>
        float floorLooked = -10f;

        Collider ladder;
        float climbed;
        float ladderLooked = -10f;

        Body own;

        string readout = "";

        public string Readout => readout;
        public Place Place => place;

        public static Walk Start(Place place)
        {
            place.Begin();

            if (!place.Start(out Vector3 at, out float facing, out float tilt))
                throw new InvalidOperationException("there is no room to stand anywhere near");

            var go = new GameObject("On Foot: walker");

            // The body goes on a layer that collides with everything the place counts as solid
            go.layer = BodyLayer(place.Solid);
            go.transform.position = at;

            var body = go.AddComponent<CharacterController>();
            body.radius      = Radius;
            body.height      = Height;
            body.center      = new Vector3(0f, Height / 2f, 0f);
            body.stepOffset  = Foot.Of(Foot.stepUp, Step);
            body.slopeLimit  = Foot.Of(Foot.slope, Slope);
            body.skinWidth   = 0.03f;
            body.minMoveDistance = 0f; // Under 1 mm a frame the body will not move, so a slow stroll is refused outright

            var walk = go.AddComponent<Walk>();
            walk.place = place;
            walk.body = body;
            Crowd.Join(go, go.transform);

            walk.feetSound = go.AddComponent<AudioSource>();
            walk.feetSound.spatialBlend = 0f;
            walk.feetSound.playOnAwake = false;
            walk.feetSound.dopplerLevel = 0f;
            Hush.Add(walk.feetSound);

            walk.heading = facing;
            walk.pitch   = tilt;
            walk.began   = 0f;
            // Mouse look waits a quarter second before it starts.
            walk.settled = 0.25f;
            place.Was(out walk.fromEye, out walk.fromLook, out walk.fromFov);
            walk.lastFeet = at;
            walk.lowest = at.y - 250f;

            walk.own = Body.Make(go.transform);

            Kit.Log(Foot.Name, "set off at " + at.ToString("F2") + " facing " + facing.ToString("F0") + "°, the body on layer " + go.layer + "; " + place.About);
            return walk;
        }

        // The first of these layers that collides with every layer the place counts as solid
        static int BodyLayer(int solid)
        {
            // Layers are tried in this order. If none collides with all the solid layers, layer 0
            // is used.
            foreach (int layer in new int[] { 17, 19, 16, 2, 1 })
            {
                bool clear = true;
                // Any solid layer this one ignores rules it out.
                for (int bit = 0; bit < 32; bit++)
                    if ((solid & (1 << bit)) != 0 && Physics.GetIgnoreLayerCollision(layer, bit))
                    {
                        clear = false;
                        break;
                    }
                if (clear) return layer;
            }
            return 0;
        }

        // Called by ourselves if the game is left without telling us, such as quitting to the menu
        public void Finish(bool now = false)
        {
            if (finished) return;

            // The first ordinary call only starts the ease back; the later call with now set does
            // the teardown.
            if (!now && place != null && place.Still && ending < 0f)
            {
                ending = clock; // The camera is eased back first, and the walk finishes when that is done
                return;
            }

            finished = true; // First, so ending the place cannot send us round again
            try { place?.End(); } catch (Exception e) { Kit.Log(Foot.Name, "putting things back: " + e); }
            if (Foot.Current == this) Foot.Current = null;
            // Unity's comparison also treats a destroyed object as null, so this is skipped during
            // OnDestroy's own call.
            if (this != null && gameObject != null) Destroy(gameObject);
        }

        public bool Ending => ending >= 0f;

        void OnDestroy()
        {
            if (!finished) Finish(true); // If we are going, nothing is left to animate
        }

        void Update()
        {
            if (finished) return;
            if (place == null || !place.Still)
            {
                Finish(true);
                return;
            }

            // A capture framerate gives a fixed step so recorded frames move evenly. Otherwise
            // unscaled time keeps the walk going while game time is slowed or stopped. The clamp
            // caps a hitch at 0.1 s of motion, so one long frame cannot fling the body through a
            // wall.
            float dt = Time.captureFramerate > 0
                ? 1f / Time.captureFramerate
                : Mathf.Clamp(Time.unscaledDeltaTime > 0f ? Time.unscaledDeltaTime : Time.deltaTime, 0f, 0.1f);

            clock += dt;
            if (ending >= 0f) return; // The body stays put while the camera comes away

            // The walk pauses while the host's window is open. The body still falls and settles,
            // but there is no input.
            bool stopped = Host.Instance != null && Host.Instance.Open;
            if (stopped != paused)
            {
                paused = stopped;
                place.Pointer(!paused);   // Letting go of the cursor is what lets you click the menu and window buttons
                settled = clock + 0.15f;  // and there may be a length of mouse to bring back when you are
            }

            if (!paused && clock > settled)
            {
                float scale = 2.5f * Foot.look.Value;
                heading += Input.GetAxisRaw("Mouse X") * scale;
                pitch   += Input.GetAxisRaw("Mouse Y") * scale * (Foot.invert.Value ? 1f : -1f);
                heading = Mathf.Repeat(heading, 360f);
                pitch   = Mathf.Clamp(pitch, -85f, 85f);
            }

            Driven drive = paused ? default(Driven) : Drive();

            Vector3 up = place.Up;
            Quaternion facingUp = Quaternion.AngleAxis(heading, up);
            Vector3 wish = facingUp * new Vector3(drive.Across, 0f, drive.Along);
            // Pressing forward and sideways together gives (1, 1), of length 1.41. Normalising
            // brings it to 0.71 each, so a diagonal is no faster than straight.
            if (wish.sqrMagnitude > 1f) wish.Normalize();

            float pace = drive.Run ? Foot.run.Value : Foot.walk.Value;
            float rate = grounded ? 12f : 1.2f; // What little you have in hand is given up while in the air
            // Exponential easing toward the wished velocity does not depend on frame rate. At rate
            // 12 and 60 fps each frame closes 1 - e^-0.2, about 18% of the gap; in the air, at
            // rate 1.2, it closes about 2%.
            going = Vector3.Lerp(going, wish * pace, 1f - Mathf.Exp(-rate * dt));

            // Looked for while pressing forward into it, a few times a second
            if (ladder == null && !paused && drive.Along > 0.5f && clock - ladderLooked > 0.1f)
            {
                ladderLooked = clock;
                ladder = LadderAhead(facingUp * Vector3.forward, up);
                if (ladder != null) climbed = 0f;
            }

            if (ladder != null && Climb(drive, dt, up))
            {
                going = Vector3.zero;
                grounded = false;
                // On a ladder there is no bob or running blend.
                own?.Pose(body.transform.position, up, heading, going, stride, 0f, 0f, false, climbing: true, Foot.eye.Value, dt);
                Say();
                return;
            }

            if (grounded)
            {
                // A small steady push down keeps the body on the ground
                rising = -2f;
                // Launch speed is sqrt(2gh) for a 0.5 m rise: under 9.81 m/s² that is about 3.13
                // m/s.
                if (drive.Jump) rising = Mathf.Sqrt(Foot.Of(Foot.jump, Jump) * place.Gravity * 2f);
            }
            else
            {
                // Falls are capped at 40 m/s.
                rising = Mathf.Max(rising - place.Gravity * dt, -40f);
            }

            float before = rising;
            CollisionFlags flags = body.Move((going + up * rising) * dt);

            bool wasGrounded = grounded;
            // Grounded on what the sweep found, or on what the controller says while not rising
            grounded = (flags & CollisionFlags.Below) != 0 || (body.isGrounded && rising <= 0f);

            // Struck your head on an overhang: bring it straight down
            if ((flags & CollisionFlags.Above) != 0 && rising > 0f) rising = 0f;

            // Landing after a fall is a thud, and the dip in the eye is what that reads as. Its depth
            // follows the speed of the fall.
            if (grounded && !wasGrounded && before < -2.5f)
            {
                // Depth is 0.018 per m/s of fall: a 5 m/s landing dips 0.09, and the 0.16 cap is
                // reached near 8.9 m/s. Only falls faster than 2.5 m/s count, so the steady -2
                // push never triggers it.
                dip = Mathf.Min(0.16f, -before * 0.018f);
                dipAt = clock;
                // Volume follows fall speed and is full at 8 m/s or more.
                Steps.Play(feetSound, Steps.Under(body.transform.position, place.Up, place.Solid), false, Mathf.Clamp01(-before / 8f));
            }

            // Whatever fall speed is left after touching down is dropped back to the steady push,
            // so the next step off an edge starts from rest.
            if (grounded && rising < -2f) rising = -2f;

            Vector3 feet = body.transform.position;
            Vector3 along = feet - lastFeet;
            along -= up * Vector3.Dot(along, up);
            lastFeet = feet;

            float ground = along.magnitude;
            float footstep = drive.Run ? 0.95f : 0.55f;
            // Each footstep's length over the ground adds π to the stride, so a footfall sounds every
            // 0.55 m walking and every 0.95 m running. Only horizontal travel counts; the 0.5 mm
            // floor ignores jitter against walls.
            if (grounded && ground > 0.0005f) stride += (ground / footstep) * Mathf.PI;

            // This counts whole half-turns of the stride, so it changes exactly once per footfall.
            int footfall = Mathf.FloorToInt(stride / Mathf.PI);
            if (footfall != footfalls)
            {
                footfalls = footfall;
                if (grounded)
                {
                    // The floor under the feet is looked up again at most every quarter second
                    if (clock - floorLooked > 0.25f)
                    {
                        floorNow = Steps.Under(feet, up, place.Solid);
                        floorLooked = clock;
                    }
                    Steps.Play(feetSound, floorNow, drive.Run, 0f);
                }
            }

            // How much you are on your feet: the bob fades with it
            float wanted = grounded ? Mathf.Clamp01(going.magnitude / Mathf.Max(0.1f, Foot.walk.Value)) : 0f;
            bobbing = Mathf.Lerp(bobbing, wanted, 1f - Mathf.Exp(-6f * dt));
            // In the air the running blend keeps its value, so a jump does not change the gait of
            // the bob.
            running = Mathf.Lerp(running, drive.Run && grounded ? 1f : (grounded ? 0f : running), 1f - Mathf.Exp(-5f * dt));
            own?.Pose(feet, up, heading, going, stride, bobbing, running, grounded, climbing: false, Foot.eye.Value, dt);

            // Put back at a starting point if the body falls far below where it set off
            if (feet.y < lowest && place.Start(out Vector3 again, out _, out _))
            {
                // The controller is switched off for the jump back. While it is enabled it can
                // keep its own idea of position and undo the transform write.
                body.enabled = false;
                body.transform.position = again;
                body.enabled = true;
                going = Vector3.zero;
                rising = 0f;
                lastFeet = again;
            }

            Say();
        }

        void Say()
        {
            readout = (ladder != null ? "On a ladder: forward climbs, back goes down, jump lets go. " : "Pace " + going.magnitude.ToString("F1") + " m/s" + (grounded ? "" : ", in the air") + ". ")
                + Foot.KeyName + " or Esc stops, and the game's camera comes back where it was.";
        }

        // Ladders are found by a capsule around the body, among colliders tagged "Ladder"
        static readonly Collider[] near = new Collider[32];

        Collider LadderAhead(Vector3 ahead, Vector3 up)
        {
            Vector3 where = body.transform.position;
            // The capsule runs from 0.25 m to 0.75 m above the feet, with radius 0.6. It tests
            // every layer and includes triggers. Hits past the 32-slot buffer are not seen.
            int hit = Physics.OverlapCapsuleNonAlloc(where + up * Radius, where + up * 0.75f, 0.6f, near, -1, QueryTriggerInteraction.Collide);
            Collider best = null;
            float bestGap = float.MaxValue;
            for (int i = 0; i < hit; i++)
            {
                Collider c = near[i];
                if (c == null || !c.enabled || !c.CompareTag("Ladder")) continue;

                Vector3 from = c.ClosestPoint(where + up * 0.5f) - where;
                from -= up * Vector3.Dot(from, up);
                float gap = from.magnitude;

                // The nearest ladder that is roughly ahead, or one we are already touching
                if (gap > 0.001f && Vector3.Dot(from / gap, ahead) < 0.34f) continue;
                if (gap < bestGap) { bestGap = gap; best = c; }
            }
            return best;
        }

        // The ladder is asked about every frame for the whole length of it, so this allocates nothing.
        // Returns false once we have come off it, so the caller can resume.
        bool Climb(Driven drive, float dt, Vector3 up)
        {
            if (ladder == null || !ladder.enabled || !ladder.gameObject.activeInHierarchy || drive.Jump)
            {
                ladder = null;
                return false;
            }

            Vector3 here = body.transform.position;
            Bounds box = ladder.bounds;
            // This is the box projected onto up: the centre's height plus the sum of |extent × up|
            // on each axis. The bottom mirrors it about the centre.
            float top = Vector3.Dot(box.center, up) + Mathf.Abs(box.extents.x * up.x) + Mathf.Abs(box.extents.y * up.y) + Mathf.Abs(box.extents.z * up.z);
            float bottom = 2f * Vector3.Dot(box.center, up) - top;
            float at = Vector3.Dot(here, up);

            // Going down and already at the bottom: nothing is there to hold us on, so we step off
            float vertical = drive.Along * (drive.Run ? 1.2f : 0.7f);
            if (vertical < 0f && at <= bottom + 0.05f) { ladder = null; return false; }

            // Held a fixed distance from the rail, nudged in or out toward it
            Vector3 origin = here + up * 0.5f;
            Vector3 rail = ladder.ClosestPoint(origin);
            Vector3 flat = origin - rail;
            flat -= up * Vector3.Dot(flat, up);
            float gap = flat.magnitude;
            // With no horizontal gap to the rail, "inward" falls back to straight behind the
            // facing direction.
            Vector3 inward = gap > 0.001f ? flat / gap : -(Quaternion.AngleAxis(heading, up) * Vector3.forward);

            if (vertical > 0f && at >= top - 0.15f)
            {
                // Over the top the body is carried up and forward onto whatever is there
                body.Move(up * 0.35f - inward * 0.55f);
                ladder = null;
                rising = 0f;
                lastFeet = body.transform.position;
                return false;
            }

            // The body is held 0.35 m from the rail. It closes up to 8× dt of the error each
            // frame, and at most all of it.
            Vector3 pull = inward * (0.35f - gap);
            body.Move(up * (vertical * dt) + pull * Mathf.Min(1f, 8f * dt));

            // A rung sounds every so often as the body passes it
            float risen = Vector3.Dot(body.transform.position - here, up);
            climbed += Mathf.Abs(risen);
            // A rung sounds every Rung metres climbed, in either direction.
            if (climbed >= Rung)
            {
                climbed -= Rung;
                Steps.Play(feetSound, Steps.Floor.Grating, false, 0f);
            }

            lastFeet = body.transform.position;
            rising = 0f;
            return true;
        }

        static Driven Drive()
        {
            var drive = default(Driven);
            if (GameSettings.EVA_forward.GetKey(true)) drive.Along++;
            if (GameSettings.EVA_back.GetKey(true)) drive.Along--;
            if (GameSettings.EVA_right.GetKey(true)) drive.Across++;
            if (GameSettings.EVA_left.GetKey(true)) drive.Across--;

            drive.Run = GameSettings.EVA_Run.GetKey(true);
            drive.Jump = GameSettings.EVA_Jump.GetKeyDown(true);
            return drive;
        }

        // Move the eye after the body, so it never looks at where it was last frame.
        void LateUpdate()
        {
            if (finished || place == null) return;

            own?.Late();

            Vector3 up = place.Up;

            float bob = Foot.bob.Value * bobbing;
            float raise = Foot.eye.Value / 1.6f;

            float phase = stride / Mathf.PI;
            float gait = phase - Mathf.Floor(phase);                       // 0 for either footfall, 0.5 between them
            // The walking bob is lowest at each footfall, with a 0.0225 m swing.
            float bounce = -Mathf.Cos(2f * Mathf.PI * gait) * 0.045f * 0.5f;
            // The running curve is shifted by 0.3 of a stride, so its low point comes just after
            // the foot lands.
            float trough = -Mathf.Cos(2f * Mathf.PI * (gait - 0.3f)) * 0.04f;
            float metres = Mathf.Lerp(bounce, trough, running) * raise * bob;
            float since = clock - dipAt;
            // The landing dip rings as a damped wave: it halves in about 0.12 s and is dropped
            // after 1.2 s.
            float sag = since < 1.2f ? -dip * Mathf.Exp(-6f * since) * Mathf.Cos(9f * since) : 0f;
            metres += sag * raise * 2f * Foot.bob.Value;

            // Roll, side to side, less of it on the run
            float roll = Mathf.Sin(stride * 0.5f) * Mathf.Lerp(0.015f, 0.01f, running) * raise * bob;

            Quaternion look = Quaternion.AngleAxis(heading, up) * Quaternion.AngleAxis(pitch, Vector3.right);
            Vector3 eye = body.transform.position + up * (Foot.eye.Value + metres) + look * Vector3.right * roll;
            float lens = Foot.fov.Value;

            if (ending >= 0f)
            {
                // The first ending frame records where the eye was, once, as the start of the ease
                // back.
                if (leaveFov <= 0f)
                {
                    leaveEye = eye;
                    leaveLook = look;
                    leaveFov = lens;
                }

                // Easing back takes 0.45 s. The walk is finished only once it arrives, so the game
                // camera is never cut to.
                float t = Smooth((clock - ending) / Foot.Of(Foot.leaves, EaseOut));
                place.Look(Vector3.Lerp(leaveEye, fromEye, t), Quaternion.Slerp(leaveLook, fromLook, t), Mathf.Lerp(leaveFov, fromFov, t), 1f - t);
                if (t >= 1f) Finish(true);
                return;
            }

            // Easing in takes 0.7 s from where the game camera was.
            float blend = Smooth((clock - began) / Foot.Of(Foot.comes, Ease));
            if (blend < 1f)
                place.Look(Vector3.Lerp(fromEye, eye, blend), Quaternion.Slerp(fromLook, look, blend), Mathf.Lerp(fromFov, lens, blend), blend);
            else
                place.Look(eye, look, lens, 1f);
        }

        static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: 0.25 gives 0.156, 0.5 gives 0.5, and the ends have zero slope.
            return t * t * (3 - 2 * t);
        }

        static GUIStyle words;
        string keys;

        // The name a key has on a keyboard, which is almost never what `ToString` says about it.
        static string Key(KeyBinding binding)
        {
            string name = binding == null ? "?" : binding.name;
            switch (name)
            {
                case "LeftShift":
                case "RightShift":   return "Shift";
                case "LeftControl":
                case "RightControl": return "Ctrl";
                case "LeftAlt":
                case "RightAlt":     return Application.platform == RuntimePlatform.OSXPlayer ? "Option" : "Alt";
                case "None":         return "?";
                default:
                    // Digit keys are named "Alpha1" and so on, which reads as "1".
                    return name.Length > 5 && name.StartsWith("Alpha", StringComparison.Ordinal) ? name.Substring(5) : name;
            }
        }

        void OnGUI()
        {
            if (finished || ending >= 0f || !Foot.hint.Value) return;
            // Drawing only on Repaint keeps the labels from being laid out again for every input
            // event.
            if (Event.current.type != EventType.Repaint) return;

            float seen = clock - began;
            // The hint fades in between 0.5 s and 1 s, stays full until 6 s, and is gone at 7.5 s.
            float shown = Mathf.Clamp01((seen - 0.5f) / 0.5f) * Mathf.Clamp01((7.5f - seen) / 1.5f);
            if (shown <= 0f) return;

            if (words == null) words = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, wordWrap = false, richText = false };
            // Font size scales from 13 at 720 lines: 1080 lines gives 20, and it never drops below
            // 11.
            words.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * Screen.height / 720f));

            // Built once per walk, so keys rebound during the walk show their old names until the
            // next one.
            if (keys == null)
                keys = Key(GameSettings.EVA_forward) + " " + Key(GameSettings.EVA_left) + " " + Key(GameSettings.EVA_back) + " " + Key(GameSettings.EVA_right) + " to walk     "
                     + Key(GameSettings.EVA_Run) + " to run     " + Key(GameSettings.EVA_Jump) + " to jump     "
                     + Foot.KeyName + " or Esc to stop";

            var r = new Rect(0f, Screen.height * 0.9f, Screen.width, 30f);
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f * shown);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), keys, words);
            GUI.color = new Color(1f, 1f, 1f, 0.85f * shown);
            GUI.Label(r, keys, words);
            GUI.color = prev;
        }
    }

    struct Driven
    {
        public float Along;
        public float Across;
        public bool Run;
        public bool Jump;
    }
}
