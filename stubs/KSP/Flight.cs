// A plain stand-in for the game's flight: a new launch, and the vessel it builds from the craft file's
// parts (copies of the stock prefabs) standing at the site, with FlightGlobals and action groups.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

[Flags]
public enum KSPActionGroup
{
    None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64,
    Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048,
    Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536
}

public class ActionGroupList
{
    KSPActionGroup on;

    public bool this[KSPActionGroup group]
    {
        get { return group != KSPActionGroup.None && (on & group) == group; }
        set { on = value ? on | group : on & ~group; }
    }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public string vesselName, landedAt;
    public Part rootPart;
    public List<Part> parts = new List<Part>();
    public bool loaded, Landed;
    public Situations situation;
    public double srfSpeed;
    public ActionGroupList ActionGroups = new ActionGroupList();

    void OnDestroy() { FlightGlobals.VesselsLoaded.Remove(this); }
}

public static class FlightGlobals
{
    public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
}

public class FlightDriver
{
    internal sealed class Launch { public string path, flag, site; public VesselCrewManifest crew; }
    internal static Launch launch;

    /// <summary>Launches the craft file at the site with that crew: the flight scene is loaded with it.</summary>
    public static void StartWithNewLaunch(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        launch = new Launch { path = fullFilePath, flag = missionFlagURL, site = launchSiteName, crew = manifest };
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
}

public static partial class StandIn
{
    /// <summary>
    /// The pending launch's vessel: the craft's parts placed as the craft has them about its root part,
    /// the whole stood on the site's ground (y = 0) by its wheels, its crew assigned.
    /// </summary>
    internal static void BuildFlight()
    {
        FlightDriver.Launch l = FlightDriver.launch;
        FlightDriver.launch = null;
        FlightGlobals.VesselsLoaded.Clear();
        ConfigNode craft = l != null ? ConfigNode.Load(l.path) : null;
        if (craft == null) return;

        var g = new GameObject(craft.GetValue("ship") ?? "Untitled Craft");
        Vessel v = g.AddComponent<Vessel>();
        v.vesselName = g.name;
        Vector3 rootAt = Vector3.zero;
        Quaternion rootTurn = Quaternion.identity;
        foreach (ConfigNode node in craft.GetNodes("PART"))
        {
            string name = KSPUtil.GetPartName(node.GetValue("part") ?? "");
            AvailablePart info = PartLoader.getPartInfoByName(name);
            if (info == null) continue;
            Vector3 at = Floats(node.GetValue("pos"), 3, out float[] p) ? new Vector3(p[0], p[1], p[2]) : Vector3.zero;
            Quaternion turn = Floats(node.GetValue("rot"), 4, out float[] q) ? Turn(q) : Quaternion.identity;
            // The first part is the root; the others are placed about it.
            if (v.rootPart == null) { rootAt = at; rootTurn = turn; }
            Part part = Object.Instantiate(info.partPrefab);
            part.gameObject.name = name;
            part.transform.SetParent(g.transform, false);
            part.transform.localPosition = Quaternion.Inverse(rootTurn) * (at - rootAt);
            part.transform.localRotation = Quaternion.Inverse(rootTurn) * turn;
            part.vessel = v;
            v.parts.Add(part);
            if (v.rootPart == null) v.rootPart = part;
        }

        // Stood on the ground by its lowest wheel's rim, or else by its lowest part.
        float lowest = float.MaxValue;
        foreach (Part part in v.parts)
        {
            ModuleWheelBase wheel = part.FindModuleImplementing<ModuleWheelBase>();
            Transform pivot = part.FindModelTransform("WheelPivot") ?? part.transform;
            if (wheel != null) lowest = Mathf.Min(lowest, pivot.position.y - wheel.radius * part.rescaleFactor);
        }
        if (lowest == float.MaxValue) foreach (Part part in v.parts) lowest = Mathf.Min(lowest, part.transform.position.y);
        if (lowest != float.MaxValue) g.transform.position = new Vector3(0f, -lowest, 0f);

        if (l.crew != null)
            foreach (PartCrewManifest pm in l.crew.PartManifests)
                foreach (ProtoCrewMember k in pm.GetPartCrew())
                    if (k != null) k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;

        v.loaded = true;
        v.Landed = true;
        v.situation = Vessel.Situations.PRELAUNCH;
        v.landedAt = l.site;
        FlightGlobals.VesselsLoaded.Add(v);
        if (HighLogic.CurrentGame != null) HighLogic.CurrentGame.flightState.protoVessels.Add(new ProtoVessel(v));
    }

    // "x,y,z" as floats.
    static bool Floats(string text, int count, out float[] f)
    {
        f = new float[count];
        string[] s = (text ?? "").Split(',');
        if (s.Length != count) return false;
        for (int i = 0; i < count; i++)
            if (!float.TryParse(s[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
        return true;
    }

    static Quaternion Turn(float[] q)
    {
        float m = (float)Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
        return m > 1e-6f ? new Quaternion(q[0] / m, q[1] / m, q[2] / m, q[3] / m) : Quaternion.identity;
    }
}
