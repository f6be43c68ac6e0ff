using System.Collections.Generic;
using System.Linq;
using OnFoot;
using UnityEngine;
using Xunit;

public class DoorTests : System.IDisposable
{
    readonly List<string> log = new List<string>();
    public DoorTests() { Application.logMessageReceived += Heard; }
    // The plug-in's statics outlive StandIn.Start, whose clock starts again at 0: no walk in is left waiting.
    public void Dispose() { Application.logMessageReceived -= Heard; Foot.WalkInAt = -1f; }
    void Heard(string text, string trace, LogType type) { log.Add(text); }

    static Transform Walker => Object.FindObjectsOfType<Walk>().FirstOrDefault()?.transform;

    static void AltW() { Player.Frame(); Player.Press(KeyCode.LeftAlt, KeyCode.W); Player.Frame(); }

    // A new game, a frame in the space centre, then the hangar.
    static void Hangar()
    {
        StandIn.Start(Game.Modes.SANDBOX);
        Player.Frame();
        EditorDriver.StartEditor(EditorFacility.SPH);
    }

    static void AltWAt(string building)
    {
        Player.Point(building == null ? null : Object.FindObjectsOfType<SpaceCenterBuilding>().First(b => b.name == building).gameObject);
        AltW();
    }

    static void Go(float seconds, params KeyCode[] keys)
    {
        Player.Hold(keys);
        Player.Frames((int)(seconds * 60));
        Player.Release(keys);
    }

    // In the hangar, set off from near the editor's camera, at (0, 0, -18) facing in; then turned to the east wall.
    static void IntoTheEastWall()
    {
        Player.Frames(60);
        Player.Mouse(36f, 0f);
        Player.Frame();
        Go(6f, KeyCode.W, KeyCode.LeftShift);
    }

    // J4: Alt-W on the VAB or SPH opens it, and 1.5 s after you stand outside its door facing in; elsewhere, a message.
    [Fact]
    public void AltWOnTheAssemblyBuildingOrHangarWalksInAtItsDoor()
    {
        foreach (EditorFacility building in new[] { EditorFacility.VAB, EditorFacility.SPH })
        {
            StandIn.Start(Game.Modes.SANDBOX);
            AltWAt(building.ToString());
            Assert.True(HighLogic.LoadedSceneIsEditor);
            Assert.Equal(building, EditorDriver.editorFacility);
            Player.Frames(85);
            Assert.Null(Walker);
            Player.Frames(10);
            Vector3 at = Walker.position;
            Assert.True(at.z < -20.5f && Mathf.Abs(at.x) < 4f, "outside the door: " + at);
            Player.Frames(60);
            Assert.True(EditorCamera.Instance.cam.transform.forward.z > 0.99f, "facing in");
        }

        StandIn.Start(Game.Modes.SANDBOX);
        AltWAt("Mission Control");
        AltWAt(null);
        Assert.Equal(new[]
        {
            "There is no inside to walk in there: only the assembly building and the hangar have one.",
            "Point at the assembly building or the hangar, and press Alt-W to walk in.",
        }, StandIn.Messages);
        Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
    }

    // J5: the hangar's unreadable walls are measured into slabs; they stop you, and the doorway lets you out.
    [Fact]
    public void TheHangarsWallsAreMeasuredOffItsShellAndStopYouButForTheDoor()
    {
        Hangar();
        AltW();
        Assert.Contains("[On Foot] walls measured: 7 slabs, 16 m of doorway", log);
        Player.Frames(60);
        Go(3f, KeyCode.S);
        Assert.True(Walker.position.z < -21f, "out through the door: " + Walker.position);
        Go(3f, KeyCode.W);
        IntoTheEastWall();
        float x = Walker.position.x;
        Assert.True(x > 19f && x < 19.5f, "stopped at the wall's inner face: " + x);
    }

    // Where Unity's depth shader cannot run, the walls are set at the shell's sides; the scan puts back what it
    // hid, and the walls go when the walk ends.
    [Fact]
    public void WithoutTheDepthShaderTheWallsAreSetAtTheShellsSides()
    {
        Shader depth = Shader.Find("Hidden/Internal-DepthNormalsTexture");
        depth.isSupported = false;
        try
        {
            Hangar();
            Renderer grass = Object.FindObjectsOfType<Renderer>().First(r => r.name == "grass");
            grass.forceRenderingOff = true;
            AltW();
            Assert.Contains("[On Foot] walls set at the shell's sides (Unity's depth shader drew nothing): 5 slabs, 16 m of doorway", log);
            Assert.Equal(new[] { grass }, Object.FindObjectsOfType<Renderer>().Where(r => r.gameObject.layer == 15 && r.forceRenderingOff));
            IntoTheEastWall();
            float x = Walker.position.x;
            Assert.True(x > 19.5f && x < 20f, "stopped at the shell's side: " + x);
            Player.Press(KeyCode.Escape);
            Player.Frames(60);
            Assert.Null(Walker);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("On Foot"));
        }
        finally { depth.isSupported = true; }
    }

    // A walk in waits for the editor to be ready, for a minute at most, saying nothing; meanwhile Alt-W is not read.
    [Fact]
    public void AWalkInWaitsAMinuteAtMostAndMeanwhileAltWIsNotRead()
    {
        StandIn.Start(Game.Modes.SANDBOX);
        AltWAt("VAB");
        EditorLogic.SelectedPart = new GameObject("held").AddComponent<Part>();
        Player.Frames(120);
        Player.Frame(57f);
        AltW();
        Assert.Null(Walker);
        Assert.Empty(StandIn.Messages);
        Player.Frame(1f);
        AltW();
        Assert.Equal(new[] { "Put down the part you are holding first." }, StandIn.Messages);
        EditorLogic.SelectedPart = null;
        Player.Frames(120);
        Assert.Null(Walker);
    }

    // A walk in is dropped when another scene comes first, and is made once: the next walk sets off near the camera.
    [Fact]
    public void AWalkInIsDroppedInAnotherSceneAndMadeOnlyOnce()
    {
        StandIn.Start(Game.Modes.SANDBOX);
        AltWAt("VAB");
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        Player.Frame();
        EditorDriver.StartEditor(EditorFacility.VAB);
        Player.Frames(120);
        Assert.Null(Walker);

        HighLogic.LoadScene(GameScenes.SPACECENTER);
        Player.Frame();
        AltWAt("VAB");
        Player.Frames(100);
        Assert.NotNull(Walker);
        Player.Press(KeyCode.Escape);
        Player.Frames(120);
        Assert.Null(Walker);
        AltW();
        Assert.True(Walker.position.z > -20f, "inside, near the camera: " + Walker.position);
    }
}
