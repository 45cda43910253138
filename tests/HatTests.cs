/*
 * Checks the hat item as the plug-in builds it: its shop entry and network prefab, its procedural
 * mesh and materials, and its collision pass-through with players. It also covers protection
 * logging, sound borrowing from other items and the protection badge drawn on the HUD. All tests
 * share HatItem.Definition and its one prefab across the process. State they change, such as the
 * hat's sounds, the settings and the screen size, is therefore reset by GameTest.Dispose or by a
 * finally block. Frames are driven through Run, and logged text is read from what Run returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CaptainsHat.Tests;

public sealed class HatTests(GameFixture game) : GameTest(game)
{
    /// <summary>
    /// Suffixes of the eight child meshes; each child is named "Captain's hat " plus one of them.
    /// </summary>
    private static readonly string[] Parts = { "canvas", "patch", "thread", "band", "visor", "gold", "lining", "sweatband" };

    [Fact]
    public void Hat_is_sold_in_the_shop_as_a_network_prop()
    {
        var hat = HatItem.Definition;
        var prefab = hat.spawnPrefab;

        // Single also checks that the hat is the only item registered with the shop, at a price of
        // 100 credits.
        Assert.Equal((hat, 100), Items.ShopItems.Single());
        Assert.Equal("fenvalio.rocketbeer.Bottle.v1", prefab.name);
        // The NetworkObject's private hash is read by reflection and must equal this fixed value.
        Assert.Equal(4139251034u, AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").GetValue(prefab.GetComponent<NetworkObject>()));
        Assert.Equal("PhysicsProp", prefab.tag);
        Assert.Equal(LayerMask.NameToLayer("Props"), prefab.layer);
        Assert.True(prefab.GetComponent<Rigidbody>().isKinematic);
        Assert.NotNull(prefab.GetComponent<AudioSource>());
        Assert.NotNull(prefab.GetComponent<CaptainsHatMarker>());
        Assert.NotNull(prefab.GetComponent<HatPassThrough>());
        Assert.Same(hat, Hat.itemProperties);
        // The prefab's one BoxCollider is the only collider the prop lists, and the first child's
        // renderer is its main renderer.
        Assert.Same(prefab.GetComponent<BoxCollider>(), Assert.Single(Hat.propColliders));
        Assert.Same(prefab.transform.GetChild(0).GetComponent<MeshRenderer>(), Hat.mainObjectRenderer);
        Assert.Equal(("Captain's hat", 847291, 100), (hat.itemName, hat.itemId, hat.creditsWorth));
        Assert.Equal(32, hat.itemIcon.texture.width);
        Assert.Equal(0.5f, hat.itemIcon.pivot.x);
    }

    [Fact]
    public void Hat_model_has_one_lit_mesh_per_material()
    {
        var root = HatItem.Definition.spawnPrefab.transform;
        var names = new List<string>();
        var grains = new HashSet<Texture2D>();
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i).gameObject;
            names.Add(child.name);
            var mesh = child.GetComponent<MeshFilter>().sharedMesh;
            // Each vertex needs a normal and a UV, and every triangle index must name an existing
            // vertex.
            Assert.Equal(mesh.vertices.Length, mesh.normals.Length);
            Assert.Equal(mesh.vertices.Length, mesh.uv.Length);
            Assert.Equal(0, mesh.triangles.Length % 3);
            Assert.All(mesh.triangles, index => Assert.InRange(index, 0, mesh.vertices.Length - 1));
            var material = child.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("HDRP/Lit", material.shader.name);
            Assert.True(material.GetFloat("_Smoothness") > 0f);
            var grain = material.GetTexture("_BaseColorMap");
            // Thread and gold carry no texture and are skipped; every other part needs a 128 by
            // 128 grain texture.
            if (child.name is "Captain's hat thread" or "Captain's hat gold")
            {
                Assert.Null(grain);
                continue;
            }
            Assert.Equal((128, 128), (grain.width, grain.height));
            grains.Add(grain);
        }

        // Names are compared sorted, so child order does not matter, but each of the eight parts
        // must appear.
        Assert.Equal(Parts.Select(part => "Captain's hat " + part).Order(), names.Order());
        // Six distinct textures for the six textured parts means no two parts share one.
        Assert.Equal(6, grains.Count);
        var gold = root.GetChild(names.IndexOf("Captain's hat gold")).GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(0.8f, gold.GetFloat("_Metallic"));
        Assert.Equal(new Color(0.620f, 0.450f, 0.160f), gold.GetColor("_BaseColor"));
    }

    [Fact]
    public void Mesh_pieces_loft_cap_and_append_with_consistent_indices()
    {
        // A square ring of four points at height y, used for both ends of a lofted band.
        HatVector[] Ring(float y) => new[] { new HatVector(1f, y, 0f), new HatVector(0f, y, 1f), new HatVector(-1f, y, 0f), new HatVector(0f, y, -1f) };
        // Face normal of the triangle starting at index t, as the cross product of its two edges
        // from the first vertex; its sign shows the winding.
        HatVector FaceNormal(HatMeshData mesh, int t) => HatVector.Cross(mesh.Vertices[mesh.Triangles[t + 1]] - mesh.Vertices[mesh.Triangles[t]],
            mesh.Vertices[mesh.Triangles[t + 2]] - mesh.Vertices[mesh.Triangles[t]]);
        var open = new HatMeshData();
        open.Loft(new[] { Ring(0f), Ring(1f) }, false);
        var tube = new HatMeshData();
        int[][] rows = tube.Loft(new[] { Ring(0f), Ring(1f) }, true);
        // Counts are indices. Two rings of four give three quads when open and four when closed,
        // at six indices each, so 18 and 24.
        Assert.Equal((18, 24), (open.Triangles.Count, tube.Triangles.Count));
        // u runs 0, 7, 14, 21 round the closed ring: its seam quad must run on to 28, not back to 0.
        Assert.All(tube.Triangles.Chunk(3), t => Assert.InRange(t.Max(i => tube.U[i]) - t.Min(i => tube.U[i]), 0f, 7f));

        // Each cap fans over the vertex row that Loft returned for its ring. The top fan's
        // triangles start at index 24, right after the tube's, and must face up; the last
        // triangle, from the bottom fan, must face down.
        tube.Fan(new HatVector(0f, 1f, 0f), rows[1], true, HatVector.Up);
        tube.Fan(new HatVector(0f, 0f, 0f), rows[0], true, -HatVector.Up);
        Assert.True(HatVector.Dot(FaceNormal(tube, 24), HatVector.Up) > 0f);
        Assert.True(HatVector.Dot(FaceNormal(tube, tube.Triangles.Count - 3), HatVector.Up) < 0f);

        // After ComputeNormals there is one normal per vertex.
        tube.ComputeNormals();
        Assert.Equal(tube.Vertices.Count, tube.Normals.Count);
        var merged = new HatMeshData();
        merged.Append(open);
        merged.Append(tube);
        // Append shifts the appended mesh's indices by the vertices already present, so the tube's
        // last index lands at open.Vertices.Count plus that index.
        Assert.Equal(open.Vertices.Count + tube.Triangles[^1], merged.Triangles[^1]);
    }

    // Runs frames until the hat ignores the player's controller, for at most three seconds and a frame.
    private bool Covered(PlayerControllerB player)
    {
        // The check comes before each 0.1 s step, so the loop stops as soon as the pair is
        // ignored; 3.05 allows at most thirty-one steps.
        for (float waited = 0f; waited < 3.05f && !Physics.GetIgnoreCollision(Hat.propColliders[0], player.thisController); waited += 0.1f)
            Run(0.1f);
        return Physics.GetIgnoreCollision(Hat.propColliders[0], player.thisController);
    }

    [Fact]
    public void Hat_passes_through_players()
    {
        var ada = Player("Ada");
        var round = Round(ada);
        var box = Hat.propColliders[0];
        // Once a round lists Ada, the box must ignore both her controller and her collider.
        Assert.True(Covered(ada));
        Assert.True(Physics.GetIgnoreCollision(box, ada.playerCollider));

        var bo = Player("Bo");
        // A player added to a running round must be covered too, within the same wait.
        round.allPlayerScripts = new[] { ada, bo };
        Assert.True(Covered(bo));

        // Disabling the box clears its ignore pairs; after it is re-enabled, one 0.1 s frame is
        // enough to set both players' pairs again.
        box.enabled = false;
        Run(0.1f);
        Assert.False(Physics.GetIgnoreCollision(box, ada.thisController));
        box.enabled = true;
        Run(0.1f);
        Assert.True(Physics.GetIgnoreCollision(box, ada.thisController));
        Assert.True(Physics.GetIgnoreCollision(box, bo.playerCollider));
    }

    [Fact]
    public void Protection_changes_are_logged()
    {
        var ada = Player("Ada");
        // A null username is logged by the player's index in allPlayerScripts, here player 1.
        var unnamed = Player(null);
        var bo = Player("Bo");
        var round = Round(ada, unnamed, bo);
        // Each 1.1 s run gives the periodic check time to fire; nothing is logged while no one
        // wears the hat.
        Assert.DoesNotContain("protection", Run(1.1f));

        ada.ItemOnlySlot = Hat;
        // Slot index 1 is logged one-based, as inventory slot 2.
        unnamed.ItemSlots[1] = Hat;
        string log = Run(1.1f);
        Assert.Contains("[Info   :Captain's Hat] Captain's hat protection ON for Ada: utility slot.", log);
        Assert.Contains("Captain's hat protection ON for player 1: inventory slot 2.", log);
        Assert.DoesNotContain("Bo", log);
        // A state that has not changed is not logged again.
        Assert.DoesNotContain("protection", Run(1.1f));

        ada.ItemOnlySlot = null;
        Assert.Contains("Captain's hat protection OFF for Ada.", Run(1.1f));

        // In a new round the same player at the same index is logged as newly protected, so
        // remembered states start over per round.
        Object.Destroy(round.gameObject);
        Run(1.1f);
        Round(Player("Cy"), unnamed);
        Assert.Contains("Captain's hat protection ON for player 1: inventory slot 2.", Run(1.1f));
    }

    private Item Donor(string name, bool twoHanded = false)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name;
        item.twoHanded = twoHanded;
        item.grabSFX = AudioClip.Create(name + " grab", 1, 1, 44100, false);
        item.dropSFX = AudioClip.Create(name + " drop", 1, 1, 44100, false);
        item.pocketSFX = AudioClip.Create(name + " pocket", 1, 1, 44100, false);
        return item;
    }

    [Fact]
    public void Hat_borrows_the_sounds_of_comedy_before_tragedy()
    {
        var noDrop = Donor("Comedy");
        noDrop.dropSFX = null;
        // The list holds the hat, a Comedy with no drop sound, Tragedy, then a full Comedy. The
        // full Comedy wins over the earlier Tragedy, and the incomplete Comedy is passed over.
        Round(Player("Ada")).allItemsList.itemsList.AddRange(new[] { noDrop, Donor("Tragedy"), Donor("Comedy") });

        Run(1.1f);

        var hat = HatItem.Definition;
        Assert.Equal(("Comedy grab", "Comedy drop", "Comedy pocket"), (hat.grabSFX.name, hat.dropSFX.name, hat.pocketSFX.name));
    }

    [Fact]
    public void Without_those_the_hat_waits_for_any_one_handed_item_and_starts_over_each_round()
    {
        var hat = HatItem.Definition;
        var own = Donor("Own");
        (hat.grabSFX, hat.dropSFX) = (own.grabSFX, own.dropSFX);
        var round = Round(Player("Ada"));
        round.allItemsList.itemsList.Add(Donor("Ladder", twoHanded: true));
        Run(2.1f);
        Assert.Equal("Own grab", hat.grabSFX.name);

        var shovel = Donor("Shovel");
        shovel.pocketSFX = null;
        // A one-handed Shovel without a pocket sound is taken whole: its null pocket sound
        // replaces the hat's.
        round.allItemsList.itemsList.Add(shovel);
        Run(1.1f);
        Assert.Equal(("Shovel grab", null), (hat.grabSFX.name, hat.pocketSFX));

        // In a new round the search runs again, and Tragedy replaces the Shovel sounds.
        Object.Destroy(round.gameObject);
        Run(1.1f);
        Round(Player("Bo")).allItemsList.itemsList.Add(Donor("Tragedy"));
        Run(1.1f);
        Assert.Equal("Tragedy drop", hat.dropSFX.name);
    }

    /// <summary>
    /// Reads the plug-in's private ConfigEntry field of the given name from the running instance.
    /// </summary>
    private static ConfigEntry<T> Setting<T>(string field) =>
        (ConfigEntry<T>)AccessTools.Field(typeof(Plugin), field).GetValue(Plugin.Instance);

    private PlayerControllerB Local()
    {
        // The local player wears the hat, so the badge shows from the first frame.
        var local = Player("Ada", hat: true);
        Round(local);
        Make<GameNetworkManager>("GameNetworkManager").localPlayerController = local;
        return local;
    }

    [Fact]
    public void Badge_is_drawn_once_a_frame_while_the_local_player_is_protected()
    {
        var local = Local();
        var tint = new Color(1f, 0f, 0f);
        // The GUI color and depth set here must be back in place after the badge is drawn.
        GUI.color = tint;
        GUI.depth = 5;

        Run(0.1f);

        var label = Assert.Single(GUI.Drawn, draw => draw.text != null);
        Assert.Equal("CAPTAIN'S HAT PROTECTED", label.text);
        // At 1920 by 1080 with default settings the badge is 350 wide and centred at x 0.5, so 960
        // minus 175 gives 785. Its y is 0.16 of the height, 172.8.
        Assert.Equal((785f, 350f, 38f), (label.rect.x, label.rect.width, label.rect.height));
        Assert.Equal(1080f * 0.16f, label.rect.y);
        Assert.Equal((-100, 18), (label.depth, label.style.fontSize));
        // There are three draws in the frame, and only one of them carries text.
        Assert.Equal(3, GUI.Drawn.Count);
        Assert.Equal((tint, 5), (GUI.color, GUI.depth));

        local.ItemOnlySlot = null;
        Run(0.1f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void Badge_settings_are_written_on_first_load_and_kept_in_range()
    {
        // The fixture deleted the BepInEx folder before loading, so this file holds the defaults
        // as first written.
        string file = File.ReadAllText(Path.Combine("BepInEx", "config", Plugin.Id + ".cfg"));
        Assert.StartsWith("[HUD]", file);
        foreach (string line in new[] { "ShowIndicator = True", "IndicatorX = 0.5", "IndicatorY = 0.16", "IndicatorScale = 1",
                     "## Local preference: badge size multiplier, on top of automatic scaling for screen height." })
            Assert.Contains(line, file);

        Local();
        var (show, x, scale) = (Setting<bool>("showIndicator"), Setting<float>("indicatorX"), Setting<float>("indicatorScale"));
        try
        {
            // A scale of 5 is clamped to 2, doubling the width to 700.
            scale.Value = 5f;
            Run(0.1f);
            Assert.Equal((2f, 700f), (scale.Value, GUI.Drawn[0].rect.width));

            // An x of 3 is clamped to 1. On a 320 by 200 screen the badge is then 304 wide, with 8
            // pixels at each side, and stays within the screen's height.
            x.Value = 3f;
            Screen.SetResolution(320, 200, false);
            Run(0.1f);
            var rect = GUI.Drawn[0].rect;
            Assert.Equal((1f, 8f, 304f), (x.Value, rect.x, rect.width));
            Assert.InRange(rect.y + rect.height, 0f, 200f);

            // With the indicator switched off, nothing is drawn.
            show.Value = false;
            Run(0.1f);
            Assert.Empty(GUI.Drawn);
        }
        finally
        {
            (show.Value, x.Value, scale.Value) = (true, 0.5f, 1f);
            // Settings and screen size are shared by the whole process, so they are restored even
            // when an assertion fails.
            Screen.SetResolution(1920, 1080, false);
        }
    }
}
