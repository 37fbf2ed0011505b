/*
 * Checks what loading the plug-in and activating a world variant do to the map: the config file
 * and Harmony patches made at load, the layout spread out by the scale, terrain and colliders
 * widened, the border ring filled in, grass thickened, an edge wall built, invisible blockers
 * switched off and navigation rebuilt. Tests build the small arena, activate its variant, and
 * assert on named transforms and the log.
 */
using System.Collections.Generic;
using System.IO;
using Cinemachine;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BiggerMap.Tests;

public class MapTests : GameTest
{
    [Fact]
    public void Load_binds_the_settings_to_the_config_file_patches_the_game_and_adds_its_runners()
    {
        // The file was written when the plug-in loaded, holding the [Map] section with its
        // defaults.
        var file = File.ReadAllText(ConfigFile);
        Assert.Contains("[Map]", file);
        Assert.Contains("Scale = 1.5", file);
        Assert.Contains("MaxGrassCopies = 2", file);
        foreach (var method in new[] { AccessTools.Method(typeof(WorldVariantManager), "ActivateCorrectVariant"), AccessTools.Method(typeof(EnemySpawner), "SpawnEnemy") })
        {
            var patches = Harmony.GetPatchInfo(method);
            // Both methods carry patches owned by the plug-in's GUID.
            Assert.Contains(Plugin.Guid, patches.Owners);
        }
        Assert.Single(Object.FindObjectsOfType<Runner>());
        Assert.Single(Object.FindObjectsOfType<HostConfigRunner>());
        Assert.Contains("BiggerMap 0.9.14 ready.", LoadLog);
    }

    [Fact]
    public void Activation_spreads_the_layout_and_widens_what_depends_on_its_size()
    {
        var variant = Grown();

        // Rock (0) sits at 40 at scale one, so 40 × 1.5 puts it at 60.
        Near(new Vector3(60f, 0f, 0f), variant.Find("Border/Rock (0)").position);
        Assert.Equal(1.5f, variant.Find("Plaza").localScale.x, 3);
        Near(new Vector3(5f, 0f, 5f), variant.Find("SkyboxRotator").position);
        Assert.Equal(150f, variant.Find("FloorCollider").GetComponent<BoxCollider>().size.x, 3);
        var rock = variant.Find("Border/Rock (0)");
        // The moved rock's own renderer is off, and its first child carries a mesh named Rock.
        Assert.False(rock.GetComponent<MeshRenderer>().enabled);
        Assert.Equal("Rock", rock.GetChild(0).GetComponent<MeshFilter>().sharedMesh.name);
        var terrain = variant.Find("Ground").GetComponent<Terrain>();
        Assert.Equal(150f, terrain.terrainData.size.x, 3);
        // A 150-wide terrain placed at −75 on x and z is centred on the origin.
        Near(new Vector3(-75f, -0.1f, -75f), terrain.transform.position);
        var confiner = Object.FindObjectsOfType<CinemachineConfiner>()[0];
        Assert.Equal(135f, ((BoxCollider)confiner.m_BoundingVolume).size.x, 3);
        var area = variant.GetComponent<WorldVariantSpawnableArea>().spawnableAreas[0];
        Near(new Vector3(15f, 0f, 0f), area.Center);
        Near(new Vector3(12f, 0f, 12f), area.Size);
        Assert.Contains("Variant A: map scaled x1.5 (", Log);
    }

    [Fact]
    public void At_scale_one_nothing_moves_and_when_switched_off_the_terrain_is_restored()
    {
        Plugin.Scale.Value = 1f;
        var world = SmallArena.Build();
        world.ActivateCorrectVariant();
        var variant = world.GetActiveVariant().transform;
        Near(new Vector3(40f, 0f, 0f), variant.Find("Border/Rock (0)").position);

        Plugin.Scale.Value = 1.5f;
        world.ActivateCorrectVariant();
        var ground = variant.Find("Ground").GetComponent<Terrain>().terrainData;
        Assert.Equal(150f, ground.size.x, 3);
        Plugin.Enabled.Value = false;
        world.ActivateCorrectVariant();
        Assert.Equal(100f, ground.size.x, 3);
        // Switching the plug-in off puts the terrain back to 100 but leaves the rock where the
        // scaling moved it.
        Near(new Vector3(60f, 0f, 0f), variant.Find("Border/Rock (0)").position);
    }

