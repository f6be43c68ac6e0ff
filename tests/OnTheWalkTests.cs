using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OnFoot;
using UnityEngine;
using Xunit;

// On the walk: ladders, footsteps, your own body, the crew making way (J6 to J9).
public class OnTheWalkTests
{
    // In the assembly building, Alt-W: you set off at (0, 0, -18) facing the craft.
    static Transform SetOff(Vector3? at = null)
    {
        StandIn.Start(Game.Modes.SANDBOX);
        EditorDriver.StartEditor(EditorFacility.VAB);
        Player.Frame();
        return Go(at);
    }

    static Transform Go(Vector3? at = null)
    {
        Player.Press(KeyCode.LeftAlt, KeyCode.W);
        Player.Frame();
        Transform me = Foot.Current.transform;
        if (at != null) Put(me, at.Value);
        return me;
    }

    // Puts the walker there as the walk's own put-back does.
    static void Put(Transform me, Vector3 at)
    {
        var body = me.GetComponent<CharacterController>();
        body.enabled = false;
        me.position = at;
        body.enabled = true;
    }

    static bool Until(Func<bool> done, int most = 900)
    {
        for (int i = 0; i < most && !done(); i++) Player.Frame();
        return done();
    }

    // The floors heard, in turn, by the kit's clip names ("On Foot step Grating").
    static string[] Floors() => Player.Heard.Select(h => h.Key.name.Substring(h.Key.name.LastIndexOf(' ') + 1))
        .Where((f, i) => i == 0 || Player.Heard[i - 1].Key.name != Player.Heard[i].Key.name).ToArray();

    static float[] Volumes() => Player.Heard.Select(h => h.Value).ToArray();

    static SpaceCenterCrew Crew(string name) =>
        UnityEngine.Object.FindObjectsOfType<SpaceCenterCrew>().First(c => c.name == name);

    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

    // The nearest the two come, across the floor, over that many frames.
    static float Nearest(Transform a, Transform b, int frames)
    {
        float gap = 99f;
        for (int i = 0; i < frames; i++, Player.Frame()) gap = Math.Min(gap, Flat(a.position - b.position).magnitude);
        return gap;
    }

    // What the log said while `act` ran.
    static List<string> Said(Action act)
    {
        var said = new List<string>();
        Application.LogCallback hear = (text, trace, type) => said.Add(text);
        Application.logMessageReceived += hear;
        try { act(); }
        finally { Application.logMessageReceived -= hear; }
        return said;
    }

    // J6: forward into the ladder climbs it; back goes down and steps off at the foot; jump lets go; a rung sounds every
    // 0.3 m; at the top you are carried over onto the craft.
    [Fact]
    public void ForwardClimbsTheLadderBackStepsOffJumpLetsGoAndTheTopCarriesYouOntoTheCraft()
    {
        Transform me = SetOff();
        Player.Hold(KeyCode.W);
        Assert.True(Until(() => me.position.y > 1f, 1200));
        Assert.Equal(-1.95f, me.position.z, 1);
        Player.Release(KeyCode.W);
        Player.Hold(KeyCode.S);
        Assert.True(Until(() => me.position.z < -2.5f));
        Assert.Equal(0f, me.position.y, 3);
        Player.Release(KeyCode.S);

        Player.Hold(KeyCode.W);
        Assert.True(Until(() => me.position.y > 1.5f));
        Player.Release(KeyCode.W);
        Player.Press(KeyCode.Space);
        Assert.True(Until(() => me.position.y < 0.001f, 60));
        Player.Frames(30);
        Assert.Equal(0f, me.position.y, 3);

        Player.Heard.Clear();
        Player.Hold(KeyCode.W);
        Assert.True(Until(() => me.position.y > 3.9f));
        Player.Release(KeyCode.W);
        Player.Frames(30);
        Assert.Equal(4f, me.position.y, 2);
        Assert.InRange(me.position.z, -1.5f, 1.5f);
        Assert.InRange(Player.Heard.Count(h => h.Key.name.EndsWith("Grating")), 12, 13);
    }

