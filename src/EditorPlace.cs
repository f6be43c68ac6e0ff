using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
	/// <summary>
	/// The place for walking around inside the editor's building.
	///
	/// The building itself is left as it is. Its pieces are made solid with colliders of our own, with a floor
	/// under them, and the parts of the craft, the ground crew and their vehicles are made solid too. The
	/// editor's own camera is the rig that is moved, and its offsets are turned off while walking and put back
	/// when we stop.
	/// </summary>
	public sealed class EditorPlace : Place
	{
		/// <summary>The layer the game's building stands on.</summary>
		public const int BuildingLayer = 15;

		/// <summary>The parts of the craft you are building go on the ordinary parts layer.</summary>
		public const int PartsLayer = 0;

		/// <summary>The people and vehicles stood around the building are on their own layer.</summary>
		public const int CrewLayer = 16;

		/// <summary>The layer of the solid shapes made for the craft, the crew and their vehicles.</summary>
		public const int WalkLayer = 19;

		/// <summary>Whether the next place made starts you at the building's doorway.</summary>
		public static bool AtDoor;

		private EditorFacility facility;
		private Transform rig;
		private Transform eye;
		private Vector3 rigPosWas;
		private Quaternion rigRotWas;
		private Vector3 eyeWas;
		private Quaternion lookWas;
		private float fovWas;
		private Behaviour orbit;
		private readonly List<Behaviour> stopped = new List<Behaviour>();
		private readonly List<CameraOffCenter> offCentre = new List<CameraOffCenter>();
		private readonly List<Vector2> offCentreWas = new List<Vector2>();
		private List<Kept> cameras;
		private readonly List<GameObject> made = new List<GameObject>();
		private GameObject solid;
		private float floor;
		private Bounds building;
		private string walls = "";
		private int meshes, unreadable, skipped, crew;
		private double madeMs;
		private bool begun;
		private bool atDoor;
		private bool locked;
		private bool pointerTaken;

		/// <summary>The level at which you stand.</summary>
		public float Floor { get { return floor; } }

		/// <summary>The bounds of the building around its middle.</summary>
		public Bounds Building { get { return building; } }

		public static EditorPlace Make(out string why)
		{
			why = null;
			if (EditorLogic.fetch == null || EditorDriver.fetch == null || EditorCamera.Instance == null)
			{
				why = "The building is not ready yet.";
				return null;
			}

			if (EditorDriver.fetch.restartingEditor)
			{
				why = "The building is still being set up.";
				return null;
			}

			if (EditorLogic.SelectedPart != null)
			{
				why = "Put down the part you are holding first.";
				return null;
			}

			// Every other lock in the stack is checked, so a dialog left open stops the walk
			// before anything is changed.
			foreach (KeyValuePair<string, ulong> l in InputLockManager.lockStack)
			{
				if (l.Key == LockName || l.Key == "CameraMouseLook" || l.Key.StartsWith("EditorLogic", System.StringComparison.Ordinal)
					|| l.Key.StartsWith("EditorDriver", System.StringComparison.Ordinal))
					continue;
				// A lock whose mask carries this one bit means a window is open; the game's own
				// editor and camera locks, and our own, were skipped above, so they never block.
				if ((l.Value & 137438953472L) != 0)
				{
					why = "Close the window that is open first.";
					return null;
				}
			}

			EditorPlace p = new EditorPlace();
			p.atDoor = AtDoor;
			return p;
		}

		public override string About
		{
			get
			{
				return (facility == EditorFacility.SPH ? "the hangar" : "the assembly building")
					+ ": " + meshes + " of its pieces made solid (" + already + " were already)"
					+ (unreadable > 0 ? ", " + unreadable + " could not be" : "")
					+ (walls.Length > 0 ? "; " + walls : "")
					+ "; " + parts + " of the craft's shapes, " + crew + " of the ground crew and "
					+ vehicles + " of their vehicles; in " + madeMs.ToString("F0") + " ms; floor at " + floor.ToString("F2") + " m.";
			}
		}

		/// <summary>
		/// Everything that stops you: the building made solid and its floor, the craft's parts, and the solid
		/// shapes made for the craft, the crew and their vehicles.
		/// </summary>
		public override int Solid { get { return (1 << BuildingLayer) | (1 << PartsLayer) | (1 << WalkLayer); } }

		public override bool Still
		{
			get
			{
				return begun && HighLogic.LoadedSceneIsEditor
					&& EditorDriver.fetch != null && !EditorDriver.fetch.restartingEditor
					&& EditorDriver.editorFacility == facility
					&& rig != null;
			}
		}

		public override void Begin()
		{
			facility = EditorDriver.editorFacility;

			EditorCamera ec = EditorCamera.Instance;
			rig = ec.transform;
			eye = ec.cam != null ? ec.cam.transform : rig;
			rigPosWas = rig.localPosition;
			rigRotWas = rig.localRotation;
			eyeWas = eye.position;
			lookWas = eye.rotation;
			fovWas = ec.cam != null ? ec.cam.fieldOfView : 60f;

			// The editor's own orbiting camera is stopped while walking.
			orbit = null;
			VABCamera va = rig.GetComponent<VABCamera>();
			SPHCamera sh = rig.GetComponent<SPHCamera>();
			if (va != null && va.enabled) orbit = va;
			else if (sh != null && sh.enabled) orbit = sh;
			if (orbit != null) orbit.enabled = false;

			List<Camera> all = new List<Camera>(rig.GetComponentsInChildren<Camera>());
			cameras = Keep(all);
			foreach (Camera cam in all)
			{
				if (cam.nearClipPlane > 0.05f) cam.nearClipPlane = 0.05f;

				CameraOffCenter off = cam.GetComponent<CameraOffCenter>();
				if (off != null)
				{
					offCentre.Add(off);
					offCentreWas.Add(new Vector2(off.x, off.y));
				}

				EditorCameraOffset os = cam.GetComponent<EditorCameraOffset>();
				if (os != null && os.enabled)
				{
					os.enabled = false;
					stopped.Add(os);
				}
			}

			// The controls are locked for the whole time we walk.
			InputLockManager.SetControlLock((ControlTypes)0x80003FFFE0000400UL, LockName);
			locked = true;

			TakePointer();
			pointerTaken = true;
			HideInterface();

			begun = true;
			MakeSolid();
		}

		/// <summary>Put something back, and say for the log if that fails, without the rest of it.</summary>
		private static void Try(string what, System.Action step)
		{
			try { step(); }
			catch (System.Exception ex) { Keystone.Kit.Log(Foot.Name, "putting back " + what + ": " + ex.Message); }
		}

		public override void Look(Vector3 at, Quaternion facing, float fieldOfView, float walking)
		{
			if (rig == null) return;

			// The eye may sit below the rig with its own offset and turn, so the rig is set so
			// that the eye, not the rig, lands at the point and faces the way asked for.
			Quaternion camLocal = Quaternion.Inverse(rig.rotation) * eye.rotation;
			Vector3 eyeLocal = rig.InverseTransformPoint(eye.position);
			rig.rotation = facing * Quaternion.Inverse(camLocal);
			// The eye's local offset is scaled by the rig's scale before turning, so a scaled rig
			// still puts the eye exactly at the point.
			rig.position = at - rig.rotation * Vector3.Scale(eyeLocal, rig.lossyScale);

			if (cameras != null)
				foreach (Kept k in cameras)
					if (k.Cam != null) k.Cam.fieldOfView = fieldOfView;

			for (int i = 0; i < offCentre.Count; i++)
				if (offCentre[i] != null)
				{
					// At walking 0 the camera keeps its full off-centre shift, and at 1 it has
					// none; at 0.5 a shift of 0.2 becomes 0.1.
					offCentre[i].x = offCentreWas[i].x * (1f - walking);
					offCentre[i].y = offCentreWas[i].y * (1f - walking);
				}
		}

		public override void Was(out Vector3 at, out Quaternion facing, out float fieldOfView)
		{
			at = eyeWas;
			facing = lookWas;
			fieldOfView = fovWas;
		}

		public override void End()
		{
			// The rig is put back only in the same building and scene; after a change of building
			// or a restart the editor sets its own camera, and old values would fight it.
			bool same = HighLogic.LoadedSceneIsEditor && EditorDriver.editorFacility == facility
				&& EditorDriver.fetch != null && !EditorDriver.fetch.restartingEditor;

			// Each part of the undoing runs on its own, so one failure still lets the controls,
			// pointer and interface come back.
			Try("what was made solid", delegate
			{
				foreach (GameObject g in made) if (g != null) Object.Destroy(g);
				made.Clear();
				if (solid != null) Object.Destroy(solid);
				solid = null;
			});
			Try("the cameras", delegate
			{
				for (int i = 0; i < offCentre.Count; i++)
					if (offCentre[i] != null)
					{
						offCentre[i].x = offCentreWas[i].x;
						offCentre[i].y = offCentreWas[i].y;
					}
				offCentre.Clear();
				offCentreWas.Clear();
				foreach (Behaviour b in stopped) if (b != null) b.enabled = true;
				stopped.Clear();
				PutBack(cameras);
				cameras = null;
			});
			Try("the editor's camera", delegate
			{
				if (rig != null && same)
				{
					rig.localPosition = rigPosWas;
					rig.localRotation = rigRotWas;
					if (orbit != null) orbit.enabled = true;
				}
				orbit = null;
			});
			// The flag is cleared even when removing fails, so a second End never removes the lock
			// twice.
			Try("the controls", delegate { if (locked) InputLockManager.RemoveControlLock(LockName); locked = false; });
			Try("the pointer", delegate { if (pointerTaken) GivePointer(); pointerTaken = false; });
			Try("the interface", ShowInterface);

			begun = false;
		}

		#region The building

		/// <summary>
		/// Whether something belongs to the building: not under localSpace, and not far away.
		/// </summary>
		private static bool Ours(Transform t)
		{
			// Things under localSpace belong to the scenery far off, not to the building.
			if (t.root.name == "localSpace") return false;
			// Anything further than about 20 km from the origin is not the building.
			return t.position.sqrMagnitude < 4e8f;
		}

		private static bool Stops(GameObject g)
		{
			Collider[] cs = g.GetComponents<Collider>();
			foreach (Collider c in cs) if (c.enabled && !c.isTrigger) return true;
			return false;
		}

		private void MakeSolid()
		{
			long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
			solid = new GameObject("On Foot: the building made solid");
			already = skipped = unreadable = meshes = 0;

			// Each drawn piece of the building gets a collider of its own; what cannot be read is left to
			// the shell.
			List<Renderer> shellPieces = new List<Renderer>();
			Bounds interior = new Bounds();
			bool haveInterior = false;
			MeshFilter[] fs = Object.FindObjectsOfType<MeshFilter>();
			for (int i = 0; i < fs.Length; i++)
			{
				MeshFilter f = fs[i];
				if (f.gameObject.layer != BuildingLayer) continue;
				if (!f.gameObject.activeInHierarchy) continue;
				if (!Ours(f.transform)) continue;

				Renderer r = f.GetComponent<Renderer>();
				Mesh mesh = f.sharedMesh;
				if (r == null || mesh == null) continue;
				if (!r.enabled) continue;

				// Pieces near the middle and not too wide make up the building's bounds.
				Vector3 c = r.bounds.center;
				Vector3 sz = r.bounds.size;
				// Only pieces whose middle lies within 100 m of the centre on the ground plane and
				// which are under 200 m wide count, so distant ground and sky shapes do not swell
				// the bounds.
				if (c.x * c.x + c.z * c.z < 100f * 100f && sz.x < 200f && sz.z < 200f)
				{
					if (!haveInterior) { interior = r.bounds; haveInterior = true; }
					else interior.Encapsulate(r.bounds);
				}

				// Pieces without a material, or transparent ones, are skipped.
				Material mat = r.sharedMaterial;
				// Render queues above 2450 are drawn after the opaque geometry, so glass and
				// similar see-through pieces are not made solid.
				if (mat == null || mat.renderQueue > 2450)
				{
					skipped++;
					continue;
				}

				// Something that already stops you needs no second collider.
				if (Stops(f.gameObject))
				{
					already++;
					continue;
				}

				// A mesh that cannot be read is left to the shell when it is large or statically batched.
				if (!mesh.isReadable)
				{
					// Large unreadable pieces (over 15 by 15 by 8 m) and batched ones go to the
					// shell, which builds walls from their bounds; small unreadable ones are only
					// counted.
					if (sz.x > 15f && sz.z > 15f && sz.y > 8f || r.isPartOfStaticBatch) shellPieces.Add(r);
					else unreadable++;
					continue;
				}

				GameObject col = new GameObject("On Foot: solid " + f.name);
				col.layer = BuildingLayer;
				// Parented with no world offset, so the collider follows the piece's own transform
				// and scale exactly.
				col.transform.SetParent(f.transform, false);
				MeshCollider mc = col.AddComponent<MeshCollider>();
				mc.sharedMesh = mesh;
				made.Add(col);
				meshes++;
			}

			// The level at which you stand: where the shadow receiver is drawn, or else the bottom of the
			// construction bounds.
			floor = 0f;
			bool have = false;
			Renderer[] rs = Object.FindObjectsOfType<Renderer>();
			for (int i = 0; i < rs.Length; i++)
			{
				Renderer r = rs[i];
				Material m = r.sharedMaterial;
				if (m == null || m.shader == null) continue;
				// The first renderer with a shadow receiver shader sets the floor level; the
				// search stops at it.
				if (!m.shader.name.Contains("Shadow Receiver")) continue;
				floor = r.bounds.center.y;
				have = true;
				break;
			}
			// With no shadow receiver, the bottom of the construction bounds is the floor; if
			// neither exists it stays at 0.
			if (!have && EditorBounds.Instance != null)
				floor = EditorBounds.Instance.constructionBounds.min.y;

			if (!haveInterior)
			{
				// With no pieces near the middle, a building of a standard size around it.
				interior = new Bounds(new Vector3(0, floor + 25, 0), new Vector3(100, 50, 100));
			}

			building = interior;

			walls = "";
			hasShell = shellPieces.Count > 0;
			if (hasShell)
			{
				shellRoom = shellPieces[0].bounds;
				foreach (Renderer r in shellPieces) shellRoom.Encapsulate(r.bounds);

				try
				{
					walls = Shell.Walls(shellPieces, floor, solid.transform, BuildingLayer, made);
				}
				catch (System.Exception ex)
				{
					walls = "the walls could not be found (" + ex.Message + ")";
					Keystone.Kit.Log(Foot.Name, walls + ": " + ex);
				}
			}

			// A floor under it all, wider than the building, its top just below the floor level.
			GameObject fl = new GameObject("On Foot: floor");
			fl.layer = BuildingLayer;
			fl.transform.SetParent(solid.transform, false);
			BoxCollider b = fl.AddComponent<BoxCollider>();
			// 30 m wider than the building on each axis, so walking out of a doorway still leaves
			// ground underfoot.
			b.size = new Vector3(building.size.x + 30f, 2f, building.size.z + 30f);
			// A 2 m box centred 1.02 m below the floor puts its top 0.02 m under it, so it catches
			// falls without lifting you above the real floor.
			b.center = new Vector3(building.center.x, floor - 0.02f - 1f, building.center.z);

			AddParts();
			AddCrew();

			madeMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
			Keystone.Kit.Log(Foot.Name, About);
		}

		/// <summary>
		/// How many pieces were already solid, how many of the craft's shapes and how many of the crew's
		/// vehicles were made solid - kept to tell in the log.
		/// </summary>
		private int already, parts, vehicles;
		private bool hasShell;
		private Bounds shellRoom;

		/// <summary>
		/// Where you start: outside the doorway if asked for, else near where the camera was.
		/// </summary>
		public override bool Start(out Vector3 feet, out float heading, out float pitch)
		{
			// Facing the way the camera faced.
			Vector3 f = lookWas * Vector3.forward;
			heading = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
			pitch = 0f;
			if (atDoor && Door(out feet, out float toward))
			{
				heading = toward;
				atDoor = false;
				return true;
			}
			atDoor = false;

			Vector3 origin = eyeWas;
			// The start is kept at least 1 m under the building's top, so a camera high above the
			// roof still searches inside.
			origin.y = Mathf.Min(origin.y, building.max.y - 1f);

			// Rings every 2.5 m around where the camera was, each with more places on it than the last.
			for (int ring = 0; ring <= 12; ring++)
			{
				// Ring 0 is one place, ring 1 has 12, ring 12 has 56; 13 rings reach 30 m out.
				int spokes = ring == 0 ? 1 : 8 + ring * 4;
				for (int si = 0; si < spokes; si++)
				{
					// Each ring is turned by half a step per ring, so its places fall between
					// those of the ring before.
					float a = (si + 0.5f * ring) / spokes * Mathf.PI * 2f;
					float r = ring * 2.5f;
					Vector3 at = origin + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
					if (Ground(at, out feet) && Fits(feet)) return true;
				}
			}

			// If no ring fits, the middle of the building on the floor is tried last.
			feet = new Vector3(building.center.x, floor, building.center.z);
			return Fits(feet);
		}

		/// <summary>
		/// Stand outside the widest opening in the building's walls, facing in.
		/// </summary>
		private bool Door(out Vector3 feet, out float heading)
		{
			feet = Vector3.zero; heading = 0f;
			Vector3 mouth = new Vector3(building.center.x, floor + 0.6f, building.center.z);

			float reach = Mathf.Max(building.extents.x, building.extents.z) * 1.5f + 20f;
			bool[] open = new bool[360];
			int clear = 0;
			for (int deg = 0; deg < 360; deg++)
			{
				float a = deg * Mathf.PI * 2f / 360f;
				open[deg] = !Physics.Raycast(mouth, new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)), reach, 1 << BuildingLayer, QueryTriggerInteraction.Ignore);
				if (open[deg]) clear++;
			}
			// All closed means no opening; all open means no walls to find one in.
			if (clear == 0 || clear == 360) return false;

			// The search starts at a closed direction, so that no run is cut in two where the circle wraps.
			int seed = System.Array.IndexOf(open, false);
			int best = 0, bestStart = 0, run = 0, runStart = 0;
			for (int i = 1; i <= 360; i++)
			{
				int deg = (seed + i) % 360;
				if (open[deg])
				{
					// runStart counts from the seed, not in degrees, and the seed is added back
					// below.
					if (run == 0) runStart = i;
					run++;
					if (run > best) { best = run; bestStart = runStart; }
				}
				else run = 0;
			}

			// The middle of the widest run: a run of 5 starting at step 10 from a seed of 30 faces
			// 42°.
			float h = (seed + bestStart + 0.5f * (best - 1)) * Mathf.PI * 2f / 360f;
			Vector3 into = new Vector3(Mathf.Sin(h), 0, Mathf.Cos(h));

			// How far the wall is that way: the shell's bounds, or else the first place with no roof overhead.
			float beyond = 0f;
			if (hasShell)
			{
				if (Mathf.Abs(into.x) > 0.001f)
					beyond = ((into.x > 0f ? shellRoom.max.x : shellRoom.min.x) - mouth.x) / into.x;
				if (Mathf.Abs(into.z) > 0.001f)
				{
					float z = ((into.z > 0f ? shellRoom.max.z : shellRoom.min.z) - mouth.z) / into.z;
					beyond = beyond > 0f ? Mathf.Min(beyond, z) : z;
				}
			}
			else
			{
				// Without a shell, the wall is where, stepping out a metre at a time, no roof
				// remains overhead.
				for (float d = 2f; d < reach; d++)
				{
					if (!Physics.Raycast(mouth + into * d, Vector3.up, 200f, 1 << BuildingLayer, QueryTriggerInteraction.Ignore))
					{
						beyond = d;
						break;
					}
				}
			}
			// Less than 2 m out means the opening was not really found.
			if (beyond < 2f) return false;

			Vector3 side = Vector3.Cross(Vector3.up, into);
			for (int pass = 0; pass < 2; pass++)
			{
				// Tried outside the wall first, then just inside it, and along the wall to either
				// side.
				float[] lifts = { 4f, 6f, 2.5f, -2f, -4f };
				float[] along = { 0f, 3f, -3f, 6f, -6f, 9f, -9f };
				foreach (float lift in lifts)
					foreach (float at in along)
					{
						Vector3 from = mouth + into * (beyond + lift) + side * at + Vector3.up * 2f;
						if (!Ground(from, out feet) || !Fits(feet)) continue;

						// On the first pass, only where nothing stands between you and the way in.
						// The second pass takes any place that fits, even with something in the
						// way back in.
						if (pass == 1 || !Physics.SphereCast(feet + Vector3.up * 0.6f, 0.3f, -into, out _, 7f, Solid, QueryTriggerInteraction.Ignore))
						{
							heading = Mathf.Atan2(-into.x, -into.z) * Mathf.Rad2Deg;
							Keystone.Kit.Log(Foot.Name, "walked in by the doorway " + best.ToString("F0") + "° wide, "
								+ beyond.ToString("F1") + " m from the middle; standing " + lift.ToString("F1") + " m outside it, looking " + heading.ToString("F0") + "°");
							return true;
						}
					}
			}

			return false;
		}

		/// <summary>
		/// Where the feet come to rest below a point: the nearest level ground, or ground near the floor's
		/// level if there is any.
		/// </summary>
		private bool Ground(Vector3 above, out Vector3 feet)
		{
			feet = above;
			// The ray reaches 5 m below the floor, or 5 m in all when the point is under the
			// floor.
			RaycastHit[] hits = Physics.RaycastAll(above, Vector3.down, Mathf.Max(5f, above.y - floor + 5f), 1 << BuildingLayer, QueryTriggerInteraction.Ignore);
			float nearest = float.MaxValue, nearestFloor = float.MaxValue;
			bool found = false, onFloor = false;
			Vector3 atFloor = above;
			foreach (RaycastHit hit in hits)
			{
				// Surfaces steeper than about 45 degrees are not ground.
				if (hit.normal.y < 0.7f) continue;
				float off = Mathf.Abs(hit.point.y - floor);
				if (off < 1f && off < nearestFloor)
				{
					nearestFloor = off;
					atFloor = hit.point;
					onFloor = true;
				}
				if (hit.distance < nearest)
				{
					nearest = hit.distance;
					feet = hit.point;
					found = true;
				}
			}
			// Ground within 1 m of the floor level wins over nearer ground such as a shelf or
			// roof.
			if (onFloor) feet = atFloor;
			return found;
		}

		/// <summary>Whether a small capsule standing on the feet is free of anything solid.</summary>
		private bool Fits(Vector3 feet)
		{
			// The capsule's bottom sits 5 cm above the feet, so the ground it stands on does not
			// count as in the way.
			Vector3 bottom = feet + Vector3.up * (Walk.Radius + 0.05f);
			Vector3 top = feet + Vector3.up * (Walk.Height - Walk.Radius);
			return !Physics.CheckCapsule(bottom, top, Walk.Radius, Solid, QueryTriggerInteraction.Ignore);
		}

		#endregion

		#region The craft

		/// <summary>
		/// The craft's trigger colliders get solid copies on the walking layer; ladders and airlocks stay
		/// as they are.
		/// </summary>
		private void AddParts()
		{
			parts = 0;
			if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return;
			foreach (Part p in EditorLogic.fetch.ship.parts)
			{
				if (p == null) continue;

				Collider[] cs = p.GetComponentsInChildren<Collider>();
				for (int i = 0; i < cs.Length; i++)
				{
					Collider c = cs[i];
					if (!c.enabled) continue;
					// Only trigger colliders get a copy; solid ones on the parts layer already
					// stop you.
					if (!c.isTrigger) continue;
					if (c.gameObject.layer != PartsLayer) continue;
					if (c is SphereCollider) continue;
					string n = c.name.ToLowerInvariant();
					// Ladders and airlocks stay triggers so they can still be used.
					if (c.tag == "Ladder" || c.tag == "Airlock" || n.Contains("airlock") || n.Contains("ladder")) continue;

					GameObject hung = null;
					MeshCollider mc = c as MeshCollider;
					if (mc != null && mc.sharedMesh != null)
					{
						hung = new GameObject("On Foot: solid part");
						hung.layer = WalkLayer;
						hung.transform.SetParent(c.transform, false);
						MeshCollider m = hung.AddComponent<MeshCollider>();
						m.sharedMesh = mc.sharedMesh;
						// The copy keeps the original's convex setting.
						m.convex = mc.convex;
					}
					else
					{
						BoxCollider bc = c as BoxCollider;
						if (bc != null)
						{
							hung = new GameObject("On Foot: solid part");
							hung.layer = WalkLayer;
							hung.transform.SetParent(c.transform, false);
							BoxCollider b = hung.AddComponent<BoxCollider>();
							b.center = bc.center;
							b.size = bc.size;
						}
						else
						{
							CapsuleCollider cap = c as CapsuleCollider;
							if (cap != null)
							{
								hung = new GameObject("On Foot: solid part");
								hung.layer = WalkLayer;
								hung.transform.SetParent(c.transform, false);
								CapsuleCollider m = hung.AddComponent<CapsuleCollider>();
								m.center = cap.center;
								m.radius = cap.radius;
								m.height = cap.height;
								m.direction = cap.direction;
							}
						}
					}

					if (hung == null) continue;
					made.Add(hung);
					parts++;
				}
			}
		}

		#endregion

		#region The people

		/// <summary>
		/// The ground crew get a capsule each, and their vehicles a box each.
		/// </summary>
		private void AddCrew()
		{
			crew = 0;

			SpaceCenterCrew[] cs = Object.FindObjectsOfType<SpaceCenterCrew>();
			for (int i = 0; i < cs.Length; i++)
			{
				SpaceCenterCrew c = cs[i];

				Bounds b = default(Bounds);
				bool any = false;
				foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
				{
					if (!r.enabled) continue;
					if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
				}
				if (!any) continue;
				// Shapes under 0.3 m or over 3 m tall are taken not to be a person.
				if (b.size.y < 0.3f || b.size.y > 3f) continue;

				GameObject col = new GameObject("On Foot: solid crew");
				col.layer = WalkLayer;

				// Placed at his feet, upright, and undoing his scale.
				col.transform.SetParent(c.transform, true);
				col.transform.position = new Vector3(b.center.x, b.min.y, b.center.z);
				col.transform.rotation = Quaternion.identity;
				Vector3 s = c.transform.lossyScale;
				// The mean of the three scale axes is undone so the capsule's sizes are world
				// sizes; the floor of 0.0001 avoids dividing by zero.
				float scale = Mathf.Max(0.0001f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f);
				col.transform.localScale = Vector3.one / scale;
				CapsuleCollider cap = col.AddComponent<CapsuleCollider>();
				cap.direction = 1;
				cap.height = b.size.y;
				// The radius is at most 0.24 m, and no more than half the narrower width.
				cap.radius = Mathf.Min(0.24f, 0.5f * Mathf.Min(b.size.x, b.size.z));
				cap.center = new Vector3(0f, 0.5f * b.size.y, 0f);
				made.Add(col);
				crew++;
			}

			// The vehicles on the crew's layer that do not belong to one of the crew.
			vehicles = 0;
			HashSet<Transform> mine = new HashSet<Transform>();
			for (int i = 0; i < cs.Length; i++) mine.Add(cs[i].transform);
			Renderer[] rs = Object.FindObjectsOfType<Renderer>();
			for (int i = 0; i < rs.Length; i++)
			{
				Renderer r = rs[i];
				if (r.gameObject.layer != CrewLayer) continue;
				if (!r.enabled) continue;
				if (!Ours(r.transform)) continue;

				Bounds b = r.bounds;
				Vector3 size = b.size;
				if (Mathf.Max(size.x, size.z) < 1.4f) continue;
				if (size.y < 0.3f) continue;
				if (size.x > 20f || size.z > 20f) continue;

				bool ours = false;
				// A renderer under one of the crew is his, not a vehicle.
				for (Transform t = r.transform; t != null; t = t.parent) if (mine.Contains(t)) { ours = true; break; }
				if (ours) continue;

				GameObject col = new GameObject("On Foot: solid vehicle");
				col.layer = WalkLayer;
				col.transform.SetParent(r.transform, true);
				col.transform.position = r.bounds.center;
				col.transform.rotation = Quaternion.identity;
				Vector3 s = r.transform.lossyScale;
				// Each axis is undone on its own so the box gets the world size of the bounds.
				col.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(s.x)),
					1f / Mathf.Max(0.0001f, Mathf.Abs(s.y)), 1f / Mathf.Max(0.0001f, Mathf.Abs(s.z)));

				BoxCollider box = col.AddComponent<BoxCollider>();
				box.size = size;
				made.Add(col);
				vehicles++;
			}
		}
		#endregion
	}
}
