using System;
using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
/// <summary>
/// Reads a room off its own modelling instead of inventing one.
///
/// Before the player's first step the room is rendered once from each of
/// four sides, with Unity's depth-normals shader where it is there. What
/// comes back is where the wall is on each side, and where it isn't,
/// because that's a door. The wall is then slabs of BoxCollider, one per
/// clear run of each side, stopping where a doorway comes.
///
/// Where the depth shader isn't there or draws nothing, the room is
/// rendered plainly and the walls are set at the shell's own sides.
/// </summary>
public static class Shell
{
    /// <summary>The band of the room that's read as one wall, from the floor up.</summary>
    private const float Band = 2.8f;
    /// <summary>Where the band starts above the floor.</summary>
    private const float Above = 0.25f;
    /// <summary>A column per quarter metre.</summary>
    private const float Cell = 0.25f;
    /// <summary>Thickness of each slab.</summary>
    private const float Thick = 0.6f;
    /// <summary>Kept between calls, so the shader isn't looked up every time the walk is entered.</summary>
    private static Shader depth;

    /// <summary>
    /// Walls around this shell, and the reason for them — measured from the
    /// model when the depth shader is there, set at the shell's own sides
    /// when it isn't. <paramref name="made"/> collects them the way the
    /// floor's list does, so walking away takes them back off.
    /// </summary>
    public static string Walls(List<Renderer> shell, float floor, Transform parent, int layer,
                               List<GameObject> made)
    {
        // With no renderers nothing is built, made is left as it was, and the empty string comes
        // back.
        if (shell.Count == 0) return "";
        Bounds room = shell[0].bounds;
        foreach (Renderer s in shell) room.Encapsulate(s.bounds);
        if (depth == null) depth = Shader.Find("Hidden/Internal-DepthNormalsTexture");
        // The middle of the band, which places every scan and slab. At floor 0 it is 0.25 + 1.4 =
        // 1.65 m up.
        Vector3 middle = new Vector3(room.center.x, floor + Above + 0.5f * Band, room.center.z);

        string how = "measured";
        List<Seen> seen = null;
        if (depth != null && depth.isSupported)
        {
            seen = Scan(shell, room, middle, true);
            if (Share(seen) < 0.1f) seen = null;   // the depth shader drew next to nothing
        }
        if (seen == null)
        {
            // No usable depth shader: the room is rendered plainly, and
            // anything drawn in a column is taken as wall at the shell's side.
            seen = Scan(shell, room, middle, false);
            how = "set at the shell's sides (" + (depth == null
                ? "Unity's depth shader is not in this game" : "Unity's depth shader drew nothing") + ")";
        }

        int segments = 0;
        int gaps = 0;
        // Slabs reach from the floor to the top of the shell's bounds, not just over the band that
        // was read.
        float high = room.max.y - floor;
        // A slab per clear run of a wall, from the floor to the top of the
        // shell, its inner face at the wall's own surface.
        void Slab(Seen at, int from, int to)
        {
            float sum = 0;
            int counted = 0;
            for (int c = from; c <= to; c++) { sum += at.Far[c]; counted++; }
            // A run holds only columns with a distance, and from is never past to, so counted is
            // at least 1.
            float run = sum / counted;
            float cells = at.Far.Length;
            // Column edges along the wall, measured from its centre. With Wide 10 over 40 columns,
            // columns 4 to 7 give a = -4 and b = -3.
            float a = -0.5f * at.Wide + from * at.Wide / cells;
            float b = -0.5f * at.Wide + (to + 1) * at.Wide / cells;
            GameObject wall = new GameObject("On Foot: wall") { layer = layer };
            wall.transform.SetParent(parent, false);
            // Pushed out by half of Thick, so the slab's inner face lies at the measured distance.
            wall.transform.position = new Vector3(middle.x, 0, middle.z) + at.Side * (run + 0.5f * Thick)
                                    + at.Across * (0.5f * (a + b));
            // Facing Side turns the box's x axis along Across, which is what size relies on below.
            wall.transform.rotation = Quaternion.LookRotation(at.Side, Vector3.up);
            BoxCollider box = wall.AddComponent<BoxCollider>();
            // The extra 0.05 m overlaps neighbouring slabs, so no crack opens where a run was
            // split.
            box.size = new Vector3(b - a + 0.05f, high, Thick);
            box.center = new Vector3(0, floor + 0.5f * high, 0);
            made.Add(wall);
            segments++;
        }
        foreach (Seen s in seen)
        {
            int n = s.Far.Length;
            int run = -1;
            // Going one step past the last column closes a run that reaches the edge of the image.
            for (int c = 0; c <= n; c++)
            {
                // A step is measured against the run's first column, not the previous one.
                bool whole = c < n && s.Far[c] < float.MaxValue;
                // One wall and a step in its distance are two walls.
                if (whole && run >= 0 && Mathf.Abs(s.Far[c] - s.Far[run]) > 0.75f) { Slab(s, run, c - 1); run = -1; }
                if (whole && run < 0) run = c;
                if (!whole && run >= 0) { Slab(s, run, c - 1); run = -1; }
                // Only real empty columns count, not the extra step past the end.
                if (!whole && c < n) gaps++;
            }
        }
        string said = "walls " + how + ": " + segments + " slabs, " + (gaps * Cell).ToString("F0") + " m of doorway";
        Keystone.Kit.Log(Foot.Name, said);
        return said;
    }

