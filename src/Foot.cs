using System;
using System.Collections.Generic;
using UnityEngine;
using Keystone;

namespace OnFoot
{
    // On Foot.
    //
    // You walk the floor of the assembly building and the hangar, at a kerbal's
    // height, among the ground crew; and the crew car is there on the runway.
    public static class Foot
    {
        /// <summary>
        /// The version the shelf is given at registration, with the name below.
        /// </summary>
        public const string Version = "0.4.0";

        internal const string Name = "On Foot";

        internal static Mod mod;
        internal static Slider walk, run, look, fov, bob, eye, steps;
        internal static Toggle invert, hint, crew;
        internal static Slider jump, stepUp, slope;
        internal static Slider comes, leaves;
        internal static Slider passRoom, standRoom;
        internal static Toggle tug, body;
        internal static Slider topSpeed;
        // The walk under way, and the last reason there was nowhere to walk.
        internal static Walk Current;
        internal static string WhyNot;

        // A parameter, or the installed default when there is none to show.
        internal static float Of(Slider slider, float installed)
        {
            // Compared as an object, so only a missing slider counts, and no operator of Slider's
            // own takes part; before Setup has run, every parameter reads as its installed value.
            return (object)slider == null ? installed : (float)slider;
        }

        /// <summary>
        /// A shelf that cannot switch modes throws here; that is swallowed, so the slider that
        /// follows is still added, only in whichever mode the page is already in.
        /// </summary>
        private static void Fine(bool fine)
        {
            // A slider added in Advanced shows only there.
            try { if (fine) Advanced(mod); else Simple(mod); }
            catch (Exception) { }
        }

        // Naming Keystone.Mod's own methods from here is what loads it, so
        // each is reached by its name alone, and never from a method that has
        // to run on a machine without the shelf.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Advanced(Mod page) { page.Advanced(); }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Simple(Mod page) { page.Simple(); }

        private static void Keys(Mod mod)
        {
            mod.Uses(KeyCode.W, true, "walk the floor, and back to the editor");
        }

