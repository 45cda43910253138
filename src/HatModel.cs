/*
 * Turns the per-material mesh data into Unity child objects under the prefab, each with its own
 * mesh and an HDRP Lit material. Build walks HatGeometry's output, converts each HatMeshData with
 * ToMesh and pairs it with a material made from the Looks table. Looks with grain get a generated
 * greyscale texture in the base colour map. GrainTexture builds that texture from tileable value
 * noise (TileNoise over Hash) and caches it per strength in the static Grains dictionary, so later
 * builds reuse it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CaptainsHat;

// Assembles the hat's per-material meshes into Unity objects.
internal static class HatModel
{
    private readonly struct Look(Color color, float smoothness, float metallic = 0, float grain = 0)
    {
        // Grain in [0,1] is the strength of the shared grain texture that
        // darkens the base colour.
        internal readonly Color Color = color;
        internal readonly float Smoothness = smoothness;
        internal readonly float Metallic = metallic;
        internal readonly float Grain = grain;
    }

    // Shared grain textures, one per strength; generated once per process.
    private static readonly Dictionary<float, Texture2D> Grains = new();

    /// <summary>
    /// Every HatMaterial that HatGeometry yields needs an entry here, or Build throws on lookup.
    /// Thread and Gold have zero grain and get no texture.
    /// </summary>
    private static readonly Dictionary<HatMaterial, Look> Looks = new()
    {
        [HatMaterial.Canvas] = new Look(new Color(0.580f, 0.540f, 0.430f), 0.10f, 0f, 0.22f),
        [HatMaterial.Patch] = new Look(new Color(0.660f, 0.620f, 0.500f), 0.08f, 0f, 0.18f),
        [HatMaterial.Thread] = new Look(new Color(0.300f, 0.270f, 0.200f), 0.15f, 0f, 0f),
        [HatMaterial.Band] = new Look(new Color(0.035f, 0.048f, 0.075f), 0.18f, 0f, 0.12f),
        [HatMaterial.Visor] = new Look(new Color(0.020f, 0.020f, 0.022f), 0.72f, 0f, 0.05f),
        [HatMaterial.Gold] = new Look(new Color(0.620f, 0.450f, 0.160f), 0.45f, 0.8f, 0f),
        [HatMaterial.Lining] = new Look(new Color(0.320f, 0.060f, 0.070f), 0.55f, 0f, 0.08f),
        [HatMaterial.Sweatband] = new Look(new Color(0.300f, 0.180f, 0.090f), 0.32f, 0f, 0.15f)
    };

    /// <summary>Build child renderers under <paramref name="root"/>; the
    /// returned renderer (the crown) anchors grab and co-location.</summary>
    internal static MeshRenderer Build(Transform root)
    {
        // Shader.Find returns null when the shader is absent, and the ?? turns that into an
        // exception.
        var shader = Shader.Find("HDRP/Lit")
            ?? throw new InvalidOperationException("Captain's hat shader HDRP/Lit is unavailable.");

        MeshRenderer? crown = null;
        foreach (var data in HatGeometry.Build())
        {
            // Names come from the enum in lower case, for example "Captain's hat visor".
            var child = new GameObject("Captain's hat " + data.Key.ToString().ToLowerInvariant())
            {
                layer = root.gameObject.layer
            };
            // Passing false for worldPositionStays keeps the mesh coordinates local to the hat
            // root.
            child.transform.SetParent(root, false);
            child.AddComponent<MeshFilter>().sharedMesh = ToMesh(data.Key, data.Value);
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CreateMaterial(shader, Looks[data.Key]);
            // If several entries were Canvas, the last one would win.
            if (data.Key == HatMaterial.Canvas)
            {
                crown = renderer;
            }
        }

        return crown ?? throw new InvalidOperationException("Captain's hat crown mesh is missing.");
    }

    private static Mesh ToMesh(HatMaterial kind, HatMeshData data)
    {
        // Normals is read by index, so ComputeNormals must have run on data first.
        var count = data.Vertices.Count;
        var positions = new Vector3[count];
        var normals = new Vector3[count];
        var uvs = new Vector2[count];
        for (var i = 0; i < count; i++)
        {
            var p = data.Vertices[i];
            var n = data.Normals[i];
            positions[i] = new Vector3(p.X, p.Y, p.Z);
            normals[i] = new Vector3(n.X, n.Y, n.Z);
            uvs[i] = new Vector2(data.U[i], data.V[i]);
        }

        var mesh = new Mesh { name = "Captain's hat " + kind.ToString().ToLowerInvariant() };
        // Meshes default to 16-bit indices, which cap at 65535 vertices, so larger meshes switch
        // to 32-bit.
        if (count > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }

        mesh.vertices = positions;
        mesh.normals = normals;
        mesh.uv = uvs;
        // Triangles are set after the vertices so that every index refers to an existing vertex.
        mesh.triangles = data.Triangles.ToArray();
        mesh.RecalculateBounds();
        // Tangents derive from the normals and UVs set above, so they must come after them.
        mesh.RecalculateTangents();
        return mesh;
    }

    private static Material CreateMaterial(Shader shader, Look look)
    {
        var material = new Material(shader);
        material.SetColor("_BaseColor", look.Color);
        material.SetFloat("_Metallic", look.Metallic);
        material.SetFloat("_Smoothness", look.Smoothness);

        if (look.Grain > 0)
        {
            // HDRP multiplies this map by _BaseColor, so the grain can only darken the tint.
            material.SetTexture("_BaseColorMap", GrainTexture(look.Grain));
        }

        return material;
    }

    // 128px tileable greyscale multiplier: layered value noise plus a fine
    // checker weave, cached per strength; full colour, no alpha.
    private static Texture2D GrainTexture(float strength)
    {
        // The cache is keyed by the exact float, so each distinct grain value gets its own
        // texture.
        if (Grains.TryGetValue(strength, out var cached))
        {
            return cached;
        }

        const int size = 128;
        var pixels = new Color32[size * size];
        for (var j = 0; j < size; j++)
        {
            for (var i = 0; i < size; i++)
            {
                var u = i / (float)size;
                var v = j / (float)size;
                var noise = 0.55f * TileNoise(u, v, 4, 11)
                            + 0.30f * TileNoise(u, v, 9, 23)
                            + 0.15f * TileNoise(u, v, 32, 37);
                // Each sine repeats every 4 pixels, and 128 is a multiple of 4, so the weave tiles
                // across the edge.
                var warp = 0.5f
                           + 0.5f * Mathf.Sin((i + 0.5f) * 0.5f * Mathf.PI)
                           * Mathf.Sin((j + 0.5f) * 0.5f * Mathf.PI);
                // For example, strength 0.22 with noise 0.5 and warp 0.5 gives 1 − 0.22·0.5 =
                // 0.89, which becomes 227. Zero strength would give white.
                var value = (byte)Mathf.Clamp(
                    Mathf.RoundToInt((1 - strength * (0.75f * noise + 0.25f * warp)) * 255), 0, 255);
                pixels[j * size + i] = new Color32(value, value, value, 255);
            }
        }

        var result = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "Captain's hat grain",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 4
        };
        result.SetPixels32(pixels);
        // Rebuilds the mip chain, then drops the CPU-side copy, after which the pixels can no
        // longer be read or changed.
        result.Apply(true, true);
        Grains[strength] = result;
        return result;
    }

    // Tileable value noise: hash grid corners with wrapped indices,
    // smooth-step interpolated.
    private static float TileNoise(float u, float v, int cells, int seed)
    {
        float x = u * cells, y = v * cells;
        var x0 = Mathf.FloorToInt(x);
        var y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        // Smoothstep easing removes visible creases at the cell edges.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);

        var a = Hash(x0, y0, cells, seed);
        // x0 + 1 can equal cells at the right edge, and Hash wraps it to 0, which is what makes
        // each layer tile.
        var b = Hash(x0 + 1, y0, cells, seed);
        var c = Hash(x0, y0 + 1, cells, seed);
        var d = Hash(x0 + 1, y0 + 1, cells, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private static float Hash(int x, int y, int cells, int seed)
    {
        // The double modulo handles negatives: x = -1 with 4 cells gives -1, then 3, then 3.
        x = ((x % cells) + cells) % cells;
        y = ((y % cells) + cells) % cells;
        // Overflow wraps in the unchecked context, and >>> shifts without sign extension.
        var h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
        h = (h ^ (h >>> 13)) * 1274126177;
        // The low 24 bits divided by 16777215 map exactly onto 0 to 1 inclusive.
        return (uint)((h ^ (h >>> 16)) & 0xFFFFFF) / 16777215f;
    }
}