    [Fact]
    public void The_border_ring_gets_copies_turned_into_its_gaps()
    {
        var border = Grown().Find("Border");

        Assert.Equal(32, border.childCount);
        var copy = border.Find("Rock (0) (BiggerMap)").position;
        Assert.Equal(60f, Flat(copy), 2);
        // 11.25° is 360/32, so with the 32 pieces evenly spread the copy sits one step round from
        // Rock (0).
        Assert.Equal(11.25f, Mathf.Abs(Mathf.Atan2(copy.z, copy.x) * Mathf.Rad2Deg), 2);
    }

    [Fact]
    public void A_dense_meadow_is_thickened_up_to_MaxGrassCopies()
    {
        Plugin.Scale.Value = 1.8f;   // would want two copies of each tuft
        Plugin.MaxGrassCopies.Value = 1;

        // The count follows the cap of one copy per tuft, not the two that the scale would ask
        // for.
        Assert.Equal(240, Grown().Find("Meadow").childCount);
    }

    [Fact]
    public void The_edge_wall_stands_just_inside_the_moved_ring()
    {
        var variant = Grown();
        var wall = variant.Find("BiggerMap_Wall");

        Assert.Equal(16, wall.childCount);
        for (int i = 0; i < wall.childCount; i++)
        {
            var piece = wall.GetChild(i);
            Assert.Equal("Wall", piece.name);
            Assert.Equal(SmallArena.Rocks, piece.gameObject.layer);
            Assert.InRange(Flat(piece.position), 50f, 57f); // the rocks' inner side is 57 from the centre
            Assert.NotNull(piece.GetComponent<BoxCollider>());
        }
        Assert.Contains("Built the edge wall: 16 pieces", Log);

        // A ring whose first piece is gone still gets its wall from the others.
        var border = variant.Find("Border");
        var ring = new List<Transform>();
        for (int i = 0; i < border.childCount; i++)
        {
            ring.Add(border.GetChild(i));
        }
        // Reset clears what was offered, so Build sees only this ring.
        Wall.Reset();
        Wall.Offer(variant, border, ring);
        Object.Destroy(ring[0].gameObject);
        Wall.Build(variant);
        Assert.True(Wall.Built);
        Wall.Reset();
        // A destroyed transform compares equal to null, so the removed first rock is dropped.
        var left = ring.FindAll(t => t != null);
        Wall.Offer(variant, border, left);
        left.ForEach(t => Object.Destroy(t.gameObject));   // and with none left, none
        Wall.Build(variant);
        Assert.False(Wall.Built);
    }

    [Fact]
    public void Invisible_blockers_are_switched_off_and_visible_pieces_kept()
    {
        var variant = Grown();

        Assert.False(variant.Find("Blocker").GetComponent<BoxCollider>().enabled);
        Assert.True(variant.Find("Boulder").GetComponent<BoxCollider>().enabled);
        Assert.True(variant.Find("Border/Rock (0)").GetComponent<BoxCollider>().enabled);
    }

    [Fact]
    public void No_blocker_is_switched_off_when_too_many_look_invisible()
    {
        var variant = Grown(originals: false); // the batched rocks get no stand-in and look invisible

        Assert.True(variant.Find("Blocker").GetComponent<BoxCollider>().enabled);
        Assert.Contains("that's too many to trust, so none were switched off", Log);
    }

    [Fact]
    public void Navigation_is_rebuilt_a_frame_after_scaling_over_the_area_inside_the_wall()
    {
        SmallArena.Build().ActivateCorrectVariant();
        // True when there is walkable floor within 0.5 of the point at height 0.
        bool Walkable(float x) => NavMesh.SamplePosition(new Vector3(x, 0f, 0f), out _, 0.5f, NavMesh.AllAreas);

        Time.Frame();
        Assert.False(Walkable(54f)); // the old floor ends at 50
        // The second frame is the one that rebuilds navigation.
        Time.Frame();
        Assert.True(Walkable(54f));
        Assert.False(Walkable(70f)); // floor, but past the wall
        Assert.Contains("Rebuilt navigation for Navigation (Volume)", Log);
    }
}
