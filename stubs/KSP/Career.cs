// A plain stand-in for the game's career: the game and its modes, funds, research, the crew roster and
// crew manifests, the flight state, and saving; with StandIn's new game and its test set-ups.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public class Game
{
    public enum Modes { SANDBOX = 0, CAREER = 1, SCENARIO = 2, SCENARIO_NON_RESUMABLE = 3, SCIENCE_SANDBOX = 4, MISSION = 5, MISSION_BUILDER = 6 }

    public Modes Mode;
    public FlightState flightState = new FlightState();
    public KerbalRoster CrewRoster = new KerbalRoster();
    public string flagURL = "Squad/Flags/default";
}

[System.Flags]
public enum TransactionReasons { None = 0, ContractAdvance = 1, ContractReward = 2, ContractPenalty = 4, VesselRollout = 8, VesselRecovery = 16, VesselLoss = 32 }

public class Funding
{
    /// <summary>There in a career only.</summary>
    public static Funding Instance { get; internal set; }
    public double Funds { get; private set; }

    internal Funding(double funds) { Funds = funds; }

    public void AddFunds(double value, TransactionReasons reason) { Funds += value; }
}

public class ResearchAndDevelopment
{
    /// <summary>There in a career or science game only.</summary>
    public static ResearchAndDevelopment Instance { get; internal set; }
    internal readonly HashSet<string> purchased = new HashSet<string>();

    /// <summary>Whether the part has been researched and bought; anything goes where nothing is researched.</summary>
    public static bool PartModelPurchased(AvailablePart ap)
    {
        return Instance == null || ap != null && Instance.purchased.Contains(ap.name);
    }
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }

    public string name, trait;
    public RosterStatus rosterStatus;
}

public class KerbalRoster
{
    public static string pilotTrait = "Pilot";
    internal readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();

    public IEnumerable<ProtoCrewMember> Crew { get { return crew; } }

    /// <summary>
    /// A manifest with a PartCrewManifest per PART of the craft. Parts with seats inside are filled with
    /// available kerbals not yet aboard; an external seat is given no default crew.
    /// </summary>
    public VesselCrewManifest DefaultCrewForVessel(ConfigNode vesselNode, VesselCrewManifest previous = null,
        bool autohire = true, bool usePreviousVCMToFill = false)
    {
        var m = new VesselCrewManifest();
        foreach (ConfigNode node in vesselNode.GetNodes("PART"))
        {
            AvailablePart info = PartLoader.getPartInfoByName(KSPUtil.GetPartName(node.GetValue("part") ?? ""));
            var pm = new PartCrewManifest { PartInfo = info };
            pm.crew = new ProtoCrewMember[info != null ? info.partPrefab.seats : 0];
            m.PartManifests.Add(pm);
            if (info == null || info.partPrefab.FindModuleImplementing<KerbalSeat>() != null) continue;
            for (int s = 0; s < pm.crew.Length; s++)
                pm.crew[s] = crew.Find(k => k.rosterStatus == ProtoCrewMember.RosterStatus.Available && !m.Contains(k));
        }
        return m;
    }
}

public class VesselCrewManifest
{
    public List<PartCrewManifest> PartManifests { get; } = new List<PartCrewManifest>();

    public bool Contains(ProtoCrewMember crew)
    {
        foreach (PartCrewManifest p in PartManifests)
            if (crew != null && System.Array.IndexOf(p.crew, crew) >= 0) return true;
        return false;
    }
}

public class PartCrewManifest
{
    public AvailablePart PartInfo;
    internal ProtoCrewMember[] crew = new ProtoCrewMember[0];

    /// <summary>Who sits in each seat, null for an empty one.</summary>
    public ProtoCrewMember[] GetPartCrew() { return (ProtoCrewMember[])crew.Clone(); }

    public void AddCrewToSeat(ProtoCrewMember crew, int seatIndex)
    {
        if (seatIndex >= 0 && seatIndex < this.crew.Length) this.crew[seatIndex] = crew;
    }
}

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
}

