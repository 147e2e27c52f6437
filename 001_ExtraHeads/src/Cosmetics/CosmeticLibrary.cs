/*
 * Reads a gzip-compressed binary file once, holding a list of material records followed by a list
 * of cosmetics, and builds a Unity mesh for each cosmetic piece, plus a PNG icon for each cosmetic
 * that has one. Load fills the specs list that Materials later turns into real materials, so Load
 * has to run first. Materials copies one caller-supplied source material per spec and caches the
 * array, so later calls get the same array whatever source they pass. Cosmetics are kept in file
 * order in All and by id in ById.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ExtraHeads.Cosmetics;

/// <summary>
/// The bundled cosmetics, read out of Assets/cosmetics.bin: meshes split into pieces, plus the
/// material data they are drawn with, and an optional icon for each.
/// </summary>
static class CosmeticLibrary
{
    // Scales a material's glow strength to the game's HDR emission value.
    const float EmissionScale = 40;

    internal sealed class Piece
    {
        /// <summary>
        /// Pivot is subtracted from every vertex when the piece is read, so the mesh's origin sits
        /// at the pivot.
        /// </summary>
        public Vector3 Pivot, Axis;
        public Mesh Mesh;
        /// <summary>
        /// One entry per submesh, read just before that submesh's triangle list.
        /// </summary>
        public int[] MaterialIds;
        public string Role = "";
    }

    internal sealed class Cosmetic
    {
        /// <summary>
        /// These default to empty strings, so a cosmetic is never left with null text fields.
        /// </summary>
        public string Id = "", Name = "", Spot = "", Bone = "", Motion = "";
        public Vector3 Base, Up, Forward;
        public List<Piece> Pieces = new();
        public Sprite Icon;
    }

    internal static readonly List<Cosmetic> All = new();
    internal static readonly Dictionary<string, Cosmetic> ById = new();

    static Material[] materials;

    internal static bool Loaded { get; private set; }

    static string Folder => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Assets");

    internal static void Load()
    {
        // The flag is set before the file is opened, so a missing or unreadable file is not tried
        // again on later calls.
        if (Loaded)
            return;
        Loaded = true;

        var path = Path.Combine(Folder, "cosmetics.bin");
        if (!File.Exists(path))
        {
            Plugin.Logger.LogWarning($"No cosmetics file at {path}; cosmetics are off.");
            return;
        }

        try
        {
            using var stream = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var reader = new BinaryReader(stream);
            // The first four characters must match this tag; otherwise nothing further is read and
            // the lists stay empty.
            if (new string(reader.ReadChars(4)) != "EHC2")
            {
                Plugin.Logger.LogWarning("Cosmetics file is from another version; cosmetics are off.");
                return;
            }

            // Each material record is read in a fixed order: name, then red, green and blue, then
            // emit, rough, metal and alpha.
            var materialCount = reader.ReadInt32();
            for (var i = 0; i < materialCount; i++)
                specs.Add(new MaterialSpec
                {
                    Name = reader.ReadString(),
                    Colour = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Emit = reader.ReadSingle(), Rough = reader.ReadSingle(), Metal = reader.ReadSingle(),
                    Alpha = reader.ReadSingle(),
                });

            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var cosmetic = new Cosmetic
                {
                    Id = reader.ReadString(), Name = reader.ReadString(), Spot = reader.ReadString(),
                    Bone = reader.ReadString(), Motion = reader.ReadString(),
                    Base = ReadVector(reader), Up = ReadVector(reader), Forward = ReadVector(reader),
                };
                var pieces = reader.ReadInt32();
                for (var j = 0; j < pieces; j++)
                    cosmetic.Pieces.Add(ReadPiece(reader, cosmetic.Id));
                cosmetic.Icon = LoadIcon(cosmetic.Id);
                All.Add(cosmetic);
                // If two cosmetics share an id, both stay in All, but ById keeps only the later
                // one.
                ById[cosmetic.Id] = cosmetic;
            }
            Plugin.Logger.LogInfo($"Loaded {All.Count} cosmetics.");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Couldn't read the cosmetics file; cosmetics are off. {e}");
            // Cosmetics read before the error are dropped, so a partly read file leaves both lists
            // empty.
            All.Clear();
            ById.Clear();
        }
    }

    static Piece ReadPiece(BinaryReader reader, string id)
    {
        // A piece record holds its role, then its pivot and axis, then its vertices and submeshes.
        var piece = new Piece { Role = reader.ReadString(), Pivot = ReadVector(reader), Axis = ReadVector(reader) };

        var verts = reader.ReadInt32();
        var vertices = new Vector3[verts];
        var normals = new Vector3[verts];
        for (var i = 0; i < verts; i++)
        {
            vertices[i] = ReadVector(reader) - piece.Pivot; // relative to the piece's own pivot
            normals[i] = ReadVector(reader);
        }

        var subMeshes = reader.ReadInt32();
        var mesh = new Mesh { name = $"ExtraHeads {id} {piece.Role}" };
        // A 16-bit index can reach at most 65535, so 70000 vertices switch to 32-bit indices,
        // while 1200 stay at 16-bit.
        mesh.indexFormat = verts > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.subMeshCount = subMeshes;
        piece.MaterialIds = new int[subMeshes];
        for (var i = 0; i < subMeshes; i++)
        {
            piece.MaterialIds[i] = reader.ReadInt32();
            var tris = new int[reader.ReadInt32()];
            for (var j = 0; j < tris.Length; j++)
                tris[j] = reader.ReadInt32();
            mesh.SetTriangles(tris, i);
        }
        mesh.RecalculateBounds();
        // After this call the mesh data can no longer be read back from script.
        mesh.UploadMeshData(true); // the mesh is only ever drawn, never rewritten
        piece.Mesh = mesh;
        return piece;
    }

    static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    static Sprite LoadIcon(string id)
    {
        var path = Path.Combine(Folder, "icons", $"{id}.png");
        if (!File.Exists(path))
            return null;
        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG and returns
        // false on bad data.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = $"ExtraHeads icon {id}" };
        if (!texture.LoadImage(File.ReadAllBytes(path), true))
            return null;
        texture.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    internal static Material[] Materials(Material source)
    {
        // The first source passed in decides the shader for every material from then on.
        if (materials != null)
            return materials;

        // Copies of the source material, so the pieces keep its shader and lighting passes;
        // the source itself is never changed.
        materials = new Material[specs.Count];
        for (var i = 0; i < specs.Count; i++)
            materials[i] = MakeMaterial(source, specs[i]);
        Plugin.Logger.LogInfo($"Cosmetic materials made from '{source.name}' ({source.shader.name}).");
        return materials;
    }

    static Material MakeMaterial(Material source, MaterialSpec spec)
    {
        var material = new Material(source) { name = $"ExtraHeads {spec.Name}" };

        // The source's texture maps are cleared; the colour, glow and shine come from the values below instead.
        foreach (var map in new[] { "_BaseColorMap", "_MainTex", "_MaskMap", "_NormalMap", "_EmissiveColorMap", "_DetailMap" })
            if (material.HasProperty(map))
                material.SetTexture(map, null);
        foreach (var keyword in new[] { "_MASKMAP", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP" })
            material.DisableKeyword(keyword);

        // Mostly transparent materials are drawn opaque here, so they take a dark glossy setting instead.
        var colour = spec.Colour;
        // Roughness is inverted into smoothness: a roughness of 0.3 gives a smoothness of 0.7.
        var smooth = 1 - spec.Rough;
        var metal = spec.Metal;
        // An alpha of 0.4 takes this branch, while an alpha of exactly 0.5 keeps the spec's own
        // values.
        if (spec.Alpha < 0.5f)
        {
            colour = new Color(0.08f, 0.1f, 0.12f);
            smooth = 0.95f;
            metal = 0.6f;
        }

        // Both colour names are set, because different shaders use different ones; Set skips any
        // name the shader lacks.
        Set(material, "_BaseColor", colour.gamma);
        Set(material, "_Color", colour.gamma);
        Set(material, "_Metallic", metal);
        Set(material, "_Smoothness", smooth);
        Set(material, "_SmoothnessRemapMax", smooth);
        Set(material, "_SmoothnessRemapMin", 0);
        Set(material, "_MetallicRemapMax", metal);
        Set(material, "_MetallicRemapMin", 0);
        // Glow uses the spec's own colour, not the dark override: colour (0.5, 0.2, 0.1) with Emit
        // 0.25 is scaled by 10 to (5, 2, 1) before the gamma conversion.
        Set(material, "_EmissiveColor", spec.Emit > 0 ? (spec.Colour * spec.Emit * EmissionScale).gamma : Color.black);
        return material;
    }

    /// <summary>
    /// The property is written only if the material's shader has it, so absent properties are
    /// skipped without error.
    /// </summary>
    static void Set(Material m, string name, Color value)
    {
        if (m.HasProperty(name))
            m.SetColor(name, value);
    }

    static void Set(Material m, string name, float value)
    {
        if (m.HasProperty(name))
            m.SetFloat(name, value);
    }

    struct MaterialSpec
    {
        public string Name;
        public Color Colour;
        public float Emit, Rough, Metal, Alpha;
    }
    /// <summary>
    /// Filled in file order by Load, so index i here becomes index i of the array Materials
    /// returns.
    /// </summary>
    static readonly List<MaterialSpec> specs = new();
}