    private sealed class Seen
    {
        /// <summary>From the middle of the room towards this wall.</summary>
        public Vector3 Side;
        /// <summary>Along the wall, and the width it spans.</summary>
        public Vector3 Across;
        public float Wide;
        /// <summary>How far from the middle the wall is over the band, per column.</summary>
        public float[] Far;
    }

    /// <summary>How much of everything scanned came back as something.</summary>
    private static float Share(List<Seen> looked)
    {
        // With no columns at all the share is 0, which the caller takes as a failed scan.
        int all = 0, drawn = 0;
        foreach (Seen s in looked) foreach (float r in s.Far) { all++; if (r < float.MaxValue) drawn++; }
        return all > 0 ? (float)drawn / all : 0f;
    }

    private static readonly Vector3[] Sides = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };

    /// <summary>
    /// Four orthographic readings of the room, one from each side. Each
    /// column of the image gets the distance of the nearest thing drawn there
    /// over the player's own band; a column with nothing in it is a doorway.
    /// </summary>
    private static List<Seen> Scan(List<Renderer> shell, Bounds room, Vector3 middle, bool measure)
    {
        var seen = new List<Seen>();
        // Only the first renderer's layer is drawn.
        int layer = shell[0].gameObject.layer;
        var hidden = new List<Renderer>();

        GameObject rig = new GameObject("On Foot: looking at the walls");
        Camera cam = rig.AddComponent<Camera>();
        // While disabled, the camera draws only on the explicit calls below.
        cam.enabled = false;
        cam.orthographic = true;
        // No HDR, no MSAA, no occlusion culling: the texture is read for
        // exactly one distance per column.
        cam.allowHDR = false;
        cam.allowMSAA = false;
        cam.useOcclusionCulling = false;
        cam.clearFlags = CameraClearFlags.Color;   // SolidColor, so empty columns read as background
        // Either way an empty column reads as nothing: this blue fails the depth cut, and black
        // sums under 6.
        cam.backgroundColor = measure ? new Color(0f, 0, 1f, 1f) : Color.black;
        cam.cullingMask = 1 << layer;
        // Forward, whatever the player's own camera is on.
        cam.renderingPath = RenderingPath.Forward;

        // The finally puts hidden renderers back and destroys the rig even if a render throws.
        // Renderers already forced off never enter hidden, so they stay off.
        try
        {
            // Other renderers on the shell's layer are switched off for the
            // scan and put back afterwards.
            foreach (Renderer r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                if (r.gameObject.layer == layer && !shell.Contains(r) && !r.forceRenderingOff)
                { r.forceRenderingOff = true; hidden.Add(r); }

            foreach (Vector3 side in Sides)
            {
                // Across is the camera's right, so column 0 lies at -Wide/2 along it, as Slab
                // assumes.
                Vector3 across = Vector3.Cross(Vector3.up, side);
                // Half the room's depth that way plus 3 m. A room 12 m along x is looked at 9 m
                // each way.
                float far = Mathf.Abs(Vector3.Dot(room.extents, side)) + 3f;
                float wide = Mathf.Abs(Vector3.Dot(room.size, across)) + 2f;
                // A 12 m room plus 2 m of margin gives 56 columns. Past 256 m the cap makes
                // columns wider than Cell.
                int cells = Mathf.Clamp(Mathf.CeilToInt(wide / Cell), 8, 1024);
                // 2.8 / 0.25 = 11.2, so 12 rows.
                int rows  = Mathf.Clamp(Mathf.CeilToInt(Band / Cell), 4, 64);

                cam.transform.position = middle;
                cam.transform.rotation = Quaternion.LookRotation(side, Vector3.up);
                // Half the vertical view, so the image covers the band exactly, 0.25 m to 3.05 m
                // above the floor.
                cam.orthographicSize = 0.5f * Band;
                cam.nearClipPlane = 0.3f;
                cam.farClipPlane = far;

                // Linear, so the depth bytes are not gamma-converted.
                RenderTexture target = RenderTexture.GetTemporary(cells, rows, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Texture2D read = new Texture2D(cells, rows, TextureFormat.RGBA32, false, true);
                try
                {
                    cam.targetTexture = target;
                    // The image is 2 × size × aspect = Band × wide / Band wide, so it spans
                    // exactly wide metres.
                    cam.aspect = wide / Band;
                    if (measure) cam.RenderWithShader(depth, "");
                    else cam.Render();

                    // ReadPixels reads the active target, and the previous one is put back
                    // afterwards.
                    RenderTexture was = RenderTexture.active;
                    RenderTexture.active = target;
                    read.ReadPixels(new Rect(0, 0, cells, rows), 0, 0, false);
                    RenderTexture.active = was;

                    Color32[] pixels = read.GetPixels32();
                    float[] wall = new float[cells];
                    for (int c = 0; c < cells; c++)
                    {
                        float nearest = float.MaxValue;
                        for (int r = 0; r < rows; r++)
                        {
                            // The nearest value over all rows is the closest surface in the band.
                            Color32 pixel = pixels[r * cells + c];
                            float at;
                            if (measure)
                            {
                                // Depth as the depth-normals image keeps it,
                                // in blue and alpha; near 1 is background.
                                float depth = pixel.b / 255f + pixel.a / 255f / 255f;
                                // The blue background decodes to 1 + 1/255, above this cut.
                                if (depth >= 0.985f) continue;
                                // Depth is a fraction of the far plane, so 0.5 with far 9 is 4.5
                                // m.
                                at = depth * far;
                            }
                            else
                            {
                                // Anything drawn at all is taken as wall.
                                if (pixel.r + pixel.g + pixel.b < 6) continue;
                                // Far less the 3 m margin is the bounds' own side.
                                at = far - 3;
                            }
                            if (at < nearest) nearest = at;
                        }
                        // Nothing in this column of a wall is wall: a doorway.
                        wall[c] = nearest;
                    }
                    seen.Add(new Seen { Side = side, Across = across, Wide = wide, Far = wall });
                }
                finally
                {
                    cam.targetTexture = null;
                    RenderTexture.ReleaseTemporary(target);
                    UnityEngine.Object.Destroy(read);
                }
            }
        }
        finally
        {
            foreach (Renderer r in hidden) if (r != null) r.forceRenderingOff = false;
            // Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(rig);
        }
        return seen;
    }
}
}