    // J7: a step a stride by the floor underfoot, louder running and landing harder, none at 0; none while the game is
    // paused, and the step playing then is paused, and played on as the game goes on.
    [Fact]
    public void StepsSoundByTheFloorLouderRunningAndLandingHarderNoneAtNoughtOrPaused()
    {
        Transform me = SetOff();
        Player.Hold(KeyCode.S);
        Until(() => me.position.z < -22f);
        Player.Release(KeyCode.S);
        Player.Hold(KeyCode.W);
        Until(() => me.position.z > -9f);
        Assert.Equal(new[] { "Grating", "Hard", "Soft", "Grating", "Hard" }, Floors()); // the doorway plated between
        Assert.All(Volumes(), v => Assert.Equal(0.6f, v, 3));
        Assert.InRange(Player.Heard.Count, 30, 32); // a step each 0.55 m of the 17 m walked
        Player.Heard.Clear();
        Player.Hold(KeyCode.LeftShift);
        Player.Frames(30);
        Player.Release(KeyCode.W, KeyCode.LeftShift);
        Assert.NotEmpty(Player.Heard);
        Assert.All(Volumes(), v => Assert.Equal(0.78f, v, 3));

        Foot.steps.Value = 0.3f;
        float[] thud = new float[2];
        for (int i = 0; i < 2; i++)
        {
            Foot.jump.Value = i == 0 ? 0.5f : 1.5f;
            Player.Frames(30);
            Player.Heard.Clear();
            Player.Press(KeyCode.Space);
            Player.Frames(90);
            thud[i] = Assert.Single(Volumes());
        }
        Assert.True(thud[1] > thud[0] && thud[0] > 0.3f, string.Join(" ", thud));

        Foot.steps.Value = 0f;
        Player.Heard.Clear();
        Player.Hold(KeyCode.S);
        Player.Frames(60);
        Assert.Empty(Player.Heard);
        Foot.steps.Value = 0.6f;
        Assert.True(Until(() => Player.Heard.Count > 0, 60));
        AudioSource feet = me.GetComponent<AudioSource>();
        Assert.True(feet.isPlaying);
        GameEvents.onGamePause.Fire();
        Assert.False(feet.isPlaying);
        Player.Heard.Clear();
        float z = me.position.z;
        Player.Frames(60);
        Assert.Empty(Player.Heard);
        Assert.True(me.position.z < z - 1f);
        GameEvents.onGameUnpause.Fire();
        Assert.True(feet.isPlaying);
        Assert.True(Until(() => Player.Heard.Count > 0, 60));
    }

