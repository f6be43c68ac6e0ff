// A plain stand-in for Unity's rendering: nothing is drawn to a screen. A camera renders into its
// target texture by casting each pixel's ray against the world boxes of the renderers it sees.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public class Renderer : Component
    {
        /// <summary>
        /// Only colours are kept in this block; Unity's MaterialPropertyBlock also holds floats,
        /// vectors, matrices and textures.
        /// </summary>
        private Material[] materials = new Material[0];
        private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isPartOfStaticBatch { get; internal set; }
        public bool receiveShadows { get; set; } = true;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }
        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { if (materials.Length > 0) materials[0] = value; else materials = new[] { value }; }
        }

        /// <summary>The mesh drawn: the MeshFilter's on this object.</summary>
        internal virtual Mesh Shape
        {
            get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; }
        }

        /// <summary>The mesh's local bounds through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = Shape;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds l = m.bounds, w = new Bounds(transform.TransformPoint(l.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) != 0 ? l.max.x : l.min.x, (i & 2) != 0 ? l.max.y : l.min.y, (i & 4) != 0 ? l.max.z : l.min.z)));
                return w;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            // A null block makes CopyFrom throw here, where Unity's SetPropertyBlock takes null
            // and clears the block.
            blocks[materialIndex] = new MaterialPropertyBlock();
            blocks[materialIndex].CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock set;
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out set)) properties.CopyFrom(set);
        }

        protected internal override void Cloned(Func<Object, Object> map)
        {
            base.Cloned(map);
            blocks = new Dictionary<int, MaterialPropertyBlock>(blocks);
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
        internal override Mesh Shape { get { return sharedMesh; } }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colours are stored, unlike Unity's block, which also holds floats, vectors,
        /// matrices and textures.
        /// </summary>
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() { colors.Clear(); }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : default(Color); }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.colors) colors[kv.Key] = kv.Value; }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector4[] tans = new Vector4[0];
        private Vector2[] uvs = new Vector2[0];
        private int[][] tris = { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        // Unity gives back empty arrays for a mesh that is no longer readable.
        public Vector3[] vertices { get { return Read(verts); } set { verts = Copy(value); } }
        public Vector3[] normals { get { return Read(norms); } set { norms = Copy(value); } }
        public Vector4[] tangents { get { return Read(tans); } set { tans = Copy(value); } }
        public Vector2[] uv { get { return Read(uvs); } set { uvs = Copy(value); } }

        public int subMeshCount
        {
            get { return tris.Length; }
            set
            {
                var old = tris;
                tris = new int[Math.Max(0, value)][];
                for (int i = 0; i < tris.Length; i++) tris[i] = i < old.Length ? old[i] : new int[0];
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= tris.Length) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (int t in triangles)
                if (t < 0 || t >= verts.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            tris[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        private T[] Read<T>(T[] a) { return isReadable ? Copy(a) : new T[0]; }
        private static T[] Copy<T>(T[] a) { return a != null ? (T[])a.Clone() : new T[0]; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        private static readonly string[] Specular =
            "_MainTex _Color _SpecColor _Shininess _Opacity _RimFalloff _RimColor _TemperatureColor _BurnColor".Split(' ');
        internal readonly HashSet<string> properties;

        /// <summary>
        /// Only the listed property names are known to a shader, so HasProperty on a Material
        /// answers from these sets alone.
        /// </summary>
        private Shader(string name, params string[] props) { this.name = name; properties = new HashSet<string>(props); }

        // Settable here: where the machine's graphics cannot run a shader, the game has it false.
        public bool isSupported { get; set; } = true;

        /// <summary>The game's shaders by name; null for any other.</summary>
        public static Shader Find(string name)
        {
            // Only these five fixed names are found here; Unity's Shader.Find finds any shader
            // included in the build.
            if (known.Count == 0)
            {
                foreach (Shader s in new[]
                {
                    new Shader("KSP/Specular", Specular),
                    new Shader("KSP/Bumped Specular", Specular), new Shader("KSP/Emissive/Specular", Specular),
                    new Shader("KSP/Scenery/Shadow Receiver", "_MainTex", "_Color"),
                    new Shader("Hidden/Internal-DepthNormalsTexture"),
                })
                    known[s.name] = s;
                known["KSP/Bumped Specular"].properties.Add("_BumpMap");
                known["KSP/Emissive/Specular"].properties.UnionWith(new[] { "_Emissive", "_EmissiveColor" });
            }
            Shader found;
            return name != null && known.TryGetValue(name, out found) ? found : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public bool HasProperty(string name) { return shader != null && shader.properties.Contains(name); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { object v; return values.TryGetValue(name, out v) ? v as Texture : null; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { object v; return values.TryGetValue(name, out v) && v is Color ? (Color)v : default(Color); }
        public void SetFloat(string name, float value) { values[name] = value; }
    }

    public class Texture : Object
    {
        /// <summary>The picture, row 0 at the bottom.</summary>
        internal Color32[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h, Color32 fill)
        {
            width = w; height = h;
            pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        }
    }

    public class Texture2D : Texture
    {
        internal TextureFormat format;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored: no mip levels or colour space are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height, new Color32(205, 205, 205, 255));
        }

        private void Readable()
        {
            if (!isReadable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be width * height of the texture.");
            colors.CopyTo(pixels, 0);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>To DXT1 (no alpha) or DXT5.</summary>
        public void Compress(bool highQuality)
        {
            // Only the recorded format changes and highQuality is ignored; the pixels stay as they
            // are, while Unity really compresses them.
            Readable();
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        /// <summary>Copies a block of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            // With no active RenderTexture nothing is copied here, where Unity reads from the
            // screen instead.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        internal void Loaded(int w, int h)
        {
            Resize(w, h, new Color32(255, 255, 255, 255));
            isReadable = true;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes a PNG's size from its IHDR chunk; the pixels are left white.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here; JPG data gives false, while Unity decodes both
            // formats along with their pixels.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = Big(data, 16), h = Big(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.Loaded(w, h);
            return true;
        }

        private static int Big(byte[] d, int at) { return d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height) { Resize(width, height, new Color32(0, 0, 0, 0)); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A new texture is made on every call, with the depth buffer, format and readWrite
            // arguments ignored, whereas Unity reuses textures from a pool.
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Releasing only clears active when it points at this texture; nothing is returned to
            // a pool.
            if (temp != null && active == temp) active = null;
        }
    }

    public class Light : Behaviour { }

    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot)
        {
            // Only the flag is set on each renderer; no meshes are merged, as they are in Unity.
            foreach (Renderer r in staticBatchRoot.GetComponentsInChildren<Renderer>(true)) r.isPartOfStaticBatch = true;
        }
    }

    public class Camera : Behaviour
    {
        private float? fixedAspect;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height: as set, else the target's, else the screen's.</summary>
        public float aspect
        {
            get
            {
                if (fixedAspect.HasValue) return fixedAspect.Value;
                if (targetTexture != null) return (float)targetTexture.width / Math.Max(1, targetTexture.height);
                return (float)Screen.width / Math.Max(1, Screen.height);
            }
            set { fixedAspect = value; }
        }

        public void Render() { Draw(false); }

        /// <summary>The depth-normals shader draws depth; any other draws as Render does.</summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            // The replacementTag is ignored here, and no per-object shader replacement happens as
            // it does in Unity.
            Draw(shader != null && shader == Shader.Find("Hidden/Internal-DepthNormalsTexture"));
        }

        private void Draw(bool depth)
        {
            RenderTexture t = targetTexture;
            if (t == null) return;                      // the screen: nothing is drawn there
            var seen = new List<Box>();
            foreach (Renderer r in FindObjectsOfType<Renderer>())
                if (r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy
                    && (cullingMask & (1 << r.gameObject.layer)) != 0 && r.Shape != null)
                { Bounds b = r.bounds; seen.Add(new Box(b.min, b.max)); }

            Vector3 eye = transform.position, fwd = transform.forward, right = transform.right, up = transform.up;
            float halfH = orthographic ? orthographicSize : (float)Math.Tan(0.5f * fieldOfView * Mathf.Deg2Rad);
            float halfW = halfH * aspect, near = nearClipPlane, far = farClipPlane;
            bool clear = clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor;
            Color32 back = backgroundColor;
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                {
                    float u = ((x + 0.5f) / t.width * 2f - 1f) * halfW, v = ((y + 0.5f) / t.height * 2f - 1f) * halfH;
                    Vector3 from = orthographic ? eye + right * u + up * v : eye;
                    Vector3 dir = orthographic ? fwd : (fwd + right * u + up * v).normalized;
                    float along = Vector3.Dot(dir, fwd), nearest = float.MaxValue;
                    foreach (Box b in seen)
                    {
                        // Faces are seen from outside only: a box the ray starts in is not drawn.
                        if (!b.Ray(from, dir, float.MaxValue, out float enter, out _)) continue;
                        float z = enter * along;
                        if (z >= near && z <= far && z < nearest) nearest = z;
                    }
                    int at = y * t.width + x;
                    if (nearest < float.MaxValue) t.pixels[at] = depth ? Encode(nearest / far) : new Color32(255, 255, 255, 255);
                    else if (clear) t.pixels[at] = back;
                }
        }

        /// <summary>Unity's depth-normals texel: depth in blue (high byte) and alpha (low byte).</summary>
        private static Color32 Encode(float d)
        {
            d = Mathf.Clamp01(d);
            float hi = Mathf.Floor(d * 255f), lo = Mathf.Floor((d * 255f - hi) * 255f);
            return new Color32(128, 128, (byte)hi, (byte)lo);
        }
    }
}
