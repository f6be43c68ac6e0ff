/*
 * Builds the crew car's model once and caches it. Five PNG pictures become compressed, mipmapped
 * textures, and each surface name gets a material. A binary mesh file is then read into named
 * pieces, each with a Mesh and one material per submesh. Ready is the way in: it keeps the cache
 * while Alive finds every mesh and texture still present, and otherwise clears it and loads again.
 * A failure message is remembered, so a broken load is tried and logged once. Get reads only the
 * cache, so it gives null until a Ready call has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Keystone;

namespace OnFoot
{
    /// <summary>
    /// The crew car's body, built once out of the mesh file and pictures made for it.
    /// </summary>
    public static class TugModel
    {
        /// <summary>The folder the model lives in.</summary>
        public static string Folder
            => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/OnFoot/PluginData");

        /// <summary>One named part of the model, with its mesh and a material per submesh.</summary>
        public sealed class Piece
        {
            /// <summary>
            /// The key this piece is stored under, so a later piece of the same name replaces an
            /// earlier one.
            /// </summary>
            public string Name;
            public Mesh Mesh;
            public Vector3 Position;
            /// <summary>The material each submesh shows.</summary>
            public Material[] Materials;
            /// <summary>
            /// The sum of indices / 3 over all submeshes; for example 36 indices and 6 indices make
            /// 14.
            /// </summary>
            public int Triangles;
            public Quaternion Rotation = Quaternion.identity;
            /// <summary>Where the lamps are, as submesh indices by lamp name.</summary>
            public readonly Dictionary<string, int> Lamps = new Dictionary<string, int>();
        }

        /// <summary>
        /// Null until a whole load has passed the required-parts check, and cleared again whenever
        /// Ready finds it stale or a load fails.
        /// </summary>
        static Dictionary<string, Piece> pieces;
        /// <summary>
        /// Set only when a load throws, and never cleared here, so once it is set Ready returns
        /// false without trying again.
        /// </summary>
        static string failed;

        /// <summary>The part of that name, or null when the model is not loaded or has no such part.</summary>
        public static Piece Get(string name)
            => pieces != null && pieces.TryGetValue(name, out Piece p) ? p : null;

        public static bool Ready(out string why)
        {
            why = failed;
            if (pieces != null && Alive()) return true;
            // Dropped before reloading, so Get cannot hand out pieces whose meshes or textures are
            // gone.
            pieces = null;
            if (failed != null) return false;           // said before, and do not say it again
            try { Load(); return true; }
            catch (Exception e)
            {
                failed = why = "the crew car's body could not be read: " + e.Message;
                Kit.Log(Foot.Name, failed + "\n" + e);
                // Cleared again because the failure may come after Load has already assigned the
                // cache.
                pieces = null; return false;
            }
        }

        /// <summary>What the cache holds, read back: a mesh since gone, or a
        /// material whose texture has been let go of, means a rebuild.</summary>
        static bool Alive()
        {
            foreach (Piece p in pieces.Values)
            {
                // Unity's == reports a destroyed object as null, so this also catches a mesh that
                // has been destroyed.
                if (p.Mesh == null) return false;
                foreach (Material m in p.Materials)
                    if (m == null || m.mainTexture == null) return false;
            }
            return true;
        }
        static void Load()
        {
            // Start time for the load time that is logged at the end.
            float t0 = Time.realtimeSinceStartup;

            Texture2D colour    = Picture("tug_colour.png", false, TextureWrapMode.Clamp);
            Texture2D tyre      = Picture("tyre_colour.png", false, TextureWrapMode.Clamp);
            Texture2D tyreBumps = Picture("tyre_normal.png", true,  TextureWrapMode.Clamp);
            // The deck's tread is tiled: repeat, never clamp
            Texture2D tread     = Picture("tread_colour.png", false, TextureWrapMode.Repeat);
            Texture2D treadBump = Picture("tread_normal.png", true,  TextureWrapMode.Repeat);

            // A plain white emissive map for the lamps, made unreadable by Apply so its CPU copy
            // is released.
            Texture2D white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            white.SetPixels32(px);
            white.Apply(false, true);
            white.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Submesh names in the file are looked up here; any name not listed falls back to
            // paint. Each Lamp call makes its own material, so the three lamp kinds share none.
            var mat = new Dictionary<string, Material>
            {
                ["paint"]    = Make("KSP/Specular", colour, null,
                                    new Color(.32f, .32f, .32f), .22f),
                ["glass"]    = Make("KSP/Specular", colour, null,
                                    new Color(.85f, .85f, .85f), .85f),
                ["headlamp"] = Lamp(colour, white),
                ["taillamp"] = Lamp(colour, white),
                ["beacon"]   = Lamp(colour, white),
                ["tyre"]     = Make("KSP/Bumped Specular", tyre, tyreBumps,
                                    new Color(.16f, .16f, .16f), .1f),
                ["deck"]     = Make("KSP/Bumped Specular", tread, treadBump,
                                    new Color(.6f, .6f, .62f), .35f),
            };

            byte[] file = File.ReadAllBytes(Path.Combine(Folder, "tug.mesh"));
            var   built = new Dictionary<string, Piece>();
            using (var r = new BinaryReader(new MemoryStream(file))) // little-endian, and the reader says so
            {
                // The file opens with eight ASCII bytes naming its format; anything else is
                // refused before any other byte is read.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "ONFOOTM2")
                    throw new InvalidDataException("tug.mesh is not a mesh file of this On Foot's (remake it with Model/tug.py)");
                uint count = r.ReadUInt32();

                for (int j = 0; j < count; j++)
                {
                    // Each piece record holds a name, a position of three floats, a rotation of
                    // four floats (x, y, z, w), a vertex count, and then twelve floats per vertex:
                    // position, normal, tangent and uv.
                    var p = new Piece { Name = Text(r) };
                    p.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    p.Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // A checked cast, so a count above int.MaxValue throws an OverflowException
                    // that Ready turns into a failure message.
                    int n = checked((int)r.ReadUInt32());
                    var pos = new Vector3[n]; var nrm = new Vector3[n];
                    var tan = new Vector4[n]; var uv  = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        tan[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i]  = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }

                    var mesh = new Mesh { name = "OnFoot tug " + p.Name };
                    p.Mesh = mesh;
                    // 16-bit indices stop at 65535, so larger meshes switch to 32-bit indices
                    // before the vertices are assigned.
                    if (n > 65000) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = pos;
                    mesh.normals  = nrm;
                    mesh.tangents = tan;
                    mesh.uv       = uv;

                    int parts = checked((int)r.ReadUInt32());
                    mesh.subMeshCount = parts;
                    p.Materials = new Material[parts];
                    for (int k = 0; k < parts; k++)
                    {
                        string name    = Text(r);
                        int    indices = checked((int)r.ReadUInt32());
                        var    tri     = new int[indices];
                        for (int i = 0; i < indices; i++)
                        {
                            // Every index is checked against this piece's own vertex count before
                            // Unity sees it.
                            tri[i] = checked((int)r.ReadUInt32());
                            if (tri[i] >= n) throw new InvalidDataException("tug.mesh: an index past the end in " + p.Name);
                        }
                        // Bounds are not worked out for each submesh; RecalculateBounds does it
                        // once after all of them are set.
                        mesh.SetTriangles(tri, k, false);
                        p.Triangles += indices / 3;
                        if (!mat.TryGetValue(name, out Material surface)) surface = mat["paint"];
                        p.Materials[k] = surface;
                        // Lamp submeshes are recorded by name; if a lamp name appears twice, the
                        // later index wins.
                        if (name == "headlamp" || name == "taillamp" || name == "beacon") p.Lamps[name] = k;
                    }
                    mesh.RecalculateBounds();
                    // Nothing of this mesh is ever read back, so its CPU copy is let go of
                    mesh.UploadMeshData(true);
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    built[p.Name] = p;
                }
            }
            // The five parts every model must have.
            foreach (string need in new[] { "body", "interior", "steering", "tyre", "deck" })
            {
                // A model missing a part stops here, before the cache is committed
                if (!built.ContainsKey(need)) throw new InvalidDataException("tug.mesh has no " + need);
            }
            pieces = built;

            var drawn = 0;
            // The tyre piece counts four times in the triangle total that is logged for the car.
            foreach (Piece p in built.Values) drawn += p.Triangles * (p.Name == "tyre" ? 4 : 1);
            Kit.Log(Foot.Name, "the crew car's body read in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("F0") + " ms: " + drawn
                + " triangles drawn for a car, pictures " + colour.width + ", "
                + tyre.width + " and " + tread.width + " across");
        }

        /// <summary>The model's strings: a 16-bit byte count and the UTF-8 characters.</summary>
        static string Text(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));

        /// <summary>
        /// Reads a PNG into a throwaway texture, copies its pixels (swizzled for normal maps) into
        /// a new mipmapped texture, compresses it, and makes it unreadable.
        /// </summary>
        static Texture2D Picture(string file, bool bumps, TextureWrapMode wrap)
        {
            string path = Path.Combine(Folder, file);
            // Bumps are read linear: no sRGB applied to a vector.
            var img = new Texture2D(4, 4, TextureFormat.RGBA32, false, bumps);
            // LoadImage resizes the 4x4 placeholder to the picture's own size and format.
            if (!ImageConversion.LoadImage(img, File.ReadAllBytes(path)))
                throw new InvalidDataException("could not read " + file);
            var px = img.GetPixels32();
            if (bumps)
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color32(255, px[i].g, 255, px[i].r);            // the DXT5nm swizzle

            // Mipmaps are on, and the texture is linear only for normal maps.
            var baked = new Texture2D(img.width, img.height, TextureFormat.RGBA32, true, bumps);
            UnityEngine.Object.Destroy(img); img = baked;
            img.name    = "OnFoot " + file;
            img.wrapMode = wrap;
            img.filterMode = FilterMode.Trilinear;
            img.anisoLevel = 4;
            img.hideFlags = HideFlags.DontUnloadUnusedAsset;
            img.SetPixels32(px);
            // Builds the mipmaps but keeps the pixels readable, since Compress needs them.
            img.Apply(true, false);
            // If compression fails, this is logged and the uncompressed texture is used.
            try { img.Compress(true); }
            catch (Exception e) { Kit.Log(Foot.Name, "could not squeeze " + file + ": " + e.Message); }
            // Now unreadable, which releases the CPU copy.
            img.Apply(false, true);
            return img;
        }

        static Material Make(string shader, Texture2D main, Texture2D bumps,
                             Color spec, float shine)
        {
            Shader found = Shader.Find(shader);
            // A missing shader throws, and Ready reports it as a failed load.
            if (found == null) throw new InvalidDataException("the game has no shader " + shader);
            var m = new Material(found);
            m.name = "OnFoot tug " + shader;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetTexture("_MainTex", main);
            if (bumps != null) m.SetTexture("_BumpMap", bumps);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", spec);
            m.SetFloat("_Shininess", shine);
            Plain(m);
            return m;
        }

        /// <summary>KSP/Emissive/Specular, with the emission set dark.</summary>
        static Material Lamp(Texture2D main, Texture2D white)
        {
            // The emission colour is black, so the lamps show no glow until _EmissiveColor is
            // changed; with the white map, a colour set later lights the surface evenly.
            Shader found = Shader.Find("KSP/Emissive/Specular");
            if (found == null) throw new InvalidDataException("the game has no shader KSP/Emissive/Specular");
            var m = new Material(found);
            m.name = "OnFoot tug lamp";
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.SetTexture("_MainTex", main);
            m.SetTexture("_Emissive", white);
            m.SetColor("_EmissiveColor", Color.black);
            m.SetColor("_Color", Color.white);
            m.SetColor("_SpecColor", new Color(.8f, .8f, .8f));
            m.SetFloat("_Shininess", .8f);
            Plain(m);
            return m;
        }

        /// <summary>Sets the shader's opacity, rim, temperature and burn properties to plain values
        /// where the shader has them.</summary>
        static void Plain(Material m)
        {
            // Each property is set only where the shader has it, so the same routine serves both
            // the specular and the emissive materials.
            if (m.HasProperty("_Opacity"))          m.SetFloat("_Opacity", 1f);
            if (m.HasProperty("_RimFalloff"))       m.SetFloat("_RimFalloff", 2f);
            if (m.HasProperty("_RimColor"))         m.SetColor("_RimColor", Color.black);
            if (m.HasProperty("_TemperatureColor")) m.SetColor("_TemperatureColor", Color.clear);
            if (m.HasProperty("_BurnColor"))        m.SetColor("_BurnColor", Color.white);
        }
    }
}
