using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
	/// <summary>
	/// Draws a crew car as a baggage tug: body, deck, interior, steering wheel and four tyres,
	/// hung off the root part, with the stock parts' own renderers hidden.
	///
	/// The tyres are posed from the car's wheel pivots once it has come to rest. Each one
	/// follows the pivot furthest towards its corner. After that it is turned by the distance
	/// that wheel has rolled, steered as it steers and lifted as its suspension moves. The
	/// lamps follow the stock lights and the brakes.
	/// </summary>
	public sealed class Tug : MonoBehaviour
	{
		// Where the tug's tyres stand under its origin, and how big they are.
		const float Track = 0.6f, AxleFront = 0.85f, AxleBack = -0.85f, TyreRadius = 0.275f;

		/// <summary>
		/// Slots 0 and 1 are the front tyres and 2 and 3 the back; even slots are on the left and
		/// odd slots on the right.
		/// </summary>
		readonly Transform[] tyres = new Transform[4];
		readonly Vector3[] places = new Vector3[4];
		/// <summary>
		/// Index into frame.Pivots and frame.Wheels, chosen afresh each time Pose runs.
		/// </summary>
		readonly int[] follows = new int[4];
		readonly Vector3[] axles = new Vector3[4], spokes = new Vector3[4], lastSpoke = new Vector3[4];
		/// <summary>
		/// rest is each wheel's lift when posed, spin the tyre's roll angle in degrees, and rolling
		/// the wheel's rolling radius.
		/// </summary>
		readonly float[] rest = new float[4], spin = new float[4], rolling = new float[4];
		readonly List<Renderer> hidden = new List<Renderer>();
		List<ModuleLight> lights = new List<ModuleLight>();
		Part root;
		Vessel vessel;
		CarFrame frame;
		GameObject top;
		Transform interior, steering;
		TugModel.Piece steeringPiece;
		const float SteeringRatio = 8f; // steering wheel degrees per degree of front wheel yaw
		MeshRenderer bodyRenderer;
		TugModel.Piece bodyPiece;
		MaterialPropertyBlock glow;
		float posedAt = -1f, nextLook;
		bool posed;
		/// <summary>
		/// Negative while the car is moving; otherwise the time it came to rest.
		/// </summary>
		float settledSince = -1f;

		public static Tug On(Vessel v)
		{
			return v != null && v.rootPart != null ? v.rootPart.GetComponent<Tug>() : null;
		}

		void Start()
		{
			root = GetComponent<Part>();
			vessel = root != null ? root.vessel : null;
			frame = CarFrame.Of(vessel);
			if (frame == null) { Destroy(this); return; }
			Build();
			// This first pose can be taken before the car has settled, so Update poses again once
			// it has stood still.
			Pose();
			Hide();
			Keystone.Kit.Log(Foot.Name, "the crew car '" + vessel.vesselName + "' is drawn as a baggage tug");
		}

		void Build()
		{
			// Parented to the root part rather than the vessel's root transform, so that a
			// decoupled car carries its own tug with it.
			top = new GameObject("OnFoot tug");
			top.transform.SetParent(root.transform, false);
			top.layer = root.gameObject.layer;

			bodyPiece = TugModel.Get("body");
			bodyRenderer = Draw("body", top.transform);
			Draw("deck", top.transform);
			interior = Draw("interior", top.transform).transform;
			steeringPiece = TugModel.Get("steering");
			steering = Draw("steering", interior).transform;
			steering.localPosition = steeringPiece.Position;
			steering.localRotation = steeringPiece.Rotation;

			for (int i = 0; i < 4; i++)
			{
				// For example, slot 3 is right and back, so it sits at (0.6, 0.275, -0.85): its
				// bottom is at the origin's height.
				places[i] = new Vector3(
					(i & 1) == 0 ? -Track : Track,
					TyreRadius,
					i < 2 ? AxleFront : AxleBack);
				tyres[i] = Draw("tyre", top.transform).transform;
				tyres[i].name = "tyre " + ((i & 1) == 0 ? "left " : "right ") + (i < 2 ? "front" : "back");
			}
			glow = new MaterialPropertyBlock();
		}

		MeshRenderer Draw(string piece, Transform parent)
		{
			TugModel.Piece p = TugModel.Get(piece);
			GameObject g = new GameObject(piece) { layer = parent.gameObject.layer };
			g.transform.SetParent(parent, false);
			g.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
			MeshRenderer r = g.AddComponent<MeshRenderer>();
			r.sharedMaterials = p.Materials;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
			r.receiveShadows = true;
			return r;
		}

		// The stock lights stay on, but their Light components are moved to the tug's
		// headlamps, and put back where they were when the tug goes.
		sealed class Beam { public Light Light; public bool Right; public Vector3 Position; public Quaternion Rotation; }
		readonly List<Beam> beams = new List<Beam>();

		public void Pose()
		{
			frame.Work();
			top.transform.position = frame.Origin;
			top.transform.rotation = frame.Rotation;
			interior.localPosition = frame.Local(frame.SeatPivot.position);

			for (int i = 0; i < 4; i++)
			{
				// The pivot furthest towards this tyre's corner is the wheel it follows.
				int best = -1;
				// If the frame has no pivots, best stays -1 and the lookups below throw.
				float bestReach = float.MinValue;
				for (int p = 0; p < frame.Pivots.Count; p++)
				{
					Vector3 local = frame.Local(frame.Pivots[p].position);
					// Dot product with the corner's direction in x and z, so a pivot at the front
					// right scores highest for slot 1.
					float reach = local.x * places[i].x + local.z * places[i].z;
					if (reach > bestReach) { bestReach = reach; best = p; }
				}
				follows[i] = best;

				// The pivot's own axis nearest the car's right is its axle; the next one is a spoke.
				Transform pivot = frame.Pivots[best];
				Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
				int axleAxis = 0;
				float axleAlign = 0f;
				for (int a = 0; a < 3; a++)
				{
					float along = Vector3.Dot(pivot.TransformDirection(axes[a]), frame.Right);
					if (Mathf.Abs(along) > Mathf.Abs(axleAlign)) { axleAlign = along; axleAxis = a; }
				}
				// The sign makes every stored axle point towards the car's right, whichever way
				// the pivot is mounted.
				axles[i] = axes[axleAxis] * Mathf.Sign(axleAlign);
				spokes[i] = axes[(axleAxis + 1) % 3];
				// Taken as a baseline, so the roll counted in LateUpdate starts from this pose.
				lastSpoke[i] = Spoke(i);
				rest[i] = Lift(i);
				rolling[i] = CarFrame.RollingRadius(frame.Wheels[best]);
			}

			// Gather the stock lights afresh, remembering where each beam sat.
			lights.Clear();
			// Puts back the beams from the last pose before they are gathered again; otherwise the
			// tug's lamp position would be saved as the stock one.
			Restore();
			foreach (Part p in vessel.parts)
			{
				ModuleLight l = p.FindModuleImplementing<ModuleLight>();
				if (l == null) continue;
				lights.Add(l);
				if (l.lights == null) continue;
				// The side of the tug a light's part sits on decides which headlamp its beam
				// shines from.
				bool right = top.transform.InverseTransformPoint(p.transform.position).x >= 0f;
				foreach (Light light in l.lights)
				{
					if (light == null) continue;
					beams.Add(new Beam { Light = light, Right = right, Position = light.transform.localPosition,
						Rotation = light.transform.localRotation });
				}
			}
			posedAt = Time.time;
			// Places tyres, lamps and beams at once, without waiting for the next frame.
			LateUpdate();
		}

		void Restore()
		{
			foreach (Beam b in beams)
			{
				if (b.Light == null) continue;
				b.Light.transform.localPosition = b.Position;
				b.Light.transform.localRotation = b.Rotation;
			}
			beams.Clear();
		}

		// How far the wheel sits below its pivot, measured along the tug's up.
		float Lift(int i)
		{
			return Vector3.Dot(frame.Pivots[follows[i]].position - frame.Wheels[follows[i]].transform.position, top.transform.up);
		}

		// The direction of the spoke in the tug's frame, with what runs along the axle taken
		// out, so it can be compared between one frame and the next.
		Vector3 Spoke(int i)
		{
			Transform pivot = frame.Pivots[follows[i]];
			Vector3 axle = top.transform.InverseTransformDirection(pivot.TransformDirection(axles[i]));
			return Vector3.ProjectOnPlane(top.transform.InverseTransformDirection(pivot.TransformDirection(spokes[i])), axle).normalized;
		}

		void Hide()
		{
			// Every part's renderers, bar kerbals and the cargo container.
			foreach (Part p in vessel.parts)
			{
				if (p == null || p.partInfo == null || p.isKerbalEVA()) continue;
				if (p.partInfo.name == CarFrame.Crate) continue;
				foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
				{
					if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
					// Not the tug's own.
					if (top != null && r.transform.IsChildOf(top.transform)) continue;
					// Renderers that are already off are neither recorded nor turned back on by
					// OnDestroy.
					if (!r.enabled) continue;
					r.enabled = false;
					hidden.Add(r);
				}
			}
		}

		void Update()
		{
			if (Time.unscaledTime < nextLook) return;
			// These checks run only twice a second, on unscaled time, so they go on while the game
			// is paused or sped up.
			nextLook = Time.unscaledTime + 0.5f;
			if (vessel == null || root == null || !CarFrame.Is(vessel) || vessel.rootPart != root
				|| CarFrame.Of(vessel) == null)
			{
				// Joined to something bigger, lifted off, or split up.
				Destroy(this);
				return;
			}
			// Pose again once the car has stood still for a second, and whenever its
			// suspension has drifted since.
			bool standing = (vessel.Landed || vessel.situation == Vessel.Situations.PRELAUNCH
				|| vessel.situation == Vessel.Situations.LANDED) && vessel.srfSpeed < 0.2;
			if (!standing) { settledSince = -1f; }
			else if (settledSince < 0f) { settledSince = Time.time; }
			if (standing && Time.time - settledSince > 1f)
			{
				// Drift is the average lift change across the four wheels; beyond 1 cm the rest
				// heights are taken again.
				if (!posed || Drift() > 0.01f)
				{
					posed = true;
					Pose();
				}
			}
			// Run on every check, so renderers of parts added or switched back on later are hidden
			// too.
			Hide();
		}

		// How far the wheels have settled since they were posed, on average.
		float Drift()
		{
			float s = 0f;
			for (int i = 0; i < 4; i++) s += Mathf.Abs(Lift(i) - rest[i]);
			return s / 4f;
		}

		void LateUpdate()
		{
			if (top == null || frame == null) return;
			float steer = 0f;
			for (int i = 0; i < 4; i++)
			{
				Transform pivot = frame.Pivots[follows[i]];
				if (pivot == null) continue;
				Vector3 axle = top.transform.InverseTransformDirection(pivot.TransformDirection(axles[i]));
				// Yaw of the axle about the tug's up: 0 when it points straight right, positive
				// when the front turns right.
				float yaw = Mathf.Atan2(-axle.z, axle.x) * Mathf.Rad2Deg;
				// The average of the two front tyres' yaws drives the steering wheel.
				if (i < 2) steer += yaw * 0.5f;

				Vector3 spoke = Spoke(i);
				float turned = Vector3.SignedAngle(lastSpoke[i], spoke,
					Vector3.ProjectOnPlane(axle, Vector3.up).normalized);
				lastSpoke[i] = spoke;
				// A jump of 90° or more between frames is treated as a reset, not a roll. The
				// ratio makes the tyre cover the same ground as the real wheel: a 0.55 m wheel
				// turning 10° spins the 0.275 m tyre 20°.
				if (Mathf.Abs(turned) < 90f) spin[i] = Mathf.Repeat(spin[i] + turned * (rolling[i] / TyreRadius), 360f);

				float settled = Lift(i) - rest[i];
				Transform tyre = tyres[i];
				// Clamped to ±0.2 m so the tyre cannot leave its arch.
				tyre.localPosition = places[i] + new Vector3(0f, Mathf.Clamp(settled, -0.2f, 0.2f), 0f);
				tyre.localRotation = Quaternion.Euler(0f, yaw, 0f)
					* Quaternion.AngleAxis(spin[i], Vector3.right)
					* (places[i].x < 0f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);
			}

			if (steering != null)
				steering.localRotation = steeringPiece.Rotation * Quaternion.AngleAxis(-steer * SteeringRatio, Vector3.forward);

			Lamps();

			// The stock beams shine from the tug's headlamps, a little downwards.
			foreach (Beam b in beams)
			{
				if (b.Light == null) continue;
				// Headlamp position in the tug's frame: 0.46 m either side, 0.52 m up, 1.54 m
				// forward.
				b.Light.transform.position = top.transform.TransformPoint(new Vector3(b.Right ? 0.46f : -0.46f, 0.52f, 1.54f));
				b.Light.transform.rotation = top.transform.rotation * Quaternion.Euler(6f, 0f, 0f);
			}
		}

		void Lamps()
		{
			if (bodyRenderer == null || bodyPiece == null) return;
			// Headlamps and beacon follow the stock lights; the tail lamps the brakes as well.
			bool beam = false;
			foreach (ModuleLight l in lights) if (l != null && l.isOn) { beam = true; break; }
			bool brake = vessel.ActionGroups[KSPActionGroup.Brakes];
			Set("headlamp", beam ? new Color(1.6f, 1.55f, 1.4f) : Color.black);
			Set("taillamp", brake ? new Color(1.8f, 0.12f, 0.06f)
				: beam ? new Color(0.7f, 0.05f, 0.03f) : Color.black);
			float wave = Mathf.Repeat(Time.time * 1.3f, 1f);
			// The sine raised to the sixth power gives a short flash in each cycle of about 0.77
			// s, and darkness for the rest.
			float beacon = beam ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(wave * Mathf.PI * 2f)), 6f) : 0f;
			Set("beacon", new Color(1.6f, 0.75f, 0.08f) * beacon);
		}

		void Set(string lamp, Color colour)
		{
			if (!bodyPiece.Lamps.TryGetValue(lamp, out int submesh)) return;
			glow.Clear();
			glow.SetColor("_EmissiveColor", colour);
			// Only that submesh's material has its emission changed.
			bodyRenderer.SetPropertyBlock(glow, submesh);
		}

		void OnDestroy()
		{
			foreach (Renderer r in hidden) if (r != null) r.enabled = true;
			Restore();
			hidden.Clear();
			if (top != null) Destroy(top);
		}
	}
}
