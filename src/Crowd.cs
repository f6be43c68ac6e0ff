using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
	/// <summary>
	/// Makes the space centre's walking staff step out of the walker's way.
	///
	/// Each late update, every staff member near the walker is nudged sideways: one who is
	/// walking steps aside if their path would come within a metre of the walker's, and one
	/// who is standing gives a little ground, but never more than a metre from where they
	/// stood.
	/// </summary>
	public sealed class Crowd : MonoBehaviour
	{
		/// <summary>
		/// Clear is the passing gap in metres, Ahead the look-ahead in seconds, Near the distance
		/// in metres within which the look-ahead does not matter, Side the most sideways speed in
		/// m/s, and Back the smallest lead time in seconds.
		/// </summary>
		const float Clear = 1f, Ahead = 3f, Near = 4f, Side = 0.6f, Back = 0.4f;
		// How close a standing one may be before giving ground, and how far they give at most.
		const float Room = 1.25f, MostBack = 1f;

		readonly List<SpaceCenterCrew> crew = new List<SpaceCenterCrew>();
		readonly Dictionary<SpaceCenterCrew, Vector3> was = new Dictionary<SpaceCenterCrew, Vector3>();
		readonly Dictionary<SpaceCenterCrew, Vector3> stoodAt = new Dictionary<SpaceCenterCrew, Vector3>();
		Transform walker;
		Vector3 walkerWas;
		float lookAgain;
		bool first = true;

		public static Crowd Join(GameObject holder, Transform walker)
		{
			Crowd crowd = holder.AddComponent<Crowd>();
			crowd.walker = walker;
			return crowd;
		}

		void LateUpdate()
		{
			if (walker == null) return;
			float step = Time.deltaTime;
			// A zero step, as while paused, would divide by zero in the speeds below.
			if (step <= 0f) return;
			if (Time.unscaledTime >= lookAgain)
			{
				lookAgain = Time.unscaledTime + 3f;
				crew.Clear();
				// Searching the whole scene is costly, so it is done only every three seconds.
				crew.AddRange(FindObjectsOfType<SpaceCenterCrew>());
			}

			Vector3 mine = walker.position;
			// Zero on the first frame, because there is no earlier position to measure from.
			Vector3 walk = first ? Vector3.zero : (mine - walkerWas) / step;
			walk.y = 0f;
			walkerWas = mine;
			first = false;
			// Stepping aside can be switched off in the settings; it is on when unset.
			bool asked = Foot.crew == null || Foot.crew.Value;

			foreach (SpaceCenterCrew one in crew)
			{
				if (one == null || !one.isActiveAndEnabled) continue;
				Transform them = one.transform;
				Vector3 at = them.position;

				// How fast they moved since the last frame. Anything over five metres a second
				// is a jump, not a walk, and counts as standing.
				Vector3 going = was.TryGetValue(one, out Vector3 recorded) ? (at - recorded) / step : Vector3.zero;
				going.y = 0f;
				// 25 is five squared.
				if (going.sqrMagnitude > 25f) going = Vector3.zero;

				Vector3 to = mine - at;
				to.y = 0f;
				// Beyond six metres, or when switched off, the standing spot is forgotten and the
				// position kept fresh, so no speed builds up.
				if (!asked || to.sqrMagnitude >= 36f) { stoodAt.Remove(one); was[one] = at; continue; }

				// 0.04 is 0.2 m/s squared: anyone slower counts as standing.
				Vector3 give = going.sqrMagnitude > 0.04f
					? Passing(one, at, going, to, walk, step)
					: Standing(one, at, to, walk, step);
				if (give.sqrMagnitude > 0f) { them.position = at + give; at += give; }
				was[one] = at;
			}
		}

		// A walking one: step aside from the point of closest approach, if it is within a
		// metre and soon enough, and slow down if the walker stands just ahead.
		Vector3 Passing(SpaceCenterCrew one, Vector3 at, Vector3 going, Vector3 to, Vector3 walk, float step)
		{
			stoodAt.Remove(one);
			Vector3 relative = walk - going;
			float speed = relative.sqrMagnitude;
			// Time of closest approach, from the relative motion; never negative, so a pair
			// already parting is measured from now.
			float time = speed > 0.0001f ? Mathf.Max(0f, -Vector3.Dot(to, relative) / speed) : 0f;
			if (time > Ahead && to.sqrMagnitude > Near * Near) return Vector3.zero;
			Vector3 gap = to + relative * time;
			float closest = gap.magnitude, clear = Foot.Of(Foot.passRoom, Clear);
			if (closest >= clear) return Vector3.zero;
			Vector3 goes = going.normalized;
			Vector3 side = Vector3.Cross(Vector3.up, goes);
			// Away from the side the walker will pass on; to the side when head on.
			float across = Vector3.Dot(gap, side);
			Vector3 sideways = Mathf.Abs(across) > 0.05f
				? side * -Mathf.Sign(across) : side;
			float lead = Mathf.Max(time, Back);
			// The nudge closes the gap over the lead time but is capped at Side m/s. Back as the
			// smallest lead keeps it from growing too large when contact is imminent.
			Vector3 give = sideways * (Mathf.Min((clear - closest) / lead, Side) * step);
			// Hold back when walking into a walker who is standing just ahead.
			float ahead = Vector3.Dot(to, goes);
			if (ahead > 0f && ahead < 1.5f && Mathf.Abs(across) < 0.6f && walk.sqrMagnitude < 0.25f)
				give -= goes * (going.magnitude * step * Mathf.Clamp01(1.6f - ahead));
			return give;
		}

		// A standing one: give ground away from the walker, the more the closer they are,
		// and to the side of the walker's path when the walker is moving, but never further
		// than a metre from where they first stood.
		Vector3 Standing(SpaceCenterCrew one, Vector3 at, Vector3 to, Vector3 walk, float step)
		{
			float dist = to.magnitude, room = Foot.Of(Foot.standRoom, Room);
			if (dist >= room || dist < 0.001f) return Vector3.zero;
			// The first spot where they gave ground is the anchor until they leave the six-metre
			// range or start walking.
			if (!stoodAt.TryGetValue(one, out Vector3 anchor)) { anchor = at; stoodAt[one] = anchor; }
			Vector3 back = -to / dist;
			if (walk.sqrMagnitude > 0.04f)
			{
				// Towards the side of the walker's path they already stand on.
				Vector3 side = Vector3.Cross(Vector3.up, walk.normalized);
				back = (back + side * Mathf.Sign(Vector3.Dot(-to, side)) * 0.6f).normalized;
			}
			// At 0.25 m from the walker this is 0.4 × 0.8 × 2 = 0.64 m/s, times the frame step.
			Vector3 give = back * (0.4f * step * (room - dist) / room * 2f);
			Vector3 where = at + give - anchor;
			where.y = 0f;
			// A nudge that would carry them more than a metre from the anchor is refused outright,
			// not shortened.
			if (where.magnitude > MostBack) return Vector3.zero;
			return give;
		}
	}
}
