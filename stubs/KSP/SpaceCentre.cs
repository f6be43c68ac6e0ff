// A plain stand-in for the game's space centre scene: three buildings, boxes that know when the
// pointer is over them and open their scene when clicked.
using UnityEngine;

public abstract class SpaceCenterBuilding : MonoBehaviour
{
#pragma warning disable 414 // read by the plug-in, through reflection
    private bool hover;
#pragma warning restore 414

    private void OnMouseEnter() { hover = true; }
    private void OnMouseExit() { hover = false; }

    /// <summary>The editor the building opens, or None.</summary>
    internal virtual EditorFacility Opens { get { return EditorFacility.None; } }

    private void OnClicked()
    {
        if (Opens != EditorFacility.None) EditorDriver.StartEditor(Opens);
    }
}

public class VehicleAssemblyBuilding : SpaceCenterBuilding
{
    internal override EditorFacility Opens { get { return EditorFacility.VAB; } }
}

public class SpacePlaneHangarBuilding : SpaceCenterBuilding
{
    internal override EditorFacility Opens { get { return EditorFacility.SPH; } }
}

public class MissionControlBuilding : SpaceCenterBuilding { }

public static partial class StandIn
{
    // The buildings, each a drawn box with a collider to point at.
    internal static void BuildSpaceCentre()
    {
        Paint();
        Building<VehicleAssemblyBuilding>("VAB", new Vector3(-120f, 30f, 60f), new Vector3(60f, 60f, 80f));
        Building<SpacePlaneHangarBuilding>("SPH", new Vector3(150f, 12f, 40f), new Vector3(80f, 24f, 60f));
        Building<MissionControlBuilding>("Mission Control", new Vector3(0f, 10f, 180f), new Vector3(40f, 20f, 30f));
    }

    static void Building<T>(string name, Vector3 at, Vector3 size) where T : SpaceCenterBuilding
    {
        GameObject g = Box(name, 15, null, at, size);
        g.AddComponent<BoxCollider>().size = size;
        g.AddComponent<T>();
    }
}
