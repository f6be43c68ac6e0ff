using System.Linq;
using OnFoot;
using UnityEngine;
using Xunit;
using K = UnityEngine.KeyCode;

// Walking in the assembly building and the hangar (J2, J3, J10, J11), the Advanced settings, and the rules they rest on.
public class WalkTests
{
    static readonly Vector3 Door = new Vector3(0f, 0f, -18f);
    static Transform Cam => EditorCamera.Instance.cam.transform;
    static Transform Walker => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "On Foot: walker");
    static float Eye => Cam.position.y - Walker.position.y;

    static void Editor(EditorFacility where = EditorFacility.VAB)
    {
        StandIn.Start(Game.Modes.SANDBOX);
        EditorDriver.StartEditor(where);
        Player.Frames(2);
    }

    // Alt-W, and a frame after it so that the next press is a new one.
    static void AltW()
    {
        Player.Press(K.LeftAlt, K.W);
        Player.Frames(2);
    }

    static void Esc(int frames = 40)
    {
        Player.Press(K.Escape);
        Player.Frames(frames);
    }

    // How far the walker goes with the keys held for that long.
    static float Moved(float seconds, params K[] keys)
    {
        Vector3 from = Walker.position;
        Player.Hold(keys);
        Player.Frames(Mathf.RoundToInt(seconds * 60f));
        Player.Release(keys);
        return (Walker.position - from).magnitude;
    }

    // How high the feet rise with Space, over a second.
    static float Jump()
    {
        float from = Walker.position.y, top = from;
        Player.Press(K.Space);
        for (int i = 0; i < 60; i++) { Player.Frame(); top = Mathf.Max(top, Walker.position.y); }
        return top - from;
    }

    static void Untouched()
    {
        Assert.Null(Walker);
        Assert.False(InputLockManager.lockStack.ContainsKey("OnFoot"));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
    }

    // J2: Alt-W sets off below the camera; walking, running, a wall, jumping and looking; Esc glides back and puts
    // the editor's camera, the controls, the pointer and the interface back as they were. The same in the hangar.
    [Theory]
    [InlineData(EditorFacility.VAB)]
    [InlineData(EditorFacility.SPH)]
    public void AltWWalksTheBuildingAndEscPutsTheEditorBack(EditorFacility where)
    {
        Editor(where);
        Camera cam = EditorCamera.Instance.cam;
        Vector3 camWas = Cam.position;
        Quaternion lookWas = Cam.rotation;
        float fovWas = cam.fieldOfView;

        AltW();
        Assert.True((Walker.position - Door).magnitude < 0.1f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.True(InputLockManager.lockStack.ContainsKey("OnFoot"));
        Assert.False(KSP.UI.UIMasterController.Instance.IsUIShowing);
        Player.Frames(60);
        Assert.Equal(0.8f, Eye, 2);
        Assert.InRange(Vector3.Angle(Cam.forward, Vector3.forward), 0f, 1f);

        Assert.InRange(Moved(2f, K.W), 0.9f * 1.6f * 2f, 1.6f * 2f);
        Assert.InRange(Moved(2f, K.W, K.LeftShift), 0.9f * 4.5f * 2f, 4.5f * 2f);
        Player.Mouse(36f, 0f);
        Player.Frame();
        Assert.InRange(Vector3.Angle(Cam.forward, Vector3.right), 0f, 1f);
        // Running at the east wall, whose inside face is at x = 19.5: it stops you there.
        Moved(5f, K.W, K.LeftShift);
        Assert.InRange(Walker.position.x, 19f, 19.5f - Walk.Radius + 0.01f);

        Assert.InRange(Jump(), 0.45f, 0.6f);
        Assert.InRange(Walker.position.y, -0.01f, 0.03f);
        Foot.jump.Value = 0f;
        Assert.InRange(Jump(), 0f, 0.001f);

        float up = Cam.forward.y;
        Player.Mouse(0f, 4f);
        Player.Frame();
        Assert.True(Cam.forward.y > up + 0.1f);
        Foot.invert.Value = true;
        up = Cam.forward.y;
        Player.Mouse(0f, 4f);
        Player.Frame();
        Assert.True(Cam.forward.y < up - 0.1f);

        // Esc: the view rises back over the glide, then all is as it was.
        Esc(12);
        Assert.NotNull(Walker);
        Assert.InRange(Cam.position.y, 2f, 11f);
        Player.Frames(30);
        Assert.Null(Walker);
        Assert.True((Cam.position - camWas).magnitude < 0.001f);
        Assert.True(Quaternion.Angle(Cam.rotation, lookWas) < 0.01f);
        Assert.Equal(fovWas, cam.fieldOfView);
        Behaviour orbit = where == EditorFacility.SPH ? (Behaviour)EditorCamera.Instance.GetComponent<SPHCamera>() : EditorCamera.Instance.GetComponent<VABCamera>();
        Assert.True(orbit.enabled);
        Assert.True(cam.GetComponent<EditorCameraOffset>().enabled);
        Assert.Equal(0.2f, cam.GetComponent<CameraOffCenter>().x);
        Untouched();
        Assert.True(KSP.UI.UIMasterController.Instance.IsUIShowing);
    }

    // J3: holding a part, a window's lock, the building not ready: each says why and sets nothing off; in flight
    // the key does nothing.
    [Fact]
    public void AltWIsRefusedWithItsReason()
    {
        Editor();
        EditorLogic.SelectedPart = new GameObject("held").AddComponent<Part>();
        Refused("Put down the part you are holding first.");
        EditorLogic.SelectedPart = null;
        InputLockManager.SetControlLock(ControlTypes.EDITOR_UI_TOPRIGHT, "a window");
        Refused("Close the window that is open first.");
        InputLockManager.RemoveControlLock("a window");
        EditorDriver.fetch.restartingEditor = true;
        Refused("The building is still being set up.");
        EditorDriver.fetch.restartingEditor = false;
        Object.DestroyImmediate(EditorLogic.fetch.gameObject);
        Refused("The building is not ready yet.");

        HighLogic.LoadScene(GameScenes.FLIGHT);
        Player.Frame();
        int said = StandIn.Messages.Count;
        AltW();
        Player.Frames(30);
        Assert.Equal(said, StandIn.Messages.Count);
        Untouched();
    }

    static void Refused(string why)
    {
        int said = StandIn.Messages.Count;
        AltW();
        Player.Frames(30);
        Assert.Equal(said + 1, StandIn.Messages.Count);
        Assert.Equal(why, StandIn.Messages.Last());
        Untouched();
        Assert.True(KSP.UI.UIMasterController.Instance.IsUIShowing);
    }

    // J10: at Head movement 1 the eye rises and falls with the steps, at 0 it does not; a landing dips it, and at 0
    // does not either.
    [Fact]
    public void TheEyeRisesAndFallsWithTheStepsAndDipsOnLanding()
    {
        Editor();
        AltW();
        Player.Frames(60);
        Assert.InRange(Swing(), 0.015f, 0.05f);
        Assert.InRange(Landing(), 0.02f, 0.1f);
        Foot.bob.Value = 0f;
        Assert.InRange(Swing(), 0f, 0.001f);
        Assert.InRange(Landing(), 0f, 0.001f);
    }

    // How far the eye rises and falls over a second's walk.
    static float Swing()
    {
        Player.Hold(K.W);
        Player.Frames(30);
        float low = 9f, high = -9f;
        for (int i = 0; i < 60; i++) { Player.Frame(); low = Mathf.Min(low, Eye); high = Mathf.Max(high, Eye); }
        Player.Release(K.W);
        Player.Frames(60);
        return high - low;
    }

    // How far below eye height the eye dips with a jump, standing.
    static float Landing()
    {
        float low = 9f;
        Player.Press(K.Space);
        for (int i = 0; i < 90; i++) { Player.Frame(); low = Mathf.Min(low, Eye); }
        return 0.8f - low;
    }

    // J11: the keys are shown in the first seconds after setting off, are gone by 7.5 s, and never with the hint off.
    [Fact]
    public void TheKeysAreShownInTheFirstSecondsOnly()
    {
        const string keys = "W A S D to walk     Shift to run     Space to jump     Alt-W or Esc to stop";
        Editor();
        AltW();
        Player.Frames(60);
        Assert.Contains(keys, Player.Drawn);
        Player.Frames(240);
        Assert.Contains(keys, Player.Drawn);
        Player.Frames(160);
        Assert.DoesNotContain(keys, Player.Drawn);
        Esc();
        Foot.hint.Value = false;
        AltW();
        for (int i = 0; i < 120; i++) { Player.Frame(); Assert.DoesNotContain(keys, Player.Drawn); }
        Assert.NotNull(Walker);
    }

    // The Advanced settings: comes and leaves time the glides, stepup is the step walked up, slope the steepest.
    [Fact]
    public void TheAdvancedSettingsTakeEffect()
    {
        Editor();
        GameObject step = new GameObject("a step 0.4 m high") { layer = EditorPlace.BuildingLayer };
        step.transform.position = new Vector3(0f, 0.2f, -15f);
        step.AddComponent<BoxCollider>().size = new Vector3(6f, 0.4f, 1f);
        Foot.comes.Value = 1.4f;
        Foot.leaves.Value = 1.5f;
        Foot.stepUp.Value = 0.45f;
        Foot.slope.Value = 60f;

        AltW();
        Player.Frames(40);
        Assert.InRange(Cam.position.y, 4f, 9f);
        Player.Frames(45);
        Assert.Equal(0.8f, Eye, 2);
        Assert.Equal(60f, Walker.GetComponent<CharacterController>().slopeLimit);
        Moved(2.5f, K.W);
        Assert.True(Walker.position.z > -15f);

        Esc(40);
        Assert.NotNull(Walker);
        Assert.InRange(Cam.position.y, 3f, 10f);
        Player.Frames(60);
        Assert.Null(Walker);

        // At the installed 0.3 m the same step stops you.
        Foot.stepUp.Value = 0.3f;
        AltW();
        Moved(2.5f, K.W);
        Assert.InRange(Walker.position.z, -16f, -15.5f - Walk.Radius + 0.01f);
    }

    // Ended by a restart of the editor or by leaving the scene, the walk ends at once and gives back the controls,
    // pointer and interface; the old camera is put back only in the same building.
    [Fact]
    public void AWalkCutShortGivesTheControlsBackButNotTheOldCamera()
    {
        Editor();
        AltW();
        Player.Frames(60);
        EditorDriver.fetch.restartingEditor = true;
        Player.Frames(2);
        EditorDriver.fetch.restartingEditor = false;
        Untouched();
        Assert.Null(Foot.Current);
        Assert.True(KSP.UI.UIMasterController.Instance.IsUIShowing);
        Assert.InRange(Cam.position.y, 0.5f, 1.1f);

        AltW();
        Assert.NotNull(Walker);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        Player.Frames(2);
        Untouched();
        Assert.Null(Foot.Current);
    }

    // Falling far below where you set off (run out of the door and off the ground's edge) puts you back.
    [Fact]
    public void FallingFarBelowPutsYouBack()
    {
        Editor();
        AltW();
        Moved(10f, K.S, K.LeftShift);
        Assert.True(Walker.position.y < -1f);
        float lowest = 0f;
        for (int i = 0; i < 900 && Walker.position.y < -0.5f; i++) { Player.Frame(); lowest = Mathf.Min(lowest, Walker.position.y); }
        Assert.True(lowest < -200f);
        Player.Frames(30);
        Assert.True((Walker.position - Door).magnitude < 0.1f);
    }

    // Alt-W neither starts nor stops a walk while a text box has the keyboard; without one it does both.
    [Fact]
    public void AltWIsNotReadWhileATextBoxHasTheKeyboard()
    {
        Editor();
        try
        {
            GUIUtility.keyboardControl = 5;
            AltW();
            Assert.Null(Walker);
            GUIUtility.keyboardControl = 0;
            AltW();
            Assert.NotNull(Walker);
            GUIUtility.keyboardControl = 5;
            AltW();
            Player.Frames(40);
            Assert.NotNull(Walker);
            GUIUtility.keyboardControl = 0;
            AltW();
            Player.Frames(40);
            Untouched();
            Assert.Empty(StandIn.Messages);
        }
        finally { GUIUtility.keyboardControl = 0; }
    }

    // Only another's lock with the window bit stops setting off: not one without it, nor the editor's or camera's own.
    [Fact]
    public void OnlyAWindowsLockStopsSettingOff()
    {
        Editor();
        InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS, "a lock of the camera's");
        InputLockManager.SetControlLock(ControlTypes.All, "EditorLogic_busy");
        InputLockManager.SetControlLock(ControlTypes.All, "CameraMouseLook");
        AltW();
        Assert.NotNull(Walker);
        Assert.Empty(StandIn.Messages);
    }

    // You set off on free floor near below the camera, facing its way: beside the craft, never in it; and the mouse
    // does not turn you until a moment after.
    [Fact]
    public void YouSetOffOnFreeFloorBelowTheCameraFacingItsWay()
    {
        Editor();
        EditorCamera.Instance.transform.position = new Vector3(0f, 12f, 0f);
        EditorCamera.Instance.transform.rotation = Quaternion.LookRotation(new Vector3(1f, -1f, 0f));
        AltW();
        Vector3 at = Walker.position;
        Assert.InRange(at.y, -0.01f, 0.03f);
        Assert.True(Mathf.Max(Mathf.Abs(at.x), Mathf.Abs(at.z)) >= 1.5f + Walk.Radius);
        Assert.InRange(new Vector2(at.x, at.z).magnitude, 1.5f, 3f);
        Player.Mouse(36f, 0f);
        Player.Frames(60);
        Assert.InRange(Vector3.Angle(Cam.forward, Vector3.right), 0f, 1f);
    }

    // While the shelf's window is open the walk pauses and lets the pointer go, the page showing the walk; shut, it
    // goes on; stopped, the pointer and the interface are as they were before, not as by default.
    [Fact]
    public void TheShelfPausesTheWalkAndThePointerComesBackAsItWas()
    {
        Editor();
        Cursor.lockState = CursorLockMode.Confined;
        Cursor.visible = false;
        GameEvents.onHideUI.Fire();
        AltW();
        Player.Frames(30);
        Keystone.Host.Instance.Open = true;
        Assert.InRange(Moved(1f, K.W), 0f, 0.001f);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Assert.Contains(Player.Drawn, l => l.Contains("Walking. Pace 0.0 m/s."));
        Keystone.Host.Instance.Open = false;
        Player.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.True(Moved(1f, K.W) > 1f);
        Esc();
        Assert.Null(Walker);
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        Assert.False(Cursor.visible);
        Assert.False(KSP.UI.UIMasterController.Instance.IsUIShowing);
    }
}
