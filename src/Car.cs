using System;
using System.IO;

namespace OnFoot
{
    /// <summary>
    /// The crew car: whether it can be sent out, and sending it out with a driver
    /// in its seat.
    /// </summary>
    public static class Car
    {
        /// <summary>Where the car is put down, unless told otherwise.</summary>
        public const string Site = "Runway";

        /// <summary>Who sits in the car's seat, the last time it was sent out.</summary>
        public static string Driver;

        public static string CraftPath
        {
            // The craft file always sits under GameData/OnFoot/PluginData in the game's own
            // folder.
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/OnFoot/PluginData/Crew Car.craft"); }
        }

        /// <summary>Why the car cannot be sent out right now, or nothing where it can.</summary>
        public static string WhyNot(string site = Site)
        {
            if (HighLogic.LoadedScene != GameScenes.SPACECENTER)
                return "The crew car is sent out from the space centre's view.";
            if (HighLogic.CurrentGame == null)
                return "No game is loaded.";
            // Missions and one-off scenarios are refused, while career, science and sandbox games
            // are let through.
            if (HighLogic.CurrentGame.Mode == Game.Modes.MISSION
                || HighLogic.CurrentGame.Mode == Game.Modes.SCENARIO_NON_RESUMABLE)
                return "Not in a mission or a scenario.";
            if (!File.Exists(CraftPath))
                return "The car's craft file is missing (" + CraftPath + ").";
            ConfigNode craft = ConfigNode.Load(CraftPath);
            if (craft == null) return "The car's craft file could not be read.";
            string missing = "";
            // Parts are checked before the loop below, so every part name in the file is known to
            // the game.
            if (!ShipConstruction.AllPartsFound(craft, ref missing))
                return "The car needs parts that are not installed: " + missing;
            // Where parts are researched, each of them must have been bought; in a
            // career the car must also be paid for.
            bool career = HighLogic.CurrentGame.Mode == Game.Modes.CAREER
                       || HighLogic.CurrentGame.Mode == Game.Modes.SCIENCE_SANDBOX;
            float cost = 0f;
            foreach (ConfigNode part in craft.GetNodes("PART"))
            {
                AvailablePart avail = PartLoader.getPartInfoByName(KSPUtil.GetPartName(part.GetValue("part")));
                if (avail == null) return "The car has a part this game does not know.";
                // Research is not asked for when the research instance is not there.
                if (career && ResearchAndDevelopment.Instance != null
                    && !ResearchAndDevelopment.PartModelPurchased(avail))
                    return "Not researched yet: " + avail.title + ".";
                cost += ShipConstruction.GetPartCostsAndMass(part, avail, out _, out _, out _, out _);
            }
            if (HighLogic.CurrentGame.Mode == Game.Modes.CAREER && Funding.Instance != null
                && Funding.Instance.Funds < cost)
                return "The car costs " + cost.ToString("N0") + " funds, and there are "
                     + Funding.Instance.Funds.ToString("N0") + ".";
            // Never two things on the same site.
            System.Collections.Generic.List<ProtoVessel> where =
                ShipConstruction.FindVesselsLandedAt(HighLogic.CurrentGame.flightState, site);
            // A site with any landed vessel on it refuses the car, so the launch never puts it on
            // top of something.
            if (where != null && where.Count > 0)
                return "Something is on the " + (site == Site ? "runway" : site)
                     + " already (" + where[0].vesselName + "): recover it first.";
            return null;
        }

        /// <summary>
        /// Sends the car out to the launch site of this name: it is paid for in a
        /// career, the game is saved, and a kerbal is put in its seat.
        /// </summary>
        public static void Drive(string site = Site)
        {
            string why = WhyNot(site);
            // Every check runs again here, so what is paid and launched is what was allowed a
            // moment ago.
            if (why != null) throw new InvalidOperationException(why);
            ConfigNode craft = ConfigNode.Load(CraftPath);
            if (HighLogic.CurrentGame.Mode == Game.Modes.CAREER && Funding.Instance != null)
            {
                float cost = 0f;
                foreach (ConfigNode part in craft.GetNodes("PART"))
                {
                    AvailablePart avail = PartLoader.getPartInfoByName(KSPUtil.GetPartName(part.GetValue("part")));
                    // Parts the game does not know cost nothing here; WhyNot has already refused a
                    // car with one.
                    if (avail == null) continue;
                    cost += ShipConstruction.GetPartCostsAndMass(part, avail, out _, out _, out _, out _);
                }
                Funding.Instance.AddFunds(-cost, TransactionReasons.VesselRollout);
            }
            // The game is saved after the car is paid for and before the launch, so the save holds
            // the lower funds.
            GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
            // Someone sits in it: whoever the roster has already put in the seat, or
            // else a free kerbal, a pilot before any other.
            VesselCrewManifest crew = HighLogic.CurrentGame.CrewRoster
                .DefaultCrewForVessel(craft, null, true, false);
            Driver = null;
            foreach (PartCrewManifest part in crew.PartManifests)
            {
                // Only a part with a seat module is filled; the first such part decides the
                // driver, and no other seat is looked at.
                if (part.PartInfo == null || part.PartInfo.partPrefab == null
                    || part.PartInfo.partPrefab.FindModuleImplementing<KerbalSeat>() == null)
                    continue;
                if (part.GetPartCrew().Length > 0 && part.GetPartCrew()[0] != null)
                {
                    Driver = part.GetPartCrew()[0].name;
                    break;
                }
                // Only a kerbal who is available and not already aboard.
                ProtoCrewMember free = null;
                foreach (ProtoCrewMember k in HighLogic.CurrentGame.CrewRoster.Crew)
                {
                    if (k.rosterStatus != ProtoCrewMember.RosterStatus.Available) continue;
                    // A kerbal the manifest has already put aboard is not picked again.
                    if (crew.Contains(k)) continue;
                    // The first free kerbal is kept, unless a pilot comes after one who is not a
                    // pilot.
                    if (free == null || (k.trait == KerbalRoster.pilotTrait && free.trait != KerbalRoster.pilotTrait))
                        free = k;
                }
                // With no free kerbal the car goes out with an empty seat and Driver stays null.
                if (free == null) break;
                part.AddCrewToSeat(free, 0);
                Driver = free.name;
                break;
            }
            // The game's flag, or the default one where it has none.
            string flag = HighLogic.CurrentGame.flagURL;
            Keystone.Kit.Log(Foot.Name, "the crew car goes out to the " + site);
            FlightDriver.StartWithNewLaunch(CraftPath,
                string.IsNullOrEmpty(flag) ? "Squad/Flags/default" : flag,
                site, crew);
        }
    }
}
