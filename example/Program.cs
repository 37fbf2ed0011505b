// The host's part, and no more: what BepInEx does (creates the plug-in with a config folder and
// calls Load) and what the game does (lays out a small arena, plays a few frames, spawns an enemy).
using System;
using System.IO;
using BepInEx;
using BiggerMap;
using Cinemachine;
using Example;
using Unity.AI.Navigation;
using UnityEngine;

// BepInEx
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
new Plugin().Load();

// The game
var world = SmallArena.Build();
world.ActivateCorrectVariant();
for (int i = 0; i < 3; i++)
{
    Time.Frame();
}
var from = new Vector3(90f, 0f, 0f);
var enemy = new GameObject("Spawner").AddComponent<EnemySpawner>().SpawnEnemy(from);
Console.WriteLine($"An enemy spawned for {from} stands at {enemy.transform.position}.");

namespace Example
{
    /// <summary>
    /// A small arena as the game lays one out: a manager with two layouts. The played one holds a
    /// floor, a terrain, a ring of border rocks (static batched), a meadow, a boulder, an invisible
    /// blocker, a sky, a navigation surface, camera bounds and a players' spawn area; the other
    /// holds the rocks' original meshes, unless there are none.
    /// </summary>
    public static class SmallArena
    {
        public const int Obstacles = 8, Rocks = 9;

        public static WorldVariantManager Build(bool originals = true)
        {
            LayerMask.Names[Obstacles] = "Obstacles";
            LayerMask.Names[Rocks] = "Rocks";
            var manager = new GameObject("World").AddComponent<WorldVariantManager>();
            var played = Child(manager.transform, "Variant A", Vector3.zero);
            var other = Child(manager.transform, "Variant B", Vector3.zero);

            Box(Child(played, "FloorCollider", new Vector3(0f, -0.5f, 0f)), new Vector3(100f, 1f, 100f), 0f);
            var ground = Child(played, "Ground", new Vector3(-50f, -0.1f, -50f)).gameObject.AddComponent<Terrain>();
            ground.terrainData = new TerrainData { name = "Ground", size = new Vector3(100f, 8f, 100f) };

            var rockBox = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(6f, 4f, 6f));
            var batched = new Mesh { name = "Combined Mesh (root: scene) 1", bounds = rockBox };
            var rock = new Mesh { name = "Rock", bounds = rockBox };
            Transform ring = Child(played, "Border", Vector3.zero), kept = Child(other, "Border", Vector3.zero);
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                var at = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 40f;
                Box(Piece(ring, $"Rock ({i})", at, batched, Rocks), rockBox.size, 2f);
                if (originals)
                {
                    Piece(kept, $"Rock ({i})", at, rock, Rocks);
                }
            }

            var grass = new Mesh { name = "Grass", bounds = new Bounds(new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f)) };
            var meadow = Child(played, "Meadow", Vector3.zero);
            for (int i = 0; i < 120; i++)
            {
                float a = i * 137.5f * Mathf.Deg2Rad, r = 30f * Mathf.Sqrt((i + 0.5f) / 120f);
                Piece(meadow, $"Grass ({i})", new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r), grass, 0);
            }

            Piece(played, "Plaza", Vector3.zero, new Mesh { name = "Plaza", bounds = new Bounds(Vector3.zero, new Vector3(60f, 0.2f, 60f)) }, 0);
            var boulder = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f));
            Box(Piece(played, "Boulder", new Vector3(20f, 0f, 0f), new Mesh { name = "Boulder", bounds = boulder }, Obstacles), boulder.size, 1.5f);
            Box(Child(played, "Blocker", new Vector3(0f, 0f, 20f)), new Vector3(3f, 3f, 3f), 1.5f).gameObject.layer = Obstacles;
            Child(played, "SkyboxRotator", new Vector3(5f, 0f, 5f));

            var bounds = Box(Child(played, "CameraBounds", Vector3.zero), new Vector3(90f, 20f, 90f), 0f);
            bounds.isTrigger = true;
            new GameObject("Camera").AddComponent<CinemachineConfiner>().m_BoundingVolume = bounds;
            played.gameObject.AddComponent<WorldVariantSpawnableArea>().spawnableAreas.Add(new SpawnableArea { Center = new Vector3(10f, 0f, 0f), Size = new Vector3(8f, 0f, 8f) });

            // The navigation the game baked for this layout.
            Child(played, "Navigation", Vector3.zero).gameObject.AddComponent<NavMeshSurface>().BuildNavMesh();
            return manager;
        }

        private static Transform Child(Transform parent, string name, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = at;
            return t;
        }

        private static Transform Piece(Transform parent, string name, Vector3 at, Mesh mesh, int layer)
        {
            var t = Child(parent, name, at);
            t.gameObject.layer = layer;
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>();
            return t;
        }

        // A solid box standing on the object's point, its centre at the height given.
        private static BoxCollider Box(Transform t, Vector3 size, float centreHeight)
        {
            var box = t.gameObject.AddComponent<BoxCollider>();
            box.size = size;
            box.center = new Vector3(0f, centreHeight, 0f);
            return box;
        }
    }
}