    // J7: a step recording (written into the game's GameData/OnFoot/Sounds, removed after) plays in place of the made
    // kit for its kind; the kit plays for the rest.
    [Fact]
    public void AStepRecordingPlaysInPlaceOfTheKitForItsKind()
    {
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "OnFoot", "Sounds");
        string wav = Path.Combine(dir, "step-metal-1.wav");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(wav, Wav());
        try
        {
            // The test's own setup: Steps lists the recordings once a process (at the first Feet.Awake that asks)
            // and never again, so the list an earlier test left is forgotten here, by reflection.
            Forget();
            Transform me = SetOff();
            Player.Hold(KeyCode.W);
            Until(() => me.position.z > -9f);
            Assert.Equal(new[] { "step-metal-1", "On Foot step Hard" }, Player.Heard.Select(h => h.Key.name).Distinct());
            Assert.All(Volumes(), v => Assert.Equal(0.6f, v, 3));
        }
        finally
        {
            File.Delete(wav);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            Forget();
        }
    }

    static void Forget() =>
        typeof(Steps).GetField("recorded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    // A plain 16-bit PCM WAV, mono, 0.1 s.
    static byte[] Wav()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8);
        w.Write(36 + 8820);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(44100);
        w.Write(88200);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(8820);
        for (int i = 0; i < 4410; i++) w.Write((short)(8000 * Math.Sin(i * 0.2)));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    // J8: your body is one of the crew's, not the Scientist's, head and hands not drawn; its walk weighs in as you
    // walk, its run as you run; it is hidden on the ladder, and not shown with the body setting off.
    [Fact]
    public void YourBodyIsACrewMansWalkingWithYouHiddenOnTheLadderAndWithTheSettingOff()
    {
        Transform me = null;
        List<string> said = Said(() => me = SetOff(new Vector3(0f, 0f, -8f)));
        Assert.Contains(said, l => l.Contains("a body copied from Ground crew (") && !l.Contains("Scientist"));
        Assert.Equal(new[] { "body01" }, me.GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.name));
        Animation moves = me.GetComponentInChildren<Animation>();
        GameObject body = moves.gameObject;
        Player.Frames(30);
        Assert.Equal(1f, moves["idle"].weight, 2);
        Player.Hold(KeyCode.W);
        Player.Frames(60);
        Assert.InRange(moves["wkC_forward01"].weight, 0.9f, 1f);
        Player.Hold(KeyCode.LeftShift);
        Player.Frames(30);
        Assert.InRange(moves["wkC_run01"].weight, 0.9f, 1f);
        Assert.True(body.activeSelf);
        Assert.True(Until(() => me.position.y > 0.5f));
        Assert.False(body.activeSelf);
        Player.Release(KeyCode.W, KeyCode.LeftShift);
        Player.Press(KeyCode.Space);
        Player.Frames(60);
        Assert.True(body.activeSelf);
        Foot.body.Value = false;
        Player.Frame();
        Assert.False(body.activeSelf);
    }

    // J9: one of the crew walking at you passes passroom off (their nudge eases out to it, so a little inside: 1.75 m
    // at 2); one standing steps back when you come within standroom, at most 1 m from where they stood; with the crew
    // setting off they are left be.
    [Fact]
    public void TheCrewMakeWayByPassroomAndStandroomAndAreLeftBeWithTheSettingOff()
    {
        Transform me = SetOff(new Vector3(6f, 0f, -9f));
        Foot.passRoom.Value = 2f;
        Foot.standRoom.Value = 3f;
        SpaceCenterCrew walking = Crew("Ground crew (walking)"), standing = Crew("Ground crew (standing)");
        Assert.InRange(Nearest(walking.transform, me, 900), 1.7f, 2.1f);

        Vector3 stood = standing.transform.position;
        Put(me, new Vector3(-6f, 0f, -17f));
        Player.Hold(KeyCode.W);
        Until(() => me.position.z > -14.5f);
        Assert.True(Flat(standing.transform.position - stood).magnitude > 0.01f);
        float most = 0f;
        for (int i = 0; i < 300; i++, Player.Frame())
            most = Math.Max(most, Flat(standing.transform.position - stood).magnitude);
        Assert.InRange(most, 0.9f, 1.001f);
        Player.Release(KeyCode.W);

        Foot.crew.Value = false;
        Vector3 at = walking.transform.position;
        Put(me, at + (new Vector3(6f, 0f, 12f) - at).normalized * 3f);
        Assert.InRange(Nearest(walking.transform, me, 300), 0f, 0.1f);
        stood = standing.transform.position;
        Put(me, stood - new Vector3(0f, 0f, 2f));
        Player.Hold(KeyCode.W);
        Player.Frames(120);
        Assert.Equal(stood, standing.transform.position);
        Assert.True(me.position.z > stood.z - 1f); // you came up to them
    }

    // The ladder is taken only pressing forward into it (walking past it sideways leaves it be); the run key climbs
    // faster than walking.
    [Fact]
    public void TheLadderIsTakenOnlyPressingForwardAndRunningClimbsFaster()
    {
        Transform me = SetOff(new Vector3(-1.5f, 0f, -2f));
        Player.Hold(KeyCode.D);
        Assert.True(Until(() => me.position.x > 1.5f, 180));
        Assert.Equal(0f, me.position.y, 3);
        Player.Release(KeyCode.D);

        Put(me, new Vector3(0f, 0f, -2.3f));
        Player.Hold(KeyCode.W);
        Assert.True(Until(() => me.position.y > 0.1f, 60));
        float[] rose = new float[2];
        for (int i = 0; i < 2; i++)
        {
            float y = me.position.y;
            Player.Frames(60);
            rose[i] = me.position.y - y;
            Player.Hold(KeyCode.LeftShift);
        }
        Assert.Equal(0.7f, rose[0], 1);
        Assert.Equal(1.2f, rose[1], 1);
    }

    // The steps follow the game's own volume; a hop too small to land hard makes no thud; and a scene left while the
    // game is paused leaves no pause behind (the next walk's steps sound).
    [Fact]
    public void StepsFollowTheGamesVolumeASmallHopMakesNoThudAndLeavingTheSceneEndsThePause()
    {
        Transform me = SetOff();
        try
        {
            GameSettings.AMBIENCE_VOLUME = 0.5f;
            Player.Hold(KeyCode.W);
            Player.Frames(60);
            Assert.NotEmpty(Player.Heard);
            Assert.All(Volumes(), v => Assert.Equal(0.3f, v, 3));
        }
        finally { GameSettings.AMBIENCE_VOLUME = 1f; }
        Player.Release(KeyCode.W);
        Foot.jump.Value = 0.2f;
        Player.Frames(30);
        Player.Heard.Clear();
        Player.Press(KeyCode.Space);
        Player.Frames(60);
        Assert.Empty(Player.Heard);

        GameEvents.onGamePause.Fire();
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        EditorDriver.StartEditor(EditorFacility.VAB);
        Player.Frame();
        me = Go();
        Player.Hold(KeyCode.W);
        Player.Frames(60);
        Assert.NotEmpty(Player.Heard);
    }

    // The body falls back to the Scientist's where he is the only one of the crew, and to none where there are no crew,
    // the walk setting off all the same; it is sized to put its eyes at your eye height.
    [Fact]
    public void TheBodyIsTheScientistsWhenHeIsAloneNoneWithoutCrewAndSizedToYourEyes()
    {
        Transform me = SetOff();
        Foot.eye.Value = 1.6f;
        Player.Frame();
        Assert.Equal(2f, me.GetComponentInChildren<Animation>().transform.lossyScale.y, 2);
        foreach (string name in new[] { "Ground crew (walking)", "Ground crew (standing)", "Ground crew Scientist" })
        {
            Player.Press(KeyCode.Escape);
            Player.Frames(60);
            UnityEngine.Object.Destroy(Crew(name).gameObject);
            Player.Frame();
            List<string> said = Said(() => me = Go());
            Assert.NotNull(Foot.Current);
            Assert.Equal(name.EndsWith("(standing)"), said.Any(l => l.Contains("copied from Ground crew Scientist (")));
            Assert.Equal(!name.EndsWith("Scientist"), me.GetComponentsInChildren<Renderer>().Any());
        }
    }

    // Crew rules: one walking passes about passroom off also when you walk at them; one standing gives ground afresh,
    // from where they were pushed to, once you have been more than 6 m away.
    [Fact]
    public void TheCrewPassYouWalkingAtThemAndStandingGiveGroundAfreshOnlyAfterYouLeave()
    {
        Transform me = SetOff(new Vector3(6f, 0f, -4f));
        SpaceCenterCrew walking = Crew("Ground crew (walking)"), standing = Crew("Ground crew (standing)");
        Player.Hold(KeyCode.S);
        Assert.InRange(Nearest(walking.transform, me, 400), 0.85f, 1.1f);
        Player.Release(KeyCode.S);

        Vector3 stood = standing.transform.position;
        Put(me, new Vector3(-6f, 0f, -16f));
        Player.Hold(KeyCode.W);
        Player.Frames(300);
        Player.Release(KeyCode.W);
        Vector3 then = standing.transform.position;
        Assert.InRange(Flat(then - stood).magnitude, 0.5f, 1f);
        Put(me, me.position + new Vector3(0f, 0f, 7f));
        Player.Frames(5);
        Put(me, then - new Vector3(0f, 0f, 1.5f));
        Player.Hold(KeyCode.W);
        Player.Frames(200);
        Assert.True(Flat(standing.transform.position - then).magnitude > 0.5f);
        Assert.True(Flat(standing.transform.position - stood).magnitude > 1.2f);
    }
}
