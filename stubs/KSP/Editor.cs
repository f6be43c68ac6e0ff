// A plain stand-in for the game's editor scene, the assembly building (VAB) and the hangar (SPH):
// the building as boxes with a door, the craft being built with a ladder, the ground crew and their
// cart, and the editor's camera rig.
using System.Collections.Generic;
using UnityEngine;

public enum EditorFacility { None, VAB, SPH }

public class EditorDriver : MonoBehaviour
{
    public static EditorDriver fetch;
    public static EditorFacility editorFacility;
    public bool restartingEditor;

    private void Awake() { fetch = this; }

    public static void StartEditor(EditorFacility facility)
    {
        editorFacility = facility;
        HighLogic.LoadScene(GameScenes.EDITOR);
    }
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    /// <summary>The part the player holds, if any.</summary>
    public static Part SelectedPart;
    public ShipConstruct ship;

    private void Awake() { fetch = this; }
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public class EditorCamera : MonoBehaviour
{
    public static EditorCamera Instance { get; private set; }
    public Camera cam;

    private void Awake() { Instance = this; }
}

// The editors' orbiting cameras, on the rig; only switched on and off here.
public class VABCamera : MonoBehaviour { }
public class SPHCamera : MonoBehaviour { }

public class CameraOffCenter : MonoBehaviour
{
    public float x, y;
}

public class EditorCameraOffset : MonoBehaviour { }

public class EditorBounds : MonoBehaviour
{
    public static EditorBounds Instance { get; private set; }
    public Bounds constructionBounds;

    private void Awake() { Instance = this; }
}

// One of the ground crew: one with a route walks it, back and forth, at 0.7 m/s.
public class SpaceCenterCrew : MonoBehaviour
{
    internal Vector3[] route;
    internal int next;

    private void Update()
    {
        if (route == null) return;
        Vector3 to = route[next] - transform.position;
        to.y = 0f;
        float step = 0.7f * Time.deltaTime, left = to.magnitude;
        if (left > 0.001f) transform.rotation = Quaternion.LookRotation(to);
        if (left > step) { transform.position += to * (step / left); return; }
        transform.position += to;
        next = (next + 1) % route.Length;
    }
}

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        public bool IsUIShowing { get; private set; } = true;

        private void Awake()
        {
            Instance = this;
            GameEvents.onHideUI.Add(Hide);
            GameEvents.onShowUI.Add(Show);
        }

        private void OnDestroy()
        {
            GameEvents.onHideUI.Remove(Hide);
            GameEvents.onShowUI.Remove(Show);
        }

        private void Hide() { IsUIShowing = false; }
        private void Show() { IsUIShowing = true; }
    }
}

public static partial class StandIn
{
    static Material paint;

    internal static void Paint() { paint = new Material(Shader.Find("KSP/Specular")); }

    // A drawn box: a mesh of that size about the object's origin (its bounds only, no vertices).
    internal static GameObject Box(string name, int layer, Transform parent, Vector3 at, Vector3 size)
    {
        GameObject g = new GameObject(name) { layer = layer };
        g.transform.SetParent(parent, false);
        g.transform.localPosition = at;
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        g.AddComponent<MeshRenderer>().sharedMaterial = paint;
        return g;
    }

    // The editor of EditorDriver.editorFacility (the VAB for None).
    internal static void BuildEditor()
    {
        Paint();
        bool sph = EditorDriver.editorFacility == EditorFacility.SPH;

        // The building, 40 x 40 x 20 m about the origin on layer 15; the door, 8 m wide and 8 m
        // high, in the wall at z = -20, with the grating walkway inside it and grass outside.
        Transform hall = new GameObject(sph ? "SPH" : "VAB") { layer = 15 }.transform;
        Box("floor", 15, hall, new Vector3(0f, -0.25f, 0f), new Vector3(40f, 0.5f, 40f));
        Box("roof", 15, hall, new Vector3(0f, 20.25f, 0f), new Vector3(40f, 0.5f, 40f));
        GameObject walls = new GameObject("walls") { layer = 15 };
        walls.transform.SetParent(hall, false);
        Box("wall east", 15, walls.transform, new Vector3(19.75f, 10f, 0f), new Vector3(0.5f, 20f, 40f));
        Box("wall west", 15, walls.transform, new Vector3(-19.75f, 10f, 0f), new Vector3(0.5f, 20f, 40f));
        Box("wall north", 15, walls.transform, new Vector3(0f, 10f, 19.75f), new Vector3(40f, 20f, 0.5f));
        Box("wall left of the door", 15, walls.transform, new Vector3(-12f, 10f, -19.75f), new Vector3(16f, 20f, 0.5f));
        Box("wall right of the door", 15, walls.transform, new Vector3(12f, 10f, -19.75f), new Vector3(16f, 20f, 0.5f));
        Box("lintel", 15, walls.transform, new Vector3(0f, 14f, -19.75f), new Vector3(8f, 12f, 0.5f));
        if (sph)
        {
            // The hangar's walls as the game has them: meshes that cannot be read, statically batched.
            foreach (MeshFilter f in walls.GetComponentsInChildren<MeshFilter>()) f.sharedMesh.UploadMeshData(true);
            StaticBatchingUtility.Combine(walls);
        }
        Box("grating walkway", 15, hall, new Vector3(0f, -0.04f, -15f), new Vector3(6f, 0.12f, 9f));
        Box("grass", 15, hall, new Vector3(0f, -0.1f, -30f), new Vector3(24f, 0.2f, 20f));
        Box("shadow receiver", 0, hall, Vector3.zero, new Vector3(40f, 0f, 40f)).GetComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("KSP/Scenery/Shadow Receiver"));