        public static void Setup()
        {
            // The mod's shelf page and its parameters, and the keys its help
            // lists.
            if (mod != null && Kit.Find(Name) == mod)
                return;

            // Setup runs in every scene's Awake, so the page is made once and made again only when
            // the shelf no longer holds this one under the name.
            mod = Kit.Register(Name, Version,
                "Walk the floor of the assembly building and the hangar in first person, at a kerbal's height: among the ground crew, and up to the craft being built.");

            // Listing the keys is not needed for the page, so a failure there is let go and the
            // parameters are still made.
            try
            {
                Keys(mod);
            }
            catch (Exception) { }

            mod.Heading("Walking");
            walk = mod.Slider("walk", "Walking speed", 1.6f, 0.5f, 4f, " m/s", 1,
                              "How fast you walk. (A kerbal on the ground crew walks at 0.7 m/s.)");
            run = mod.Slider("run", "Running speed", 4.5f, 1f, 10f, " m/s", 1,
                             "How fast you go with the run key (the game's EVA run key, Shift unless you have changed it) held.");
            eye = mod.Slider("eye", "Eye height", 0.8f, 0.5f, 2f, " m", 2,
                             "How high your eyes are above the floor. The ground crew are 0.9 to 1 m tall, and a kerbal's eyes are 0.8 m up; a person's would be 1.6 m.");

            // The jump, and the steps and slopes walked up, in Advanced.
            Fine(true);
            jump = mod.Slider("jump", "How high you jump", 0.5f, 0f, 1.5f, " m", 2,
                              "How far your feet leave the floor with the jump key. At nought the key does nothing.");
            stepUp = mod.Slider("stepup", "The highest step walked up", 0.3f, 0.05f, 0.6f, " m", 2,
                                "Anything underfoot lower than this, a step or a kerb, you walk up without a jump; anything higher stops you.");
            slope = mod.Slider("slope", "The steepest slope walked up", 50f, 20f, 75f, "°", 0,
                               "Anything steeper is a wall to you: you slide back down it.");
            // Each Fine(true) is closed by a Fine(false), or every parameter after it would also
            // show only in Advanced.
            Fine(false);

            mod.Heading("Looking");
            look = mod.Slider("look", "Mouse speed", 1f, 0.2f, 4f, "", 1,
                              "How far the view turns for a move of the mouse.");
            invert = mod.Toggle("invert", "Mouse up looks down", false,
                                "Pushing the mouse away tilts the view down, as in a flight simulator.");
            fov = mod.Slider("fov", "Field of view", 60f, 35f, 95f, "°", 0,
                             "How much you see, from the top of the picture to the bottom.");

            // The glide at either end, in Advanced.
            Fine(true);
            comes = mod.Slider("comes", "Coming down to your eyes", 0.7f, 0.1f, 3f, " s", 2,
                               "How long the view takes to come down from the game's camera to your eyes when you set off.");
            leaves = mod.Slider("leaves", "Rising back", 0.45f, 0.1f, 3f, " s", 2,
                                "How long the view takes to rise back to where the game's camera was when you stop.");
            Fine(false);
            body = mod.Toggle("body", "Your own legs and feet", true,
                              "Look down and you see yourself: one of the ground crew's own bodies, walking and running in step with you, its arms swinging. Off: nothing of you is drawn.");
            bob = mod.Slider("bob", "Head movement", 1f, 0f, 1f, "", 2,
                             "How much your head rises, falls and sways with each step and gives on landing: 1 is as a person's does, for your size (walking, lowest as a heel strikes; running, lowest as the leg takes the weight). None at 0.");
            steps = mod.Slider("steps", "Footsteps", 0.6f, 0f, 1f, "", 2,
                               "How loud your footsteps are, by what is underfoot: a hard floor, a grating, soft ground; and on landing from a fall. None at 0.");
            hint = mod.Toggle("hint", "Show the keys on starting", true,
                              "For a few seconds after you set off, the keys are shown at the foot of the picture.");

            // The ground crew, what they do on your side of the floor.
            crew = mod.Toggle("crew", "The ground crew make way", true,
                              "The ground crew see you: one walking towards you steps aside to pass about a metre off, slowing if you stand in its way, and one standing about steps back as you come close. Off: they walk their rounds as the game has them, and push you aside if you are in their way.");
            Fine(true);
            passRoom = mod.Slider("passroom", "Room the crew give you passing", 1f, 0.3f, 2.5f, " m", 2,
                                  "One of the ground crew walking towards you steps aside to pass at least this far from you.");
            standRoom = mod.Slider("standroom", "Room the crew give you standing", 1.25f, 0.5f, 3f, " m", 2,
                                   "One standing about steps back from you when you come nearer than this, a metre at most from where they stood.");
            Fine(false);

            // The crew car on the runway.
            mod.Heading("The crew car");
            tug = mod.Toggle("tug", "Looks like a baggage tug", true,
                             "The crew car is drawn as an airport baggage tractor. Off, it shows the stock rover parts it is made of (it drives the same either way).");
            topSpeed = mod.Slider("speed", "Top speed", 30f, 10f, 100f, " km/h", 0,
                                  "How fast the crew car can drive itself on the level: its wheels' motors give less and less pull near this speed and none past it (a real baggage tug does about 25 km/h). It is not held there: downhill it can roll faster, and the brakes work as ever. At 100, the stock rover wheels' own limit (about 95 km/h).");
        }

        // The crew car's top speed in m/s, or 0 for no top of the mod's own.
        internal static float TopSpeed
        {
            // The slider shows whole km/h, so anything shown as 100 means no limit of the mod's
            // own; 30 km/h gives 30 / 3.6 = 8.33 m/s.
            get { return topSpeed == null || topSpeed.Value >= 99.5f ? 0f : topSpeed.Value / 3.6f; }
        }

        // Is a walk in through a building's door still to come?
        internal static bool WalkIn
        {
            // -1 means none is waiting; one asked for at 100 s of unscaled time is still waiting
            // until 160 s.
            get { return WalkInAt >= 0f && Time.unscaledTime - WalkInAt < 60f; }
        }

