// A plain stand-in for the game's parts: Part and its modules, and PartLoader with the stock parts
// the crew car is built of, each a prefab kept (inactive) across scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public float rescaleFactor = 1f;
    /// <summary>How many kerbals it seats (inside, or an external seat's one).</summary>
    internal int seats;

    /// <summary>The part's modules: its PartModule components.</summary>
    public PartModuleList Modules { get { return new PartModuleList(this); } }

    /// <summary>A transform of that name anywhere under the part.</summary>
    public Transform FindModelTransform(string childName) { return Find(transform, childName); }

    static Transform Find(Transform t, string name)
    {
        foreach (Transform c in t)
        {
            if (c.name == name) return c;
            Transform f = Find(c, name);
            if (f != null) return f;
        }
        return null;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t) return t;
        return null;
    }

    public bool isKerbalEVA() { return partInfo != null && partInfo.name.StartsWith("kerbalEVA", StringComparison.Ordinal); }
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly Part part;
    internal PartModuleList(Part part) { this.part = part; }
    public IEnumerator<PartModule> GetEnumerator() { return ((IEnumerable<PartModule>)part.GetComponents<PartModule>()).GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class PartModule : MonoBehaviour
{
    public Part part;
}

public class ModuleWheelBase : PartModule
{
    public float radius;
}

namespace ModuleWheels
{
    public class ModuleWheelMotor : PartModule
    {
        public FloatCurve torqueCurve = new FloatCurve();

        // Each copy of the part has its own curve.
        protected override void Cloned(Func<Object, Object> map) { torqueCurve = torqueCurve != null ? torqueCurve.Copy() : null; }
    }
}

public class ModuleLight : PartModule
{
    public List<Light> lights = new List<Light>();
    public bool isOn;

    protected override void Cloned(Func<Object, Object> map) { lights = lights.ConvertAll(l => (Light)map(l)); }
}

public class KerbalSeat : PartModule { }

public class AvailablePart
{
    public string name, title;
    public float cost;
    public Part partPrefab;
}

public static class PartLoader
{
    internal static readonly List<AvailablePart> parts = new List<AvailablePart>();
    static GameObject shelf;

    public static AvailablePart getPartInfoByName(string partname) { return parts.Find(p => p.name == partname); }

    /// <summary>Makes the stock parts afresh: prefabs under an inactive holder kept across scenes.</summary>
    internal static void Load()
    {
        if (shelf != null) Object.DestroyImmediate(shelf);
        parts.Clear();
        shelf = new GameObject("PartLoader prefabs");
        shelf.SetActive(false);
        Object.DontDestroyOnLoad(shelf);

        Make("roverBody.v2", "Probodobodyne RoveMate", 800f, new Vector3(1.25f, 0.45f, 2.3f));

        Part wheel = Make("roverWheel1", "RoveMax Model M1", 450f, new Vector3(0.3f, 0.76f, 0.76f));
        Child(wheel, "WheelPivot", Vector3.zero);
        Module<ModuleWheelBase>(wheel).radius = 0.378f;
        // The stock motor's pull: full at rest, 60% at 10 m/s, none from 26.4 m/s (95 km/h).
        FloatCurve torque = Module<ModuleWheels.ModuleWheelMotor>(wheel).torqueCurve;
        torque.Add(0f, 1f, 0f, 0f);
        torque.Add(10f, 0.6f, -0.035f, -0.035f);
        torque.Add(26.4f, 0f, 0f, 0f);

        Part seat = Make("seatExternalCmd", "EAS-1 External Command Seat", 200f, new Vector3(0.6f, 0.7f, 0.6f));
        Module<KerbalSeat>(seat);
        Child(seat, "seatPivot", new Vector3(0f, 0.15f, 0f));
        seat.seats = 1;

        Make("smallCargoContainer", "SC-62 Portable Container", 400f, new Vector3(0.6f, 0.6f, 0.6f));

        Part lamp = Make("spotLight1.v2", "Illuminator Mk1", 100f, new Vector3(0.2f, 0.2f, 0.3f));
        Module<ModuleLight>(lamp).lights.Add(Child(lamp, "light", new Vector3(0f, 0f, 0.15f)).gameObject.AddComponent<Light>());
    }

    // A part prefab drawn as a box of that size.
    static Part Make(string name, string title, float cost, Vector3 size)
    {
        var g = new GameObject(name);
        g.transform.SetParent(shelf.transform, false);
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        g.AddComponent<MeshRenderer>();
        Part p = g.AddComponent<Part>();
        p.partInfo = new AvailablePart { name = name, title = title, cost = cost, partPrefab = p };
        parts.Add(p.partInfo);
        return p;
    }

    static T Module<T>(Part p) where T : PartModule
    {
        T m = p.gameObject.AddComponent<T>();
        m.part = p;
        return m;
    }

    static Transform Child(Part p, string name, Vector3 at)
    {
        var g = new GameObject(name);
        g.transform.SetParent(p.transform, false);
        g.transform.localPosition = at;
        return g.transform;
    }
}
