// Stand-in for the game's own types that the plug-in names, doing what their names say. The real
// ones belong to the game (Assembly-CSharp) and run on its servers and clients.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

// Holds an arena's layouts ("variants") as its child objects; one of them is played.
public class WorldVariantManager : MonoBehaviour
{
    // Which layout is played (the game chooses it from the match settings).
    public int chosenVariant;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateCorrectVariant()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(i == chosenVariant);
        }
    }

    public GameObject GetActiveVariant()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).gameObject.activeSelf)
            {
                return transform.GetChild(i).gameObject;
            }
        }
        return null;
    }
}

// Where the players appear in a layout.
public class WorldVariantSpawnableArea : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<SpawnableArea> spawnableAreas = new();
}

public class SpawnableArea
{
    public Vector3 Center;
    public Vector3 Size;
}

public class EnemySpawner : MonoBehaviour
{
    // Makes an enemy at the position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Enemy SpawnEnemy(Vector3 position)
    {
        var enemy = new GameObject("Enemy").AddComponent<Enemy>();
        enemy.transform.position = position;
        return enemy;
    }
}

public class LineEnemyEventStarter : MonoBehaviour
{
    // Spots spaced evenly along the line, both ends included.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppSystem.Collections.Generic.List<Vector3> GetEnemySpawnPositions(Vector3 lineStartPoint, Vector3 lineEndPoint, int enemyCount)
    {
        var spots = new Il2CppSystem.Collections.Generic.List<Vector3>();
        for (int i = 0; i < enemyCount; i++)
        {
            spots.Add(lineStartPoint + (lineEndPoint - lineStartPoint) * (enemyCount == 1 ? 0.5f : i / (enemyCount - 1f)));
        }
        return spots;
    }
}

public class LineEnemyEventStarterConfiguration : ScriptableObject
{
    public float SpawnDistanceFromCenter;
}

public class MobEnemyEventStarterConfiguration : ScriptableObject
{
    public float SpawnDistanceFromCenter;
}

public class IAmObjective : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

public class IAmTimedObjective : IAmObjective
{
    private readonly CountDownTimer timer;

    public IAmTimedObjective(CountDownTimer timer) => this.timer = timer;

    public CountDownTimer GetTimeLimitTimer() => timer;
}

public class CountDownTimer
{
    public float timeLimitInSeconds;
}

public class ObjectiveDirector : MonoBehaviour
{
    public IAmObjective Current { get; private set; }

    // An objective has begun: it is the one the players are given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NotifyObjectiveStarted(IAmObjective objective) => Current = objective;
}

// The core the players push to an objective.
public class PushObjectivePushable : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() { }
}

// Steers an enemy through its navigator, which sits on the enemy's object or a child.
public class EnemyNavigationController : MonoBehaviour
{
    public EnemyNavigator GetNavigator() => GetComponentInChildren<EnemyNavigator>(true);

    public Vector3 GetNavigatorPosition() => GetNavigator()?.transform.position ?? transform.position;
}

// Moves along the enemy's path; its object carries the navigation agent.
public class EnemyNavigator : MonoBehaviour
{
    public Transform GetTransform() => transform;
}

public class Enemy : MonoBehaviour { }

public class HerdingTarget : MonoBehaviour { }

public class PetrifiedEnemy : MonoBehaviour { }

public class Collectable : MonoBehaviour { }

public class CapturePoint : MonoBehaviour { }

public class HealthPickup : MonoBehaviour { }

public class MagnetPickup : MonoBehaviour { }

public class ArtifactChestWithPickup : MonoBehaviour { }

public interface IPickup { }