        // The key's own name on this machine, for the shelf and the messages:
        // Option on a Mac, Alt, which means the same key, everywhere else.
        internal static string KeyName
        {
            get { return (Application.platform == RuntimePlatform.OSXPlayer ? "Option" : "Alt") + "-W"; }
        }

        // When the building's own opening was asked for, so the editor that
        // opens walks you in: only for a minute, so one that never came does
        // not wait for ever.
        internal static float WalkInAt = -1f;
    }

    // What sets you walking.
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class Feet : MonoBehaviour
    {
        private void Awake()
        {
            // Feet is made in every scene, and Setup returns at once after the first time.
            Foot.Setup();

            // The page's own rows are drawn by whichever shelf this is, or by
            // the bare fallback page.
            Foot.mod.Panel = Panel;

            // Taken off again in OnDestroy, so no scene's handler outlives its object.
            GameEvents.onGameSceneLoadRequested.Add(Leaving);

            if (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedScene == GameScenes.SPACECENTER)
                Steps.AskAhead();
        }

        private void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(Leaving);

            // Delegates are equal only for the same method on the same object, so the page's Panel
            // is cleared only while it is still this object's and not a later scene's.
            if (Foot.mod != null && Foot.mod.Panel == new Action(Panel))
                Foot.mod.Panel = null;

            // With the object gone, the walk is ended at once rather than left to glide.
            Stop(true);
        }

        // Leaving the scene for another: the walk ends at once.
        private void Leaving(GameScenes to)
        {
            // The request comes before the scene goes, so the walk is ended while its place still
            // stands.
            Stop(true);
        }

        private void Update()
        {
            // Nothing of ours while the game is loading.
            if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER)
                return;

            // Alt-W, only where the keyboard is not taken with a text box in
            // hand (typing a name, say).
            bool pressed = GUIUtility.keyboardControl == 0
                           && GameSettings.MODIFIER_KEY.GetKey() && Input.GetKeyDown(KeyCode.W);

            if (Foot.Current != null)
            {
                // Once the walk is ending, Stop is not called on it a second time.
                if (!Foot.Current.Ending && (pressed || Input.GetKeyDown(KeyCode.Escape)))
                    Stop();
                // While there is a walk, no key starts another or opens a building.
                return;
            }

            // The walk in to the building opened from the space centre: once
            // the editor is there, and after a beat, in through its door.
            if (Foot.WalkIn && HighLogic.LoadedSceneIsEditor)
            {
                // Make is asked only whether the editor is ready; its reason for not being ready
                // is not shown, as it is only waited on.
                if (EditorPlace.Make(out _) != null && Time.unscaledTime > walkInAfter)
                {
                    // Cleared before Begin, so a walk in that fails is not tried again every
                    // frame.
                    Foot.WalkInAt = -1f;
                    // True only for the span of this Begin, so no later walk starts at the door.
                    EditorPlace.AtDoor = true;
                    Begin();
                    EditorPlace.AtDoor = false;
                }
                // While a walk in is waiting, Alt-W is not read; it waits until the walk in
                // happens or its minute runs out.
                return;
            }

