using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Keystone;
using ModuleWheels;
using OnFoot;
using UnityEngine;
using Xunit;

public class CarTests
{
    const string DriveCar = "Drive the crew car";
    // The stock wheel's radius over the tug's tyre's: how much further the tyre turns.
    const float Ratio = 0.378f / 0.275f;
    static readonly float Top = 30f / 3.6f;

    // The shelf's page, drawn a second on, so its once-a-second check of the car is fresh.
    static string[] Page()
    {
        Host.Instance.Open = true;
        Player.Frame(1.1f);
        return Player.Drawn.ToArray();
    }

    static string Reason(string why) { return "<size=11><color=#ffc080>" + why + "</color></size>"; }

    // From the space centre, as a player: the page's button, then frames of flight.
    static Vessel Out(Game.Modes mode = Game.Modes.CAREER, int frames = 60)
    {
        StandIn.Start(mode);
        Host.Instance.Open = true;
        Player.Frame();
        Player.Click(DriveCar);
        Player.Frames(frames);
        return FlightGlobals.VesselsLoaded.Single();
    }

    static ModuleWheelMotor[] Motors(Vessel car)
    {
        return car.parts.Select(p => p.FindModuleImplementing<ModuleWheelMotor>()).Where(m => m != null).ToArray();
    }

    static FloatCurve Stock
    {
        get { return PartLoader.getPartInfoByName("roverWheel1").partPrefab.FindModuleImplementing<ModuleWheelMotor>().torqueCurve; }
    }

    static void AllStock(Vessel car)
    {
        foreach (ModuleWheelMotor m in Motors(car))
            foreach (float speed in new[] { 2f, 9f, 15f, 20f })
                Assert.Equal(Stock.Evaluate(speed), m.torqueCurve.Evaluate(speed));
    }

    static Transform Child(Transform t, string name)
    {
        return t.Cast<Transform>().SingleOrDefault(c => c.name == name);
    }

    static Transform[] Tyres(Transform tug) { return tug.Cast<Transform>().Where(t => t.name.StartsWith("tyre")).ToArray(); }

    // J12: the page says where you are and offers what can be done there.
    [Fact]
    public void ThePageSaysWhereYouAreAndOffersWhatCanBeDoneThere()
    {
        StandIn.Start(Game.Modes.CAREER);
        EditorDriver.StartEditor(EditorFacility.VAB);
        string[] page = Page();
        Assert.Contains(page, l => l.Contains("In the assembly building. Alt-W sets off on foot, and stops again; so does Esc."));
        Assert.Contains("[Set off on foot]", page);
        Assert.DoesNotContain(page, l => l.Contains(DriveCar));

        Player.Click("Set off on foot");
        Player.Frame();
        Assert.False(Host.Instance.Open);
        Assert.NotNull(Foot.Current);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "On Foot: walker");
        Player.Frames(30);
        Host.Instance.Open = true;
        Player.Frame();
        Assert.Contains(Player.Drawn, l => l.Contains("Walking. Pace ") && l.Contains(Foot.Current.Readout));
        Assert.DoesNotContain("[Set off on foot]", Player.Drawn);

        HighLogic.LoadScene(GameScenes.SPACECENTER);
        page = Page();
        Assert.Contains(page, l => l.Contains("Point at the assembly building or the hangar and press Alt-W to walk in at its door."));
        Assert.Contains("<b>The crew car</b>", page);
        Assert.Contains("[" + DriveCar + "]", page);
        Assert.DoesNotContain("[Set off on foot]", page);

