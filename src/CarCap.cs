using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
	/// <summary>
	/// Caps the crew car's top speed by reshaping each wheel motor's torque curve, so the
	/// motors stop producing torque beyond the target.
	///
	/// The cap is divided by the part's rescale factor, as the curve is on a resized wheel.
	/// The stock curves are put back when the cap is lifted or this goes.
	/// </summary>
	public sealed class CarCap : MonoBehaviour
	{
		Vessel vessel;
		/// <summary>
		/// Holds the curve each motor had before it was first capped, so the cap is never applied
		/// on top of an earlier cap.
		/// </summary>
		readonly Dictionary<ModuleWheels.ModuleWheelMotor, FloatCurve> stock = new Dictionary<ModuleWheels.ModuleWheelMotor, FloatCurve>();
		float applied = -1f, next;

		public static CarCap On(Vessel v)
		{
			return v != null && v.rootPart != null ? v.rootPart.GetComponent<CarCap>() : null;
		}

		void Start()
		{
			Part p = GetComponent<Part>();
			vessel = p != null ? p.vessel : null;
			if (vessel == null) Destroy(this);
		}

		void Update()
		{
			if (Time.unscaledTime < next) return;
			next = Time.unscaledTime + 0.5f;
			if (vessel == null || vessel.rootPart == null || vessel.rootPart.gameObject != gameObject
				|| !CarFrame.Is(vessel)) { Destroy(this); return; }

			// Re-read the limit now and then, so it can be changed, and catch wheels added
			// since.
			float cap = Foot.TopSpeed;
			bool fresh = false;
			foreach (ModuleWheels.ModuleWheelMotor m in Motors())
				if (!stock.ContainsKey(m)) { fresh = true; break; }
			// Applies again only when a new motor appears or the limit moves by more than 0.01.
			if (fresh || Mathf.Abs(cap - applied) > 0.01f) Apply(cap);
		}

		// Read afresh each time, so wheels added to or lost from the vessel are followed.
		IEnumerable<ModuleWheels.ModuleWheelMotor> Motors()
		{
			foreach (Part p in vessel.parts)
			{
				if (p == null) continue;
				foreach (PartModule m in p.Modules)
					if (m is ModuleWheels.ModuleWheelMotor motor)
						yield return motor;
			}
		}

		void Apply(float cap)
		{
			List<ModuleWheels.ModuleWheelMotor> motors = new List<ModuleWheels.ModuleWheelMotor>(Motors());
			foreach (ModuleWheels.ModuleWheelMotor m in motors)
			{
				if (!stock.ContainsKey(m)) stock[m] = m.torqueCurve;
				// The factor is clamped to 0.1 or above, so a zero or tiny factor cannot divide
				// the cap into a huge or infinite speed.
				float scale = Mathf.Max(0.1f, m.part.rescaleFactor);
				// A cap of zero or less puts the stock curve back.
				m.torqueCurve = cap > 0f ? Capped(stock[m], cap / scale) : stock[m];
			}
			if (applied != cap)
				Keystone.Kit.Log(Foot.Name, "the crew car's top speed: "
					+ (cap > 0f ? (cap * 3.6f).ToString("F0") + " km/h" : "the wheels' own")
					+ " (" + motors.Count + " wheel motors)");
			applied = cap;
		}

		// The stock torque sampled up to a little past the cap and tapered to nothing near
		// it. Each key's tangent runs between its neighbours, flat at the end and wherever
		// the torque has run out.
		internal static FloatCurve Capped(FloatCurve original, float cap)
		{
			FloatCurve curve = new FloatCurve();
			// Key positions as fractions of the cap, packed closer near 1 where the taper is
			// steep.
			float[] keys = { 0f, 0.15f, 0.3f, 0.45f, 0.6f, 0.75f, 0.85f, 0.9f, 0.94f, 0.97f, 1f, 1.03f, 1.1f };
			float[] torque = new float[keys.Length];
			for (int i = 0; i < keys.Length; i++)
				torque[i] = Mathf.Max(0f, original.Evaluate(keys[i] * cap)) * Taper(keys[i]);
			for (int i = 0; i < keys.Length; i++)
			{
				// The speed axis is the fraction times the cap, so the gaps between keys are
				// scaled by the cap. The cap must be above zero or these slopes divide by zero.
				float slope = i == 0 ? (torque[1] - torque[0]) / ((keys[1] - keys[0]) * cap)
					: i == keys.Length - 1 ? 0f
					: (torque[i + 1] - torque[i - 1]) / ((keys[i + 1] - keys[i - 1]) * cap);
				// A flat tangent next to zero torque keeps the curve from dipping below zero
				// between keys.
				if (torque[i] <= 0f || i + 1 < keys.Length && torque[i + 1] <= 0f) slope = 0f;
				curve.Add(keys[i] * cap, torque[i], slope, slope);
			}
			return curve;
		}

		// Full torque up to 85% of the cap, easing smoothly to none at 103%.
		static float Taper(float x)
		{
			if (x <= 0.85f) return 1f;
			if (x >= 1.03f) return 0f;
			// At x = 0.94 this gives 1 - SmoothStep(0.5) = 0.5.
			return 1f - Mathf.SmoothStep(0f, 1f, (x - 0.85f) / 0.18f);
		}

		void OnDestroy()
		{
			// Put the stock curves back.
			foreach (KeyValuePair<ModuleWheels.ModuleWheelMotor, FloatCurve> p in stock)
				if (p.Key != null) p.Key.torqueCurve = p.Value;
			stock.Clear();
		}
	}
}
