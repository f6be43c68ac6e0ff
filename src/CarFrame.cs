using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
    /// <summary>
    /// The crew car's frame: a rover body named as the crew car, with four wheels,
    /// a seat and a crate, and which way it stands.
    /// </summary>
    public sealed class CarFrame
    {
        public const string Body    = "roverBody.v2";
        public const string Seat    = "seatExternalCmd";
        public const string Crate   = "smallCargoContainer";
        public const string WheelPart = "roverWheel1";
        public const string Lamp    = "spotLight1.v2";

        /// <summary>The stock wheel's radius.</summary>
        public const float WheelRadius = 0.378f;

        public Vessel Vessel;
        public Part Root;
        public Part SeatPart;
        public Part CratePart;
        public readonly List<Part> Wheels = new List<Part>();
        public readonly List<Transform> Pivots = new List<Transform>();
        public Transform SeatPivot;

        public Vector3 Origin;
        public Vector3 Up, Forward, Right;

        public static bool Is(Vessel v)
        {
            if (v == null || !v.loaded || v.rootPart == null || v.rootPart.partInfo == null
                || v.rootPart.partInfo.name != Body)
                return false;
            // Told apart from other rovers by its name.
            if (v.vesselName == null
                || v.vesselName.IndexOf("Crew Car", System.StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            int wheels = 0;
            bool seat = false, crate = false;
            foreach (Part p in v.parts)
            {
                if (p == null || p.partInfo == null) continue;
                if (p.partInfo.name == WheelPart) wheels++;
                else if (p.partInfo.name == Seat) seat = true;
                else if (p.partInfo.name == Crate) crate = true;
            }
            // Exactly four wheels are needed, because Work takes its planes from four wheel
            // pivots.
            return wheels == 4 && seat && crate;
        }

        /// <summary>
        /// The car's frame, or null when it is not the crew car or is badly built: the
        /// wheels stand where they are now, and the rest of what the frame knows is
        /// measured to that.
        /// </summary>
        public static CarFrame Of(Vessel v)
        {
            if (!Is(v)) return null;
            CarFrame f = new CarFrame { Vessel = v, Root = v.rootPart };
            foreach (Part p in v.parts)
            {
                if (p.partInfo.name == WheelPart)
                {
                    Transform pivot = p.FindModelTransform("WheelPivot");
                    // A wheel with no pivot leaves the frame unusable, so no frame is made.
                    if (pivot == null) return null;
                    f.Wheels.Add(p);
                    f.Pivots.Add(pivot);
                }
                else if (p.partInfo.name == Seat)
                {
                    f.SeatPart = p;
                    // Where the seat has no pivot of its own, its part's transform is used
                    // instead.
                    f.SeatPivot = p.FindModelTransform("seatPivot") ?? p.transform;
                }
                else if (p.partInfo.name == Crate)
                    f.CratePart = p;
            }
            if (f.Pivots.Count != 4 || f.SeatPart == null || f.CratePart == null) return null;
            f.Work();
            return f;
        }

        /// <summary>
        /// Its own up, from the wheels, its forward, from the crate to the seat, and its
        /// origin, on the ground under the middle of its wheels.
        /// </summary>
        public void Work()
        {
            Vector3 center = Vector3.zero;
            foreach (Transform pivot in Pivots) center += pivot.position;
            center /= Pivots.Count;

            // Of the planes through pairs of wheels, the largest, turned to the seat's
            // side, gives up.
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    Vector3 n = Vector3.Cross(Pivots[i].position - center, Pivots[j].position - center);
                    // Each normal is turned to the seat's side of the wheels, so up points the way
                    // the seat does.
                    if (Vector3.Dot(n, SeatPivot.position - center) < 0f) n = -n;
                    // Only the longest cross product is kept, taken from the two wheels that lie
                    // most apart around the middle; the pairs of a wheel with itself give zero and
                    // never win.
                    if (n.sqrMagnitude > sum.sqrMagnitude) sum = n;
                }
            Up = sum.normalized;

            // Forward is flattened into the wheel plane, so Forward, Up and Right are at right
            // angles.
            Vector3 ahead = Vector3.ProjectOnPlane(SeatPivot.position - CratePart.transform.position, Up);
            Forward = ahead.normalized;
            Right = Vector3.Cross(Up, Forward);

            // The origin is one stock wheel radius below the middle of the pivots, taken to be the
            // ground under the axles.
            Origin = center - Up * WheelRadius;
        }

        /// <summary>How far a wheel's rim is from its axle, at its size, or the stock wheel's where it has no wheel module.</summary>
        public static float RollingRadius(Part wheel)
        {
            ModuleWheelBase module = wheel != null ? wheel.FindModuleImplementing<ModuleWheelBase>() : null;
            // The module's radius is multiplied by the part's rescale factor: a 0.5 m radius at
            // 1.5 gives 0.75 m.
            return module != null ? module.radius * wheel.rescaleFactor : WheelRadius;
        }

        /// <summary>A world point, as the frame has it: across, up, and along.</summary>
        public Vector3 Local(Vector3 world)
        {
            Vector3 d = world - Origin;
            return new Vector3(Vector3.Dot(d, Right), Vector3.Dot(d, Up), Vector3.Dot(d, Forward));
        }

        /// <summary>With +Y up and +Z forwards.</summary>
        public Quaternion Rotation
        {
            get { return Quaternion.LookRotation(Forward, Up); }
        }
    }

    /// <summary>
    /// Every half second in flight: gives each loaded crew car its speed cap, and its
    /// tug where that is wanted and ready, or takes the tug off where it is not wanted.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class CarLook : MonoBehaviour
    {
        private float next;

        void Update()
        {
            // Unscaled time is used, so the check still runs every half second of real time when
            // the game is slowed, sped up or paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            // When the tug option has never been set, the tug is wanted.
            bool wanted = Foot.tug == null || Foot.tug.Value;
            for (int i = 0; i < FlightGlobals.VesselsLoaded.Count; i++)
            {
                Vessel v = FlightGlobals.VesselsLoaded[i];
                if (v == null || v.rootPart == null) continue;
                // The cap is added only once to a root part, and an error adding it is logged so
                // that the tug is still dealt with.
                if (v.rootPart.GetComponent<CarCap>() == null && CarFrame.Is(v))
                    try
                    {
                        // The car's own top speed.
                        v.rootPart.gameObject.AddComponent<CarCap>();
                    }
                    catch (System.Exception ex) { Keystone.Kit.Log(Foot.Name, "could not set the crew car's top speed: " + ex); }
                Tug tug = v.rootPart.GetComponent<Tug>();
                // A car that already has a tug is left with it, unless the tug is no longer
                // wanted.
                if (tug != null) { if (!wanted) Destroy(tug); continue; }
                // A tug is added only to a crew car, and only when the tug's model is ready;
                // otherwise the same car is tried again in half a second.
                if (wanted && CarFrame.Is(v) && TugModel.Ready(out _))
                    try { v.rootPart.gameObject.AddComponent<Tug>(); }
                    catch (System.Exception e) { Keystone.Kit.Log(Foot.Name, "could not dress the crew car: " + e); }
            }
        }
    }

}