        Player.Click(DriveCar);
        Player.Frame();
        Host.Instance.Open = true;
        Player.Frame();
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
        Assert.Contains(Player.Drawn, l => l.Contains("There is nowhere to walk in this scene: walking is in the assembly building and the hangar."));
        Assert.DoesNotContain(Player.Drawn, l => l.Contains(DriveCar) || l.Contains("Set off on foot"));
    }

    // J13: each reason the car cannot go is shown on the page, its button greyed; a click does nothing.
    [Fact]
    public void TheCarIsRefusedWithItsReasonAndAClickDoesNothing()
    {
        string craft = Car.CraftPath, aside = craft + ".aside";
        var cases = new (Game.Modes mode, Action setUp, string why)[]
        {
            (Game.Modes.MISSION, () => { }, "Not in a mission or a scenario."),
            (Game.Modes.CAREER, () => File.Move(craft, aside),
                "The car's craft file is missing (" + craft + ")."),
            (Game.Modes.CAREER, () => StandIn.Uninstall("spotLight1.v2"),
                "The car needs parts that are not installed: spotLight1.v2"),
            (Game.Modes.CAREER, () => StandIn.Forget("seatExternalCmd"),
                "Not researched yet: EAS-1 External Command Seat."),
            (Game.Modes.CAREER,
                () => Funding.Instance.AddFunds(3399 - Funding.Instance.Funds, TransactionReasons.None),
                "The car costs " + 3400.ToString("N0") + " funds, and there are " + 3399.ToString("N0") + "."),
            (Game.Modes.CAREER, () => StandIn.Park("Flea"),
                "Something is on the runway already (Flea): recover it first."),
        };
        try
        {
            foreach (var c in cases)
            {
                StandIn.Start(c.mode);
                c.setUp();
                double? funds = Funding.Instance?.Funds;
                string[] page = Page();
                Assert.Contains(Reason(c.why), page);
                Assert.Contains("[" + DriveCar + "] (greyed)", page);
                Player.Click(DriveCar);
                Player.Frame();
                Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
                Assert.True(Host.Instance.Open);
                Assert.Equal(funds, Funding.Instance?.Funds);
                if (File.Exists(aside)) File.Move(aside, craft);
            }
        }
        finally
        {
            if (File.Exists(aside)) File.Move(aside, craft);
        }

        // Outside the space centre there is no button, and the car itself refuses.
        StandIn.Start(Game.Modes.CAREER);
        EditorDriver.StartEditor(EditorFacility.VAB);
        Assert.Equal("The crew car is sent out from the space centre's view.",
            Assert.Throws<InvalidOperationException>(() => Car.Drive()).Message);
    }

    // J13: sent out in a career, the car is paid for, the game saved, a pilot seated, the car on the runway.
    [Fact]
    public void SentOutInACareerTheCarIsPaidSavedDrivenAndLandedOnTheRunway()
    {
        string save = Path.Combine(KSPUtil.ApplicationRootPath, "saves/default/persistent.sfs");
        File.Delete(save);
        Vessel car = Out(Game.Modes.CAREER, 1);
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
        Assert.False(Host.Instance.Open);
        // The body 800, four wheels 450 each, the seat 200, the crate 400, two lamps 100 each.
        Assert.Equal(25000 - 3400, Funding.Instance.Funds);
        Assert.Equal(21600.0, double.Parse(ConfigNode.Load(save).GetNode("GAME").GetValue("Funds"),
            System.Globalization.CultureInfo.InvariantCulture));
        // The roster's first free kerbal is an engineer: a pilot is taken before him.
        Assert.Equal("Jebediah Kerman", Car.Driver);
        Assert.Equal(ProtoCrewMember.RosterStatus.Assigned,
            HighLogic.CurrentGame.CrewRoster.Crew.Single(k => k.name == Car.Driver).rosterStatus);
        Assert.Equal("Crew Car", car.vesselName);
        Assert.True(car.Landed);
        Assert.Equal("Runway", car.landedAt);
        Assert.Contains(HighLogic.CurrentGame.flightState.protoVessels, p => p.vesselName == "Crew Car" && p.landed && p.landedAt == "Runway");
    }

    // J14: in flight the car's wheel motors give their stock pull up to near the top speed and none past it.
    [Fact]
    public void InFlightTheCarsWheelMotorsGiveOutAtTheTopSpeed()
    {
        Vessel car = Out();
        Assert.NotNull(CarCap.On(car));
        Assert.Equal(4, Motors(car).Length);
        foreach (ModuleWheelMotor m in Motors(car))
        {
            foreach (float f in new[] { 0f, 0.2f, 0.5f, 0.75f, 0.85f })
                Assert.Equal(Stock.Evaluate(f * Top), m.torqueCurve.Evaluate(f * Top), 0.01f);
            foreach (float f in new[] { 1.03f, 1.06f, 1.2f, 2f })
                Assert.Equal(0f, m.torqueCurve.Evaluate(f * Top));
        }

        Foot.topSpeed.Value = 100f;
        Player.Frames(31);
        AllStock(car);
        Foot.topSpeed.Value = 20f;
        Player.Frames(31);
        Assert.All(Motors(car), m => Assert.Equal(0f, m.torqueCurve.Evaluate(1.03f * 20f / 3.6f)));
        Assert.All(Motors(car), m => Assert.Equal(Stock.Evaluate(4f), m.torqueCurve.Evaluate(4f), 0.01f));

        // No longer a crew car: the cap (and the tug) go, and the stock curves are back.
        car.vesselName = "Rover";
        Player.Frames(31);
        Assert.Null(CarCap.On(car));
        Assert.Null(Tug.On(car));
        AllStock(car);
    }

    // J15: the car is drawn as a tug whose tyres, steering wheel and lamps follow the car; off, the stock parts are back.
    [Fact]
    public void TheCarIsDrawnAsATugThatFollowsItsWheelsLightsAndBrakes()
    {
        Vessel car = Out(Game.Modes.CAREER, 150);
        Assert.NotNull(Tug.On(car));
        Transform tug = Child(car.rootPart.transform, "OnFoot tug");
        Assert.Equal(new[] { "body", "deck", "interior", "tyre left front", "tyre right front", "tyre left back", "tyre right back" },
            tug.Cast<Transform>().Select(t => t.name));
        Transform steering = Child(Child(tug, "interior"), "steering");
        Assert.NotNull(steering);
        Func<Part, Renderer[]> stock = p => p.GetComponentsInChildren<Renderer>(true).Where(r => !r.transform.IsChildOf(tug)).ToArray();
        Assert.All(car.parts, p => Assert.All(stock(p), r => Assert.Equal(p.partInfo.name == CarFrame.Crate, r.enabled)));

        Transform[] pivots = car.parts.Select(p => p.FindModelTransform("WheelPivot")).Where(p => p != null).ToArray();
        foreach (Transform p in pivots.Where(p => p.position.z > 0f))
            p.rotation = Quaternion.AngleAxis(10f, Vector3.up) * p.rotation;
        Player.Frame();
        Assert.Equal(80f, Quaternion.Angle(TugModel.Get("steering").Rotation, steering.localRotation), 0.1f);

        Transform[] tyres = Tyres(tug);
        Quaternion[] was = tyres.Select(t => t.localRotation).ToArray();
        foreach (Transform p in pivots) p.localRotation *= Quaternion.AngleAxis(10f, Vector3.right);
        Player.Frame();
        for (int i = 0; i < 4; i++) Assert.Equal(10f * Ratio, Quaternion.Angle(was[i], tyres[i].localRotation), 0.1f);

        MeshRenderer body = Child(tug, "body").GetComponent<MeshRenderer>();
        Func<string, Color> lamp = name =>
        {
            var block = new MaterialPropertyBlock();
            body.GetPropertyBlock(block, TugModel.Get("body").Lamps[name]);
            return block.GetColor("_EmissiveColor");
        };
        Func<string, float> brightest = name =>
        {
            float most = 0f;
            for (int i = 0; i < 50; i++) { Player.Frame(); most = Mathf.Max(most, lamp(name).r); }
            return most;
        };
        Assert.Equal(0f, brightest("beacon"));
        Assert.Equal(Color.black, lamp("headlamp"));
        Assert.Equal(Color.black, lamp("taillamp"));
        car.ActionGroups[KSPActionGroup.Brakes] = true;
        Player.Frame();
        float braking = lamp("taillamp").r;
        Assert.True(braking > 1f);
        Assert.Equal(Color.black, lamp("headlamp"));
        car.ActionGroups[KSPActionGroup.Brakes] = false;
        ModuleLight[] lights = car.parts.Select(p => p.FindModuleImplementing<ModuleLight>()).Where(l => l != null).ToArray();
        foreach (ModuleLight l in lights) l.isOn = true;
        Assert.True(brightest("beacon") > 1f);
        Assert.True(lamp("headlamp").r > 1f);
        Assert.InRange(lamp("taillamp").r, 0.1f, braking - 0.5f);
        // The stock beams shine from the tug's headlamps.
        Assert.All(lights, l => Assert.NotEqual(new Vector3(0f, 0f, 0.15f), l.lights[0].transform.localPosition));

        Foot.tug.Value = false;
        Player.Frames(31);
        Assert.Null(Tug.On(car));
        Assert.True(tug == null);
        Assert.All(car.parts, p => Assert.All(stock(p), r => Assert.True(r.enabled)));
        Assert.All(lights, l => Assert.Equal(new Vector3(0f, 0f, 0.15f), l.lights[0].transform.localPosition));
    }

    // Where and in which games the car may go.
    [Fact]
    public void ScenariosThatEndAndOtherSitesAreJudgedAsTheyShouldBe()
    {
        StandIn.Start(Game.Modes.SCENARIO_NON_RESUMABLE);
        Assert.Equal("Not in a mission or a scenario.", Car.WhyNot());
        StandIn.Start(Game.Modes.SCENARIO);
        Assert.Null(Car.WhyNot());
        // A science game asks for research, as a career does.
        StandIn.Start(Game.Modes.SCIENCE_SANDBOX);
        StandIn.Forget("roverWheel1");
        Assert.Equal("Not researched yet: RoveMax Model M1.", Car.WhyNot());
        // Something on the launch pad keeps the car off the pad, not off the runway.
        StandIn.Start(Game.Modes.SANDBOX);
        StandIn.Park("Flea", "LaunchPad");
        Assert.Null(Car.WhyNot());
        Assert.Equal("Something is on the LaunchPad already (Flea): recover it first.", Car.WhyNot("LaunchPad"));
        Car.Drive();
        Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
        Assert.Equal("Runway", FlightGlobals.VesselsLoaded.Single().landedAt);
    }

    // A change inside the page's second is caught by the car's own check: the reason shows, nothing goes out.
    [Fact]
    public void AClickJustAfterTheRunwayFillsIsRefusedWithTheReasonInPlace()
    {
        StandIn.Start(Game.Modes.CAREER);
        var log = new List<string>();
        Application.LogCallback hear = (text, trace, type) => log.Add(text);
        Application.logMessageReceived += hear;
        try
        {
            Host.Instance.Open = true;
            Player.Frame();
            Assert.Contains("[" + DriveCar + "]", Player.Drawn);
            StandIn.Park("Flea");
            Player.Click(DriveCar);
            Player.Frame();
        }
        finally { Application.logMessageReceived -= hear; }
        Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
        Assert.Equal(25000, Funding.Instance.Funds);
        Assert.True(Host.Instance.Open);
        Assert.Contains(Reason("Something is on the runway already (Flea): recover it first."), Player.Drawn);
        Assert.Contains(log, l => l.StartsWith("[On Foot] the crew car: System.InvalidOperationException: Something is on the runway"));
    }

    // A pilot first, else anyone free; with nobody free the car goes out with an empty seat.
    [Fact]
    public void TheSeatTakesAPilotFirstThenAnyoneFreeElseStaysEmpty()
    {
        var drivers = new List<string>();
        foreach (bool all in new[] { false, true })
        {
            StandIn.Start(Game.Modes.SANDBOX);
            foreach (ProtoCrewMember k in HighLogic.CurrentGame.CrewRoster.Crew)
                if (all || k.trait == KerbalRoster.pilotTrait) k.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            Car.Drive();
            Assert.Equal(GameScenes.FLIGHT, HighLogic.LoadedScene);
            drivers.Add(Car.Driver);
        }
        Assert.Equal(new[] { "Bill Kerman", null }, drivers);
    }

    // The taper: the stock pull to 85% of the cap, half at 94%, none from 103%, and never below nought.
    [Fact]
    public void TheCappedCurveTapersFromEightyFiveToOneHundredAndThreePercentAndNeverGoesBelowNought()
    {
        var flat = new FloatCurve();
        flat.Add(0f, 2f, 0f, 0f);
        flat.Add(50f, 2f, 0f, 0f);
        FloatCurve capped = CarCap.Capped(flat, 10f);
        Assert.Equal(2f, capped.Evaluate(8.5f), 0.001f);
        Assert.Equal(1f, capped.Evaluate(9.4f), 0.001f);
        Assert.Equal(0f, capped.Evaluate(10.3f));
        for (float v = 9.4f; v < 12f; v += 0.05f) Assert.InRange(capped.Evaluate(v), 0f, capped.Evaluate(v - 0.05f));
        // A cap past where the stock pull runs out (99 km/h), and a stock curve that dips below nought.
        var dips = new FloatCurve();
        dips.Add(0f, 1f, 0f, 0f);
        dips.Add(4f, -1f, 0f, 0f);
        foreach (FloatCurve c in new[] { CarCap.Capped(Stock, 99f / 3.6f), CarCap.Capped(dips, 5f) })
            for (float v = 0f; v < 30f; v += 0.05f) Assert.True(c.Evaluate(v) >= 0f, "below nought at " + v);
    }

    // A resized wheel is capped at the cap over its size; a size of nought counts as a tenth.
    [Fact]
    public void AResizedWheelIsCappedForItsSize()
    {
        Vessel car = Out(Game.Modes.CAREER, 1);
        Assert.Null(CarCap.On(car));
        ModuleWheelMotor[] m = Motors(car);
        m[0].part.rescaleFactor = 2f;
        m[1].part.rescaleFactor = 0f;
        Player.Frames(5);
        Assert.Equal(Stock.Evaluate(0.3f * Top), m[0].torqueCurve.Evaluate(0.3f * Top), 0.01f);
        Assert.Equal(0f, m[0].torqueCurve.Evaluate(0.55f * Top));
        Assert.Equal(Stock.Evaluate(2f * Top), m[1].torqueCurve.Evaluate(2f * Top), 0.01f);
        Assert.Equal(0f, m[1].torqueCurve.Evaluate(11f * Top));
        Assert.Equal(0f, m[2].torqueCurve.Evaluate(2f * Top));
    }

    // Only a rover body named as the crew car, with four wheels (each with its pivot), a seat and a crate.
    [Fact]
    public void OnlyARoverBodyNamedCrewCarWithFourWheelsASeatAndACrateIsTheCar()
    {
        Vessel car = Out(Game.Modes.SANDBOX, 1);
        car.vesselName = "our crew car 2";
        Assert.True(CarFrame.Is(car));
        Part wheel = car.parts.First(p => p.partInfo.name == CarFrame.WheelPart);
        foreach (Part gone in new[] { wheel, car.parts.First(p => p.partInfo.name == CarFrame.Seat),
                                       car.parts.First(p => p.partInfo.name == CarFrame.Crate) })
        {
            car.parts.Remove(gone);
            Assert.False(CarFrame.Is(car));
            car.parts.Add(gone);
        }
        car.parts.Add(wheel);
        Assert.False(CarFrame.Is(car));
        car.parts.Remove(wheel);
        car.vesselName = "Rover";
        Assert.False(CarFrame.Is(car));
        car.vesselName = "Crew Car";
        Part body = car.rootPart;
        car.rootPart = wheel;
        Assert.False(CarFrame.Is(car));
        car.rootPart = body;
        car.loaded = false;
        Assert.False(CarFrame.Is(car));
        car.loaded = true;
        Assert.NotNull(CarFrame.Of(car));
        wheel.FindModelTransform("WheelPivot").name = "axle";
        Assert.True(CarFrame.Is(car));
        Assert.Null(CarFrame.Of(car));
    }

    // The frame stands on the ground under the middle of the wheels, up to the seat, facing from the crate to the seat.
    [Fact]
    public void TheFrameStandsUnderTheWheelsFacingFromTheCrateToTheSeat()
    {
        Vessel car = Out(Game.Modes.SANDBOX, 1);
        Assert.True(CarFrame.Of(car).Origin.magnitude < 0.001f);
        // Listed left side first, so the first plane through two wheels faces down, and whichever way it is stood.
        car.parts = car.parts.OrderBy(p => p.transform.localPosition.x).ThenBy(p => -p.transform.localPosition.z).ToList();
        Quaternion turn = Quaternion.Euler(15f, 90f, -170f);
        car.transform.rotation = turn;
        CarFrame f = CarFrame.Of(car);
        Assert.True(Vector3.Angle(turn * Vector3.up, f.Up) < 0.1f);
        Assert.True(Vector3.Angle(turn * Vector3.forward, f.Forward) < 0.1f);
        Assert.True(Vector3.Angle(turn * Vector3.right, f.Right) < 0.1f);
        Assert.True((f.Origin - car.transform.TransformPoint(new Vector3(0f, -0.578f, 0f))).magnitude < 0.001f);
    }

    // Moving, a tyre rises and falls with its wheel, by 0.2 m at most; a jump of the wheel's turn is no roll.
    [Fact]
    public void AMovingTyreFollowsItsWheelsSuspensionWithinItsArch()
    {
        Vessel car = Out(Game.Modes.CAREER, 150);
        car.srfSpeed = 5;
        Transform tyre = Child(Child(car.rootPart.transform, "OnFoot tug"), "tyre left front");
        Transform pivot = car.parts.Single(p => p.partInfo.name == CarFrame.WheelPart
            && p.transform.localPosition.x < 0f && p.transform.localPosition.z > 0f).FindModelTransform("WheelPivot");
        float y = tyre.localPosition.y;
        pivot.localPosition += new Vector3(0f, -0.05f, 0f);
        Player.Frame();
        Assert.Equal(y - 0.05f, tyre.localPosition.y, 0.001f);
        pivot.localPosition += new Vector3(0f, -0.5f, 0f);
        Player.Frame();
        Assert.Equal(y - 0.2f, tyre.localPosition.y, 0.001f);
        Quaternion was = tyre.localRotation;
        pivot.localRotation *= Quaternion.AngleAxis(120f, Vector3.right);
        Player.Frame();
        Assert.Equal(0f, Quaternion.Angle(was, tyre.localRotation), 0.1f);
    }

    // TugModel keeps a failure for the rest of the process: this test puts the mesh file and TugModel's
    // private cache back as it found them, so the other tests' tug is left alone.
    [Fact]
    public void TheTugModelRefusesAFileThatIsNotItsMeshOrIsBrokenAndKeepsTheReason()
    {
        StandIn.Start(Game.Modes.SANDBOX);
        string path = Path.Combine(TugModel.Folder, "tug.mesh");
        byte[] good = File.ReadAllBytes(path);
        FieldInfo pieces = typeof(TugModel).GetField("pieces", BindingFlags.NonPublic | BindingFlags.Static);
        FieldInfo failed = typeof(TugModel).GetField("failed", BindingFlags.NonPublic | BindingFlags.Static);
        object hadPieces = pieces.GetValue(null), hadFailed = failed.GetValue(null);
        Func<byte[], string> refusal = file =>
        {
            File.WriteAllBytes(path, file);
            pieces.SetValue(null, null);
            failed.SetValue(null, null);
            string why;
            Assert.False(TugModel.Ready(out why));
            return why;
        };
        const string cant = "the crew car's body could not be read: ";
        try
        {
            Assert.Equal(cant + "tug.mesh is not a mesh file of this On Foot's (remake it with Model/tug.py)",
                refusal(Encoding.ASCII.GetBytes("ONFOOTM1\0\0\0\0")));
            Assert.Equal(cant + "tug.mesh has no deck", refusal(MeshFile(false, "body", "interior", "steering", "tyre")));
            Assert.Equal(cant + "tug.mesh: an index past the end in body",
                refusal(MeshFile(true, "body", "deck", "interior", "steering", "tyre")));
            // The good file back: the failure is kept, and not tried again.
            File.WriteAllBytes(path, good);
            string still;
            Assert.False(TugModel.Ready(out still));
            Assert.Equal(cant + "tug.mesh: an index past the end in body", still);
            Assert.Null(TugModel.Get("body"));
        }
        finally
        {
            File.WriteAllBytes(path, good);
            pieces.SetValue(null, hadPieces);
            failed.SetValue(null, hadFailed);
        }
    }

    // An ONFOOTM2 file of these pieces, each with no vertices; with bad, one triangle of each indexes past them.
    static byte[] MeshFile(bool bad, params string[] names)
    {
        var s = new MemoryStream();
        using (var w = new BinaryWriter(s))
        {
            w.Write(Encoding.ASCII.GetBytes("ONFOOTM2"));
            w.Write((uint)names.Length);
            foreach (string name in names)
            {
                w.Write((ushort)name.Length);
                w.Write(Encoding.ASCII.GetBytes(name));
                for (int i = 0; i < 7; i++) w.Write(i == 6 ? 1f : 0f);
                w.Write(0u);
                w.Write(bad ? 1u : 0u);
                if (!bad) continue;
                w.Write((ushort)5);
                w.Write(Encoding.ASCII.GetBytes("paint"));
                w.Write(3u);
                for (int i = 0; i < 3; i++) w.Write(0u);
            }
        }
        return s.ToArray();
    }
}