public class ProtoVessel
{
    public string vesselName, landedAt;
    public Vessel.Situations situation;
    public bool landed;

    internal ProtoVessel() { }

    public ProtoVessel(Vessel VesselRef)
    {
        vesselName = VesselRef.vesselName;
        landedAt = VesselRef.landedAt;
        situation = VesselRef.situation;
        landed = VesselRef.Landed;
    }
}

public enum SaveMode { OVERWRITE, APPEND, ABORT }

public static class GamePersistence
{
    /// <summary>
    /// Writes saves/&lt;folder&gt;/&lt;name&gt;.sfs in the game's folder: GAME with its Mode, its Funds in a
    /// career, and ROSTER with a KERBAL (name, trait, state) each, over any save of that name.
    /// </summary>
    public static string SaveGame(string saveFileName, string saveFolder, SaveMode saveMode)
    {
        Game g = HighLogic.CurrentGame;
        if (g == null) return "";
        string folder = Path.Combine(KSPUtil.ApplicationRootPath, "saves", saveFolder);
        Directory.CreateDirectory(folder);

        var root = new ConfigNode();
        ConfigNode game = root.AddNode("GAME");
        game.AddValue("Mode", g.Mode.ToString());
        if (g.Mode == Game.Modes.CAREER && Funding.Instance != null)
            game.AddValue("Funds", Funding.Instance.Funds.ToString("R", CultureInfo.InvariantCulture));
        ConfigNode roster = game.AddNode("ROSTER");
        foreach (ProtoCrewMember k in g.CrewRoster.Crew)
        {
            ConfigNode kerbal = roster.AddNode("KERBAL");
            kerbal.AddValue("name", k.name);
            kerbal.AddValue("trait", k.trait);
            kerbal.AddValue("state", k.rosterStatus.ToString());
        }
        root.Save(Path.Combine(folder, saveFileName + ".sfs"));
        return saveFileName;
    }
}

public static partial class StandIn
{
    /// <summary>A new game of that mode: its roster, funds in a career, research in a career or science game.</summary>
    internal static void NewGame(Game.Modes mode)
    {
        PartLoader.Load();
        var game = new Game { Mode = mode };
        // A non-pilot first, so that "a pilot first" is a choice.
        string[,] crew = { { "Bill Kerman", "Engineer" }, { "Jebediah Kerman", "Pilot" },
                           { "Bob Kerman", "Scientist" }, { "Valentina Kerman", "Pilot" } };
        for (int i = 0; i < crew.GetLength(0); i++)
            game.CrewRoster.crew.Add(new ProtoCrewMember { name = crew[i, 0], trait = crew[i, 1] });
        HighLogic.CurrentGame = game;
        Funding.Instance = mode == Game.Modes.CAREER ? new Funding(25000) : null;
        ResearchAndDevelopment.Instance = null;
        if (mode == Game.Modes.CAREER || mode == Game.Modes.SCIENCE_SANDBOX)
        {
            // Researched as a player would have it by now: every part there is.
            ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
            foreach (AvailablePart p in PartLoader.parts) ResearchAndDevelopment.Instance.purchased.Add(p.name);
        }
        FlightDriver.launch = null;
        FlightGlobals.VesselsLoaded.Clear();
    }

    /// <summary>That part is not researched (in a game with research).</summary>
    public static void Forget(string partName)
    {
        if (ResearchAndDevelopment.Instance != null) ResearchAndDevelopment.Instance.purchased.Remove(partName);
    }

    /// <summary>That part is not installed: PartLoader no longer knows it.</summary>
    public static void Uninstall(string partName) { PartLoader.parts.RemoveAll(p => p.name == partName); }

    /// <summary>A vessel of that name stands landed at the site, in the flight state.</summary>
    public static void Park(string vesselName, string site = "Runway")
    {
        HighLogic.CurrentGame.flightState.protoVessels.Add(new ProtoVessel
        { vesselName = vesselName, landedAt = site, situation = Vessel.Situations.LANDED, landed = true });
    }
}