            if (pressed)
            {
                // At the space centre there is no floor to walk yet, so W
                // opens the building under the pointer and walks you in at its
                // door.
                if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
                {
                    WalkInto();
                    return;
                }

                Begin();
            }
        }

        private float walkInAfter;

        // A walk in waits a moment after the scene loads; outside the editor
        // one still asked for is dropped.
        private void Start()
        {
            // Unscaled time, so the wait runs whatever the game's time scale.
            walkInAfter = Time.unscaledTime + 1.5f;
            // A walk in asked for that led to a scene other than the editor is not carried on.
            if (!HighLogic.LoadedSceneIsEditor)
                Foot.WalkInAt = -1f;
        }

        // Opens the building the pointer is on, by its own click handler, and
        // has the editor it opens walk you in.
        private static void WalkInto()
        {
            SpaceCenterBuilding building = Hovered();
            if (building == null)
            {
                Say("Point at the assembly building or the hangar, and press " + Foot.KeyName + " to walk in.");
                return;
            }

            if (!(building is VehicleAssemblyBuilding || building is SpacePlaneHangarBuilding))
            {
                Say("There is no inside to walk in there: only the assembly building and the hangar have one.");
                return;
            }

            System.Reflection.MethodInfo click = Reach.Method(typeof(SpaceCenterBuilding), "OnClicked");
            // When the game has no such method, the key does nothing and says nothing.
            if (click == null)
                return;

            // Set before the click, which may ask for the editor scene at once; taken back if it
            // throws, so nothing waits for a scene that was never asked for.
            Foot.WalkInAt = Time.unscaledTime;
            try
            {
                click.Invoke(building, null);
            }
            catch (Exception e)
            {
                Foot.WalkInAt = -1f;
                Kit.Log(Foot.Name, "could not open the building: " + e.Message);
            }
        }

        // The building the pointer is on, by each building's own hover flag,
        // read through reflection.
        private static System.Reflection.FieldInfo hoverField;

        private static SpaceCenterBuilding Hovered()
        {
            // The field is looked up once; a lookup that finds nothing is tried again on the next
            // call.
            if (hoverField == null)
                hoverField = Reach.Field(typeof(SpaceCenterBuilding), "hover");
            if (hoverField == null)
                return null;

            foreach (SpaceCenterBuilding building in UnityEngine.Object.FindObjectsOfType<SpaceCenterBuilding>())
            {
                // Read only as a bool; the first building found with the flag set is the one
                // taken.
                if (building != null && hoverField.GetValue(building) is bool hovered && hovered)
                    return building;
            }
            return null;
        }

        internal static void Begin()
        {
            // Only one walk at a time.
            if (Foot.Current != null)
                return;

            string why;
            Place place = Place.Here(out why);
            // Set every time, so a reason left from an earlier try is cleared once a place is
            // found.
            Foot.WhyNot = why;
            if (place == null)
            {
                // A place that gives no reason sets nothing off and says nothing.
                if (why != null)
                    Say(why);
                return;
            }

            try
            {
                Foot.Current = Walk.Start(place);
            }
            catch (Exception e)
            {
                Kit.Log(Foot.Name, "could not set off: " + e);
                // Anything half done is taken back.
                try
                {
                    place.End();
                }
                catch (Exception e2)
                {
                    Kit.Log(Foot.Name, "and could not put things back: " + e2);
                }
                Foot.Current = null;
                Say("Could not set off on foot here (" + e.Message + ").");
            }
        }

        // Lands you where you are, now or by the glide.
        internal static void Stop(bool now = false)
        {
            Walk stop = Foot.Current;
            if (stop == null)
                return;
            // With now, Current is cleared before Finish runs, so a Finish that throws still
            // leaves no walk behind; otherwise it is left set here while the walk lands, and
            // Ending keeps the keys off it.
            if (now)
                Foot.Current = null;
            stop.Finish(now);
        }

        private static void Say(string text)
        {
            try
            {
                // A message that cannot be posted is dropped.
                ScreenMessages.PostScreenMessage(text, 4f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch { }
        }

        // This mod's page of the shelf: where you can walk, and the crew car.
        private void Panel()
        {
            GUILayout.Space(4);

            bool walking = Foot.Current != null;
            string here = Place.Describe();
            GUILayout.Label("<size=11><color=#b0d8ff>" + (walking
                                    ? "Walking. " + Foot.Current.Readout
                                    : here != null
                                        ? here + " " + Foot.KeyName + " sets off on foot, and stops again; so does Esc."
                                        : HighLogic.LoadedScene == GameScenes.SPACECENTER
                                            ? "Point at the assembly building or the hangar and press " + Foot.KeyName + " to walk in at its door."
                                            : "There is nowhere to walk in this scene: walking is in the assembly building and the hangar.") + "</color></size>",
                            Host.Rich);

            // A button to set off, too.
            if (here != null && !walking && GUILayout.Button("Set off on foot"))
            {
                if (Host.Instance != null)
                    Host.Instance.Open = false;
                Begin();
            }

            if (!walking && !string.IsNullOrEmpty(Foot.WhyNot))
                GUILayout.Label("<size=11><color=#ffc080>" + Foot.WhyNot + "</color></size>", Host.Rich);

            // The crew car, from the space centre.
            if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
            {
                GUILayout.Space(6);
                GUILayout.Label("<b>The crew car</b>", Host.Rich);
                GUILayout.Label("<size=11>A small rover of the game's own parts, with a seat, a storage crate and two lamps: put on the runway with a kerbal at the wheel, and driven with the rover keys.</size>", Host.Small);

                // OnGUI runs more than once a frame, so whether the car can be put out is asked at
                // most once a second.
                if (Time.unscaledTime > carCheckedAt)
                {
                    carWhyNot = Car.WhyNot("Runway");
                    carCheckedAt = Time.unscaledTime + 1f;
                }

                GUI.enabled = carWhyNot == null;
                if (GUILayout.Button("Drive the crew car"))
                {
                    try
                    {
                        Car.Drive("Runway");
                        if (Host.Instance != null)
                            Host.Instance.Open = false;
                    }
                    catch (Exception e)
                    {
                        // Shown in place of the reason until the next check, at most a second
                        // later, writes over it.
                        carWhyNot = e.Message;
                        Kit.Log(Foot.Name, "the crew car: " + e);
                    }
                }
                // Set back, or every control drawn after this one would be greyed out too.
                GUI.enabled = true;

                if (carWhyNot != null)
                    GUILayout.Label("<size=11><color=#ffc080>" + carWhyNot + "</color></size>", Host.Rich);
            }
        }

        private string carWhyNot;
        private float carCheckedAt;
    }

    // Audio sources of the mod's own, paused with the game and played on
    // again after.
    internal static class Hush
    {
        /// <summary>
        /// Made on the first Add and never taken off the game's events; every source after that
        /// shares it.
        /// </summary>
        private static Hooks hooks;

        // Whether the game is paused at this moment.
        internal static bool Paused { get; private set; }

        internal static void Add(AudioSource source)
        {
            if (source == null)
                return;

            // The pause events are hooked on first use.
            if (hooks == null)
            {
                Hooks h = new Hooks();
                GameEvents.onGamePause.Add(h.Pause);
                GameEvents.onGameUnpause.Add(h.Unpause);
                GameEvents.onGameSceneLoadRequested.Add(h.Scene);
                hooks = h;
            }

            // Sources that have been destroyed since are let go of, and one
            // added during a pause is paused too.
            sources.RemoveAll(delegate (AudioSource s) { return s == null; });
            if (!sources.Contains(source))
                sources.Add(source);
            // A source added while the game is paused is paused with the rest, and played on at
            // unpause.
            if (Paused && source.isPlaying)
            {
                source.Pause();
                held.Add(source);
            }
        }

        private static void OnPause()
        {
            Paused = true;
            sources.RemoveAll(delegate (AudioSource s) { return s == null; });
            foreach (AudioSource source in sources)
                if (source.isPlaying && !held.Contains(source))
                {
                    source.Pause();
                    held.Add(source);
                }
        }

        private static void OnUnpause()
        {
            Paused = false;
            // Only the sources paused here are played on; one that was not playing when the game
            // paused stays as it is.
            foreach (AudioSource source in held)
                if (source != null)
                    source.UnPause();
            held.Clear();
        }

        private static void OnScene(GameScenes scene)
        {
            // On a scene change the pause is forgotten: held sources are let go of without being
            // played on.
            Paused = false;
            held.Clear();
            sources.RemoveAll(delegate (AudioSource s) { return s == null; });
        }

        private readonly static List<AudioSource> sources = new List<AudioSource>();
        private readonly static List<AudioSource> held = new List<AudioSource>();

        // The game's events take these, and pass them on.
        private sealed class Hooks
        {
            internal void Pause()
            {
                OnPause();
            }

            internal void Unpause()
            {
                OnUnpause();
            }

            internal void Scene(GameScenes scene)
            {
                OnScene(scene);
            }
        }
    }
}