        // The craft: a 4 m tank on the floor (solid) with a ladder up its -z side, a pod on it (a trigger).
        ShipConstruct ship = new ShipConstruct();
        Part tank = Piece("fuel tank", new Vector3(0f, 2f, 0f), new Vector3(3f, 4f, 3f), false);
        ship.parts.Add(tank);
        ship.parts.Add(Piece("command pod", new Vector3(0f, 4.6f, 0f), new Vector3(1.2f, 1.2f, 1.2f), true));
        GameObject ladder = new GameObject("ladder") { tag = "Ladder" };
        ladder.transform.SetParent(tank.transform, false);
        ladder.transform.localPosition = new Vector3(0f, 0f, -1.55f);
        BoxCollider rails = ladder.AddComponent<BoxCollider>();
        rails.size = new Vector3(0.3f, 4f, 0.1f);
        rails.isTrigger = true;

        // The ground crew on layer 16, and their cart.
        Kerbal("Ground crew (walking)", new Vector3(6f, 0f, -14f), new Vector3(6f, 0f, 12f));
        Kerbal("Ground crew (standing)", new Vector3(-6f, 0f, -12f));
        Kerbal("Ground crew Scientist", new Vector3(-10f, 0f, 8f));
        Box("crew cart", 16, null, new Vector3(-13f, 0.5f, -6f), new Vector3(2f, 1f, 1.5f));

        // The camera rig, looking at the craft; the camera on a child of it.
        Vector3 from = new Vector3(0f, 12f, -18f);
        GameObject rig = new GameObject("EditorCamera");
        rig.transform.position = from;
        rig.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 2f, 0f) - from);
        if (sph) rig.AddComponent<SPHCamera>();
        else rig.AddComponent<VABCamera>();
        GameObject eye = new GameObject("Main Camera");
        eye.transform.SetParent(rig.transform, false);
        eye.AddComponent<CameraOffCenter>().x = 0.2f;
        eye.AddComponent<EditorCameraOffset>();
        rig.AddComponent<EditorCamera>().cam = eye.AddComponent<Camera>();

        new GameObject("EditorBounds").AddComponent<EditorBounds>().constructionBounds =
            new Bounds(new Vector3(0f, 10f, 0f), new Vector3(36f, 20f, 36f));
        new GameObject("EditorDriver").AddComponent<EditorDriver>();
        new GameObject("EditorLogic").AddComponent<EditorLogic>().ship = ship;
        new GameObject("UIMaster").AddComponent<KSP.UI.UIMasterController>();
    }

    // A part of the craft on layer 0: drawn, with a box collider, solid or a trigger.
    static Part Piece(string name, Vector3 at, Vector3 size, bool trigger)
    {
        GameObject g = Box(name, 0, null, at, size);
        BoxCollider c = g.AddComponent<BoxCollider>();
        c.size = size;
        c.isTrigger = trigger;
        return g.AddComponent<Part>();
    }

    // One of the crew, about 0.95 m tall with eyes 0.8 m up; walking from where he stands to `to` and
    // back, if given.
    static void Kerbal(string name, Vector3 at, params Vector3[] to)
    {
        GameObject k = new GameObject(name) { layer = 16 };
        k.transform.position = at;
        SpaceCenterCrew crew = k.AddComponent<SpaceCenterCrew>();
        if (to.Length > 0)
        {
            crew.route = new[] { at, to[0] };
            crew.next = 1;
        }
        Animation moves = k.AddComponent<Animation>();
        foreach (string clip in new[] { "wkC_forward01", "wkC_run01", "idle" })
            moves.AddClip(new AnimationClip { name = clip }, clip);
        moves.Play(to.Length > 0 ? "wkC_forward01" : "idle");

        Transform pelvis = Bone("bn_pelvis01", k.transform, new Vector3(0f, 0.45f, 0f));
        Transform spine = Bone("bn_spA01", pelvis, new Vector3(0f, 0.2f, 0f));
        Transform head = Bone("bn_headPivot_a01", spine, new Vector3(0f, 0.05f, 0f));
        Bone("jntDrv_l_eye01", head, new Vector3(-0.05f, 0.1f, 0.12f));
        Bone("jntDrv_r_eye01", head, new Vector3(0.05f, 0.1f, 0.12f));
        Transform jaw = Bone("bn_upperJaw01", head, new Vector3(0f, 0.05f, 0.05f));
        Transform wrist = Bone("bn_l_wrist01", spine, new Vector3(-0.22f, -0.25f, 0f));
        Skin("body01", k.transform, pelvis, new[] { pelvis, spine, head }, new Vector3(0f, 0.35f, 0f), new Vector3(0.45f, 0.7f, 0.35f));
        Skin("headMesh01", k.transform, jaw, new[] { jaw, head }, new Vector3(0f, 0.8f, 0f), new Vector3(0.35f, 0.3f, 0.35f));
        Skin("handsMesh01", k.transform, wrist, new[] { wrist }, new Vector3(-0.22f, 0.4f, 0f), new Vector3(0.1f, 0.12f, 0.1f));
    }

    static Transform Bone(string name, Transform parent, Vector3 at)
    {
        Transform t = new GameObject(name) { layer = 16 }.transform;
        t.SetParent(parent, false);
        t.localPosition = at;
        return t;
    }

    static void Skin(string name, Transform parent, Transform root, Transform[] bones, Vector3 middle, Vector3 size)
    {
        SkinnedMeshRenderer s = Bone(name, parent, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        s.rootBone = root;
        s.bones = bones;
        s.sharedMesh = new Mesh { name = name, bounds = new Bounds(middle, size) };
        s.sharedMaterial = paint;
    }
}
