using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OnFoot
{
	/// <summary>The mod's settings.</summary>
	public static class Foot
	{
		/// <summary>The mod's version.</summary>
		public const string Version = "0.3.0";
		internal const string Name = "On Foot";

		internal static Keystone.Mod          mod;
		internal static Keystone.Slider walk, run, look, fov, bob, eye, steps;
		internal static Keystone.Toggle invert, hint;
		internal static Keystone.Toggle crew, body, tug;
		internal static Keystone.Slider topSpeed;
		internal static Walk         Current;
		internal static string        WhyNot;

		static void Keys(Keystone.Mod mod)
		{
			mod.Uses(KeyCode.W, true, "walk the floor, and back to the editor");
		}

		/// <summary>Registers the mod and its settings, once.</summary>
		public static void Setup()
		{
			// Every scene's add-on calls Setup, but registration and the settings happen only once
			// while the kit still holds this same mod.
			if (mod != null && Keystone.Kit.Find(Name) == mod) return;
			mod = Keystone.Kit.Register(Name, Version, "Walk the floor of the assembly building and the hangar in first person, at a kerbal's height: among the ground crew, and up to the craft being built.");
			// The key is only listed, not needed, so a failure here must not stop the settings
			// from registering.
			try { Keys(mod); } catch (Exception) { }
			mod.Heading("Walking");
			walk    = mod.Slider("walk", "Walking speed", 1.6f, 0.5f, 4f, " m/s", 1, "How fast you walk. (A kerbal on the ground crew walks at 0.7 m/s.)");
			run     = mod.Slider("run", "Running speed", 4.5f, 1f, 10f, " m/s", 1, "How fast you go with the run key (the game's EVA run key, Shift unless you have changed it) held.");
			eye     = mod.Slider("eye", "Eye height", 0.8f, 0.5f, 2f, " m", 2, "How high your eyes are above the floor. The ground crew are 0.9 to 1 m tall, and a kerbal's eyes are 0.8 m up; a person's would be 1.6 m.");
			mod.Heading("Looking");
			look    = mod.Slider("look", "Mouse speed", 1f, 0.2f, 4f, "", 1, "How far the view turns for a move of the mouse.");
			invert  = mod.Toggle("invert", "Mouse up looks down", false, "Pushing the mouse away tilts the view down, as in a flight simulator.");
			fov     = mod.Slider("fov", "Field of view", 60f, 35f, 95f, "°", 0, "How much you see, from the top of the picture to the bottom.");
			body    = mod.Toggle("body", "Your own legs and feet", true, "Look down and you see yourself: one of the ground crew's own bodies, walking and running in step with you, its arms swinging. Off: nothing of you is drawn.");
			bob     = mod.Slider("bob", "Head movement", 1f, 0f, 1f, "", 2, "How much your head rises, falls and sways with each step and gives on landing: 1 is as a person's does, for your size (walking, lowest as a heel strikes; running, lowest as the leg takes the weight). None at 0.");
			steps   = mod.Slider("steps", "Footsteps", 0.6f, 0f, 1f, "", 2, "How loud your footsteps are, by what is underfoot: a hard floor, a grating, soft ground; and on landing from a fall. None at 0.");
			hint    = mod.Toggle("hint", "Show the keys on starting", true, "For a few seconds after you set off, the keys are shown at the foot of the picture.");
			crew    = mod.Toggle("crew", "The ground crew make way", true, "The ground crew see you: one walking towards you steps aside to pass about a metre off, slowing if you stand in its way, and one standing about steps back as you come close. Off: they walk their rounds as the game has them, and push you aside if you are in their way.");
			mod.Heading("The crew car");
			tug     = mod.Toggle("tug", "Looks like a baggage tug", true, "The crew car is drawn as an airport baggage tractor. Off, it shows the stock rover parts it is made of (it drives the same either way).");
			topSpeed = mod.Slider("speed", "Top speed", 30f, 10f, 100f, " km/h", 0, "How fast the crew car can drive itself on the level: its wheels' motors give less and less pull near this speed and none past it (a real baggage tug does about 25 km/h). It is not held there: downhill it can roll faster, and the brakes work as ever. At 100, the stock rover wheels' own limit (about 95 km/h).");
		}

		/// <summary>The crew car's top speed in m/s on the level (0 for the stock rover wheels' own limit).</summary>
		internal static float TopSpeed => topSpeed != null && topSpeed.Value < 99.5f ? topSpeed.Value / 3.6f : 0f;

		/// <summary>True for a minute after a building was opened to walk in at its door.</summary>
		internal static bool WalkIn => WalkInAt >= 0f && Time.unscaledTime - WalkInAt < 60f;
		/// <summary>Walking in at the door: the time at which the building was opened this way (-1 if it is not in progress).</summary>
		internal static float WalkInAt = -1f;

		/// <summary>The key as named in the game's own settings: Option on Mac, Alt elsewhere.</summary>
		internal static string KeyName => (Application.platform == RuntimePlatform.OSXPlayer ? "Option" : "Alt") + "-W";
	}

	/// <summary>The add-on in every scene: the panel, the key, and putting you back when you leave.</summary>
	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public sealed class Feet : MonoBehaviour
	{
		void Awake()
		{
			Foot.Setup();
			Foot.mod.Panel = Panel;
			GameEvents.onGameSceneLoadRequested.Add(Leaving);
		}

		void OnDestroy()
		{
			GameEvents.onGameSceneLoadRequested.Remove(Leaving);
			// The panel is cleared only if it is still this instance's, since the next scene's
			// add-on may already have set its own.
			if (Foot.mod != null && Foot.mod.Panel == (Action)Panel) Foot.mod.Panel = null;
			// Walking must end at once with the scene, as nothing later would finish it.
			Stop(true);
		}

		void Leaving(GameScenes to) { Stop(true); }

		static SpaceCenterBuilding Hovered()
		{
			if (hoverField == null) hoverField = Keystone.Reach.Field(typeof(SpaceCenterBuilding), "hover");
			if (hoverField == null) return null;
			foreach (SpaceCenterBuilding b in FindObjectsOfType<SpaceCenterBuilding>())
			{
				// The hover field may be missing or not a bool; either counts as not hovered.
				if (b != null && ((bool?)hoverField.GetValue(b) ?? false)) return b;
			}
			return null;
		}
		static FieldInfo hoverField;

		float walkInAfter;

		void Update()
		{
			if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER) return;
			// The key is ignored while a text field has the keyboard, so typing W in the panel
			// does nothing.
			bool toggle = GUIUtility.keyboardControl == 0 && GameSettings.MODIFIER_KEY.GetKey() && Input.GetKeyDown(KeyCode.W);
			if (Foot.Current != null)
			{
				// While a walk is ending, a second press must not call Finish again.
				if (!Foot.Current.Ending && (toggle || Input.GetKeyDown(KeyCode.Escape))) Stop();
				return;
			}
			// After clicking a building from the space centre, the editor scene is waited on, and
			// for 1.5 s after this add-on starts, before setting off at the door.
			if (Foot.WalkIn && HighLogic.LoadedSceneIsEditor)
			{
				string why;
				if (EditorPlace.Make(out why) != null && Time.unscaledTime > walkInAfter)
				{
					Foot.WalkInAt = -1f;
					// AtDoor is set only for this one Begin, so a later start by key sets off
					// where it usually does.
					EditorPlace.AtDoor = true;
					Begin();
					EditorPlace.AtDoor = false;
				}
				return;
			}
			if (!toggle) return;
			if (HighLogic.LoadedScene == GameScenes.SPACECENTER) { WalkInto(); return; }
			Begin();
		}

		void Start()
		{
			// The short delay lets the editor finish setting itself up before a walk-in starts.
			walkInAfter = Time.unscaledTime + 1.5f;
			// Outside the editor any walk-in still pending is dropped.
			if (!HighLogic.LoadedSceneIsEditor) Foot.WalkInAt = -1f;
		}

		static void WalkInto()
		{
			SpaceCenterBuilding b = Hovered();
			if (b == null) { Say("Point at the assembly building or the hangar, and press " + Foot.KeyName + " to walk in."); return; }
			if (!(b is VehicleAssemblyBuilding) && !(b is SpacePlaneHangarBuilding))
			{
				Say("There is no inside to walk in there: only the assembly building and the hangar have one.");
				return;
			}
			MethodInfo click = Keystone.Reach.Method(typeof(SpaceCenterBuilding), "OnClicked");
			if (click == null) return;
			// WalkInAt is set before the click, since opening the building loads the editor scene;
			// it is cleared again if the click fails.
			Foot.WalkInAt = Time.unscaledTime;
			try { click.Invoke(b, null); }
			catch (Exception e) { Foot.WalkInAt = -1f; Keystone.Kit.Log(Foot.Name, "could not open the building: " + e.Message); }
		}

		/// <summary>Sets off on foot where you are, if you can walk there.</summary>
		internal static void Begin()
		{
			if (Foot.Current != null) return;
			string why;
			Place place = Place.Here(out why);
			Foot.WhyNot = why;
			if (place == null)
			{
				if (why != null) Say(why);
				return;
			}
			try { Foot.Current = Walk.Start(place); }
			catch (Exception e)
			{
				Keystone.Kit.Log(Foot.Name, "could not set off: " + e);
				// Whatever Start had put in place is undone; a second failure is only logged so
				// Current still ends up null.
				try { place.End(); } catch (Exception e2) { Keystone.Kit.Log(Foot.Name, "and could not put things back: " + e2); }
				Foot.Current = null;
				Say("Could not set off on foot here (" + e.Message + ").");
			}
		}

		/// <summary>Stops walking, and puts things back.</summary>
		internal static void Stop(bool now = false)
		{
			Walk walk = Foot.Current; if (walk == null) return;
			// Only a stop at once clears Current here; otherwise it is left set while the walk
			// ends itself.
			if (now) Foot.Current = null;
			walk.Finish(now);
		}

		static void Say(string text)
		{
			try { ScreenMessages.PostScreenMessage(text, 4f, ScreenMessageStyle.UPPER_LEFT); }
			catch { }
		}

		void Panel()
		{
			GUILayout.Space(4);
			bool walking = Foot.Current != null;
			string where = Place.Describe();
			GUILayout.Label("<size=11><color=#b0d8ff>" + (walking ? "Walking. " + Foot.Current.Readout
				: (where != null ? where + " " + Foot.KeyName + " sets off on foot, and stops again; so does Esc."
					: (HighLogic.LoadedScene == GameScenes.SPACECENTER ? "Point at the assembly building or the hangar and press " + Foot.KeyName + " to walk in at its door." : "There is nowhere to walk in this scene: walking is in the assembly building and the hangar."))) + "</color></size>", Keystone.Host.Rich);
			if (where != null && !walking && GUILayout.Button("Set off on foot")) { if (Keystone.Host.Instance != null) Keystone.Host.Instance.Open = false; Begin(); }
			if (!walking && !string.IsNullOrEmpty(Foot.WhyNot)) GUILayout.Label("<size=11><color=#ffc080>" + Foot.WhyNot + "</color></size>", Keystone.Host.Rich);
			if (HighLogic.LoadedScene == GameScenes.SPACECENTER)
			{
				GUILayout.Space(6);
				GUILayout.Label("<b>The crew car</b>", Keystone.Host.Rich);
				GUILayout.Label("<size=11>A small rover of the game's own parts, with a seat, a storage crate and two lamps: put on the runway with a kerbal at the wheel, and driven with the rover keys.</size>", Keystone.Host.Small);
				// Whether the car can be driven is checked at most once a second, not every time
				// the panel is drawn.
				if (Time.unscaledTime > carCheckedAt) { carWhyNot = Car.WhyNot("Runway"); carCheckedAt = Time.unscaledTime + 1f; }
				// GUI.enabled is set back right after, or every control drawn later would be
				// greyed out too.
				GUI.enabled = carWhyNot == null;
				if (GUILayout.Button("Drive the crew car"))
				{
					try { Car.Drive("Runway"); if (Keystone.Host.Instance != null) Keystone.Host.Instance.Open = false; }
					catch (Exception e) { carWhyNot = e.Message; Keystone.Kit.Log(Foot.Name, "the crew car: " + e); }
				}
				GUI.enabled = true;
				if (carWhyNot != null) GUILayout.Label("<size=11><color=#ffc080>" + carWhyNot + "</color></size>", Keystone.Host.Rich);
			}
		}

		string carWhyNot;
		float carCheckedAt;
	}

	/// <summary>Where you are: the part of the scene you walk in, how high the floor is there, and where things are standing about on it.</summary>
	public abstract class Place
	{
		/// <summary>How high the floor is here, and a point on it to set off from.</summary>
		public abstract bool Start(out Vector3 feet, out float heading, out float pitch);

		/// <summary>Builds the walls and puts things where nothing can stand on them.</summary>
		public abstract void Begin();

		/// <summary>Called each frame while walking: where your eyes are, which way you are looking, the view, and how fast you are covering ground (0 when standing still).</summary>
		public abstract void Look(Vector3 eye, Quaternion facing, float fieldOfView, float walking);

		/// <summary>Where your eyes were last, the way you were looking, and the view.</summary>
		public abstract void Was(out Vector3 eye, out Quaternion facing, out float fieldOfView);

		/// <summary>Puts things back as they were, and takes away what <see cref="Begin"/> built in them.</summary>
		public abstract void End();

		/// <summary>True while nothing built to walk past you is going anywhere.</summary>
		public abstract bool Still { get; }

		/// <summary>The type that stands fast of the things in the way, if any.</summary>
		public abstract int Solid { get; }

		/// <summary>What this place is.</summary>
		public abstract string About { get; }

		/// <summary>Which way is up here: the world's own up.</summary>
		public virtual Vector3 Up => Vector3.up;

		/// <summary>How strongly gravity pulls here, in metres a second a second.</summary>
		public virtual float Gravity => 9.81f;

		/// <summary>Where you are walking, if you are in a scene you can walk in.</summary>
		public static Place Here(out string why)
		{
			why = null;
			if (HighLogic.LoadedSceneIsEditor) return EditorPlace.Make(out why);
			return null;
		}

		/// <summary>Saying where you are, for the panel.</summary>
		public static string Describe()
		{
			// Anything not the hangar is called the assembly building.
			if (HighLogic.LoadedSceneIsEditor) return EditorDriver.editorFacility != EditorFacility.SPH ? "In the assembly building." : "In the hangar.";
			return null;
		}

		/// <summary>How the mouse pointer was held before you set off.</summary>
		protected UnityEngine.CursorLockMode cursorWas;
		/// <summary>True if the pointer was shown.</summary>
		protected bool cursorShownWas;
		/// <summary>True if the game's own interface was showing before it was hidden.</summary>
		protected bool interfaceWas;
		/// <summary>True while it is hidden.</summary>
		protected bool interfaceHidden;

		protected const string LockName = "OnFoot";

		/// <summary>Holds the mouse pointer and hides it, or lets it go and shows it.</summary>
		public void Pointer(bool held)
		{
			UnityEngine.Cursor.lockState = held ? UnityEngine.CursorLockMode.Locked : CursorLockMode.None;
			UnityEngine.Cursor.visible = !held;
		}

		/// <summary>Takes the mouse pointer, remembering how it was.</summary>
		protected void TakePointer()
		{
			cursorWas = UnityEngine.Cursor.lockState;
			cursorShownWas = UnityEngine.Cursor.visible;
			UnityEngine.Cursor.lockState = CursorLockMode.Locked;
			UnityEngine.Cursor.visible = false;
		}

		/// <summary>Gives the mouse pointer back.</summary>
		protected void GivePointer()
		{
			UnityEngine.Cursor.lockState = cursorWas;
			UnityEngine.Cursor.visible = cursorShownWas;
		}

		/// <summary>The game's buttons, the gauges, the menu and the alerts are a canvas each, and a camera's culling mask does not stop a canvas. So the game is told not to show them, the same way it tells everything to put its UI away. Only once, and only remembering it was asked.</summary>
		protected void HideInterface()
		{
			interfaceWas = KSP.UI.UIMasterController.Instance != null && KSP.UI.UIMasterController.Instance.IsUIShowing;
			// If the interface was hidden already, nothing is fired and ShowInterface later does
			// nothing either.
			if (!interfaceWas) return;
			interfaceHidden = true;
			try { GameEvents.onHideUI.Fire(); }
			catch (Exception e) { Keystone.Kit.Log(Foot.Name, "hiding the interface: " + e.Message); }
		}

		/// <summary>Asked to show them again, unless they are showing already.</summary>
		protected void ShowInterface()
		{
			if (!interfaceHidden) return;
			interfaceHidden = false;
			// If the player showed it again meanwhile, it is not shown twice.
			if (KSP.UI.UIMasterController.Instance != null && KSP.UI.UIMasterController.Instance.IsUIShowing) return;
			try { GameEvents.onShowUI.Fire(); }
			catch (Exception e) { Keystone.Kit.Log(Foot.Name, "showing the interface: " + e.Message); }
		}

		protected struct Kept
		{
			public Camera Cam;
			public float Near, Far, Fov;
		}
		protected static List<Kept> Keep(IEnumerable<Camera> cams)
		{
			List<Kept> kept = new List<Kept>();
			// Cameras already gone are skipped; PutBack also skips any destroyed since.
			foreach (Camera cam in cams) if (cam != null) kept.Add(new Kept { Cam = cam, Near = cam.nearClipPlane, Far = cam.farClipPlane, Fov = cam.fieldOfView });
			return kept;
		}
		protected static void PutBack(List<Kept> kept)
		{
			if (kept == null) return;
			foreach (Kept k in kept) if (k.Cam != null) { k.Cam.nearClipPlane = k.Near; k.Cam.farClipPlane = k.Far; k.Cam.fieldOfView = k.Fov; }
		}
	}

	/// <summary>The walls of the building, read off the room's own shell by drawing it from the middle of the floor.</summary>
	public static class Shell
	{
		/// <summary>How tall a band the view takes in.</summary>
		const float Band = 2.8f;
		/// <summary>How far above the floor the band begins.</summary>
		const float Above = 0.25f;
		/// <summary>The size of a cell, across and across the wall (metres).</summary>
		const float Cell = 0.25f;
		/// <summary>How thick the walls are, across the room (metres).</summary>
		const float Thick = 0.6f;
		/// <summary>The depth shader, found once.</summary>
		static Shader depth;
		/// <summary>The four directions looked along from the middle.</summary>
		static readonly Vector3[] Sides = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };

		/// <summary>What one side makes of the wall: where it is across it, and how far away the building is in each cell of it.</summary>
		sealed class Seen
		{
			public Vector3 Side, Across;
			public float Wide;
			public float[] Far;
		}

		/// <summary>Puts box walls around the room wherever its shell is seen from the middle, leaving gaps where it is not; returns a line saying how it went.</summary>
		public static string Walls(List<Renderer> shell, float floor, Transform parent, int layer, List<GameObject> made)
		{
			// With no shell there is nothing to measure and no walls are built; the empty line
			// says so.
			if (shell.Count == 0) return "";
			Bounds room = shell[0].bounds; foreach (Renderer sh in shell) room.Encapsulate(sh.bounds);
			if (depth == null) depth = Shader.Find("Hidden/Internal-DepthNormalsTexture");
			// The eye is put 1.4 m above the band's foot, so with Band 2.8 the orthographic view
			// spans Above to Above plus 2.8 m over the floor.
			Vector3 middle = new Vector3(room.center.x, floor + Above + 1.4f, room.center.z);
			string how = "measured";
			List<Seen> seen = null;
			if (depth != null && depth.isSupported)
			{
				seen = Scan(shell, room, middle, true);
				// A depth pass that met under a tenth of its cells is taken to have drawn nothing,
				// and the plain colour pass is used instead.
				if (Share(seen) < 0.1f) seen = null;
			}
			if (seen == null) { seen = Scan(shell, room, middle, false); how = "set at the shell's sides (" + (depth == null ? "Unity's depth shader is not in this game" : "Unity's depth shader drew nothing") + ")"; }
			int segments = 0, gap = 0; float high = room.max.y - floor;
			foreach (Seen side in seen)
			{
				int across = side.Far.Length;
				int start = -1;
				// The loop runs one past the last cell so that a stretch still open at the edge is
				// closed by the not-solid step.
				for (int i = 0; i <= across; i++)
				{
					bool solid = i < across && side.Far[i] < float.MaxValue;
					// A jump of more than 0.75 m from the first cell of a stretch ends that wall and starts the next.
					if (solid && start >= 0 && Mathf.Abs(side.Far[i] - side.Far[start]) > 0.75f)
					{
						// Slab reads start, so start must still hold this stretch's first cell
						// when it is called, and is cleared only after.
						Slab(i - 1);
						start = -1;
					}
					// A cell that ended the last stretch opens the next one, so no solid cell is
					// dropped.
					if (solid && start < 0) start = i;
					if (!solid && start >= 0) { Slab(i - 1); start = -1; }
					if (!solid && i < across) gap++;
				}
				void Slab(int last)
				{
					// The wall stands at the mean distance of its cells, 0.3 m further out, as a long thin box.
					float reach = 0f; int n = 0; for (int i = start; i <= last; i++) { reach += side.Far[i]; n++; }
					// n is at least 1: Slab is only called with start at or before last.
					float near = reach / n;
					// Cells are spread evenly over the side's width, centred on the middle: with a
					// width of 40 m and 160 cells, cells 0..3 span -20 m to -19 m.
					float from = -0.5f * side.Wide + start * side.Wide / across, stop = -0.5f * side.Wide + (last + 1) * side.Wide / across;
					GameObject g = new GameObject("On Foot: wall"); g.layer = layer; g.transform.SetParent(parent, false);
					g.transform.position = new Vector3(middle.x, 0f, middle.z) + side.Side * (near + 0.3f) + side.Across * (0.5f * (from + stop));
					g.transform.rotation = Quaternion.LookRotation(side.Side, Vector3.up);
					// The box runs from the floor to the top of the shell, 5 cm wider than its
					// cells so neighbouring slabs overlap, and Thick deep.
					BoxCollider b = g.AddComponent<BoxCollider>(); b.size = new Vector3(stop - from + 0.05f, high, Thick); b.center = new Vector3(0f, floor + 0.5f * high, 0f);
					made.Add(g); segments++;
				}
			}
			// Each empty cell is Cell wide, so 12 empty cells report as 3 m of doorway.
			string how2 = "walls " + how + ": " + segments + " slabs, " + (gap * Cell).ToString("F0") + " m of doorway";
			Keystone.Kit.Log(Foot.Name, how2);
			return how2;
		}

		static float Share(List<Seen> seen)
		{
			int all = 0, met = 0;
			foreach (Seen side in seen) foreach (float f in side.Far) { all++; if (f < float.MaxValue) met++; }
			return all > 0 ? met / (float)all : 0f;
		}

		/// <summary>Draws the shell alone from the middle, looking each way, with every other renderer on its layer held back, and reads for each column of cells how far away the nearest of it is (float.MaxValue where nothing is).</summary>
		static List<Seen> Scan(List<Renderer> shell, Bounds room, Vector3 middle, bool measure)
		{
			List<Seen> seen = new List<Seen>();
			int layer = shell[0].gameObject.layer;
			List<Renderer> others = new List<Renderer>();
			GameObject ob = new GameObject("On Foot: looking at the walls");
			Camera look = ob.AddComponent<Camera>(); look.enabled = false; look.orthographic = true; look.allowHDR = false; look.allowMSAA = false; look.useOcclusionCulling = false;
			look.clearFlags = CameraClearFlags.SolidColor; look.backgroundColor = measure ? new Color(0f, 0f, 1f, 1f) : Color.black; look.cullingMask = 1 << layer;
			look.renderingPath = RenderingPath.Forward;
			try
			{
				foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
					if (r.gameObject.layer == layer && !shell.Contains(r) && !r.forceRenderingOff) { r.forceRenderingOff = true; others.Add(r); }
				foreach (Vector3 side in Sides)
				{
					Vector3 across = Vector3.Cross(Vector3.up, side);
					// The far plane reaches 3 m past the room's half-size that way, and the view
					// is 2 m wider than the room across, so the shell's own edges are caught.
					float far = Mathf.Abs(Vector3.Dot(room.extents, side)) + 3f, wide = Mathf.Abs(Vector3.Dot(room.size, across)) + 2f;
					// Columns are clamped to 8..1024: a side 300 m across gives 1208 cells, drawn
					// as 1024, each then wider than Cell.
					int cx = Mathf.Clamp(Mathf.CeilToInt(wide / Cell), 8, 1024);
					int cy = Mathf.Clamp(Mathf.CeilToInt(Band / Cell), 4, 64);
					look.transform.position = middle; look.transform.rotation = Quaternion.LookRotation(side, Vector3.up);
					look.orthographicSize = 0.5f * Band; look.nearClipPlane = 0.3f; look.farClipPlane = far;
					RenderTexture target = RenderTexture.GetTemporary(cx, cy, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
					Texture2D read = new Texture2D(cx, cy, TextureFormat.RGBA32, false, true);
					try
					{
						// The aspect is set after the target, since taking a target texture resets
						// it to the texture's own shape.
						look.targetTexture = target; look.aspect = wide / Band;
						if (measure) look.RenderWithShader(depth, ""); else look.Render();
						// The active render texture is put back at once, so that whatever else
						// reads it this frame is unaffected.
						RenderTexture was = RenderTexture.active; RenderTexture.active = target;
						read.ReadPixels(new Rect(0, 0, cx, cy), 0, 0, false); RenderTexture.active = was;
						Color32[] pixel = read.GetPixels32();
						float[] far_ = new float[cx];
						for (int i = 0; i < cx; i++)
						{
							// The nearest thing in the column counts as the wall.
							float near = float.MaxValue;
							for (int j = 0; j < cy; j++)
							{
								Color32 c = pixel[j * cx + i]; float d;
								// The depth shader packs view depth as a 0..1 fraction of the far
								// plane into blue and alpha, blue the high byte; 0.985 and above
								// is the cleared blue background, so that cell saw nothing. For a
								// far plane of 40 m, g = 0.5 puts the shell 20 m out.
								if (measure) { float g = c.b / 255f + c.a / 255f / 255f; if (g >= 0.985f) continue; d = g * far; }
								else { if (c.r + c.g + c.b < 6) continue; d = far - 3f; }
								if (d < near) near = d;
							}
							far_[i] = near;
						}
						seen.Add(new Seen { Side = side, Across = across, Wide = wide, Far = far_ });
					}
					finally
					{
						look.targetTexture = null; RenderTexture.ReleaseTemporary(target); UnityEngine.Object.Destroy(read);
					}
				}
			}
			finally
			{
				foreach (Renderer r in others) if (r != null) r.forceRenderingOff = false;
				UnityEngine.Object.Destroy(ob);
			}
			return seen;
		}
	}
}
