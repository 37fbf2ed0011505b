/*
 * Checks how arena play changes on a grown small arena: where enemies and ground objects end up,
 * how line events and event distances follow the map's scale, and how timed objectives get more
 * time. Each test grows the arena with Grown and then calls game code directly, asserting on
 * positions, configuration values and the captured log.
 */
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BiggerMap.Tests;

public class ArenaTests : GameTest
{
    /// <summary>
    /// A point 3 above the floor on the boulder at x 30, used as a spawn spot that has to be moved
    /// down to the floor.
    /// </summary>
    private static readonly Vector3 BoulderTop = new(30f, 3f, 0f);

    [Fact]
    public void Enemies_spawned_past_the_wall_or_on_a_rock_top_end_on_the_floor()
    {
        Grown();
        var spawner = new GameObject("Spawner").AddComponent<EnemySpawner>();

        var past = spawner.SpawnEnemy(new Vector3(90f, 0f, 0f)).transform.position;
        Near(new Vector3(52.94f, 0f, 0f), past); // 3 inside the wall's corner at 56, straight toward the centre
        var fromRock = spawner.SpawnEnemy(BoulderTop).transform.position;
        Assert.Equal(0f, fromRock.y);
        // The larger of the x and z offsets from the boulder's centre must be over 1.99, so the
        // enemy stands beside the boulder rather than inside it.
        Assert.True(Mathf.Max(Mathf.Abs(fromRock.x - 30f), Mathf.Abs(fromRock.z)) > 1.99f, $"under the boulder: {fromRock}");
    }

    [Fact]
    public void A_line_event_is_scaled_about_its_midpoint_and_spots_past_the_wall_left_out()
    {
        Grown();

        var spots = new GameObject("Event").AddComponent<LineEnemyEventStarter>()
            .GetEnemySpawnPositions(new Vector3(-20f, 0f, 50f), new Vector3(20f, 0f, 50f), 5);

        // With the default scale of 1.5 the ends move to x = ±30, so five evenly spread spots fall
        // at −30, −15, 0, 15 and 30; the outer two are about 58 from the centre, past the wall,
        // which leaves three.
        Assert.Equal(new[] { -15f, 0f, 15f }, spots.ConvertAll(p => p.x).ToArray());
        Assert.Contains("Line event: 3 of 5 enemies inside the edge", Log);
    }

    [Fact]
    public void Event_distances_follow_the_map_and_go_back_when_it_is_not_grown()
    {
        var line = new LineEnemyEventStarterConfiguration { SpawnDistanceFromCenter = 40f };
        var mob = new MobEnemyEventStarterConfiguration { SpawnDistanceFromCenter = 30f };
        Plugin.InvisibleEdge.Value = false; // no wall: the map doesn't count as grown
        Grown();
        Frames(2, 5f);
        Assert.Equal(40f, line.SpawnDistanceFromCenter, 3);

        Plugin.InvisibleEdge.Value = true;
        Grown();
        Frames(2, 5f);
        // 40 × 1.5 and 30 × 1.5 with the default scale.
        Assert.Equal(60f, line.SpawnDistanceFromCenter, 3);
        Assert.Equal(45f, mob.SpawnDistanceFromCenter, 3);

        Plugin.InvisibleEdge.Value = false;
        Grown();
        Frames(2, 5f);
        Assert.Equal(40f, line.SpawnDistanceFromCenter, 3);
        Assert.Equal(30f, mob.SpawnDistanceFromCenter, 3);
        // LoadScene destroys only game objects, so these configurations would otherwise stay live
        // into later tests.
        Object.Destroy(line);
        Object.Destroy(mob);
    }

    [Fact]
    public void Timed_objectives_get_extra_time_and_others_are_left_alone()
    {
        Grown();
        var director = new GameObject("Director").AddComponent<ObjectiveDirector>();
        var timer = new CountDownTimer { timeLimitInSeconds = 60f };

        director.NotifyObjectiveStarted(new IAmTimedObjective(timer));
        // A 60-second limit becomes 90 with the default settings.
        Assert.Equal(90f, timer.timeLimitInSeconds, 3);
        director.NotifyObjectiveStarted(new IAmObjective());
        Plugin.ObjectiveExtraTime.Value = 0f;
        director.NotifyObjectiveStarted(new IAmTimedObjective(timer));
        Assert.Equal(90f, timer.timeLimitInSeconds, 3);
        // The log is read after all three starts, so none of them wrote an "Objective time:" line.
        Assert.DoesNotContain("Objective time:", Log);
    }

    [Fact]
    public void Ground_things_spawn_on_the_floor_and_a_stranded_core_is_brought_back()
    {
        Grown();
        var spawns = Network.SpawnManager;
        var gem = Prefab("Gem");
        gem.gameObject.AddComponent<Collectable>();
        var core = Prefab("Core");
        core.gameObject.AddComponent<PushObjectivePushable>();
        core.gameObject.AddComponent<Rigidbody>();

        // The gem has a Collectable and drops from the boulder top to the floor, while the flag
        // without one stays where it was asked to spawn.
        Assert.Equal(0f, spawns.InstantiateAndSpawn(gem, position: BoulderTop).transform.position.y);
        Near(BoulderTop, spawns.InstantiateAndSpawn(Prefab("Flag"), position: BoulderTop).transform.position);
        var pushed = spawns.InstantiateAndSpawn(core, position: new Vector3(10f, 0f, 10f)).transform;
        pushed.position = BoulderTop;
        Frames(2, 0.3f);
        Near(BoulderTop, pushed.position); // two passes found it stranded
        Frames(1, 0.3f);
        // On the third pass the core is moved off the boulder, ending at a height of 0.8.
        Assert.Equal(0.8f, pushed.position.y, 3);
        Assert.Contains("Brought Core(Clone) back onto the floor", Log);
    }

    /// <summary>
    /// A bare game object with a NetworkObject, used as a prefab to spawn.
    /// </summary>
    private static NetworkObject Prefab(string name) => new GameObject(name).AddComponent<NetworkObject>();
}
