/*
 * Stores a float per GlobalStatType in a buffer on the game-state entity, where the element at
 * index i holds stat type i. Initialize sizes that buffer now and registers EnsureCapacity to run
 * again after each save load, so buffers from older saves gain slots for enum values added later.
 * Getters and setters index the buffer by the stat's integer value. The overloads take the default
 * world's game-state entity, a given entity, or a buffer the caller already holds.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

public class GlobalStats
{
    public static void Initialize()
    {
        EnsureCapacity(World.DefaultGameObjectInjectionWorld.EntityManager);
        GameManager.SaveManager.AddPostLoadCallback(EnsureCapacity);
    }

    public static void EnsureCapacity(EntityManager manager)
    {
        var entity = GameManager.Singletons.GetEntity<GameState>();

        DynamicBuffer<GlobalStat> stats;

        if (manager.HasComponent<GlobalStat>(entity))
        {

            stats = manager.GetBuffer<GlobalStat>(entity);
        }
        else
        {
            stats = manager.AddBuffer<GlobalStat>(entity);
        }

        var length = Enum.GetValues(typeof(GlobalStatType)).Length;
        // Appends only from the current length, so stored values are kept; e.g. a loaded buffer of
        // 3 with 5 enum values gains types 3 and 4 at 0, while a longer buffer is left untouched.
        for (int i = stats.Length; i < length; i++)
        {
            stats.Add(new GlobalStat { Type = (GlobalStatType)i, Value = 0f });
        }
    }

    public static float GetValue(GlobalStatType stat)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        return entityManager.GetBuffer<GlobalStat>(GameManager.Instance.GetGameStateEntity())[(int)stat].Value;
    }

    public static float GetValue(GlobalStatType stat, ref DynamicBuffer<GlobalStat> stats)
    {
        return stats[(int)stat].Value;
    }

    public static void SetValue(GlobalStatType stat, float value)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var buffer = entityManager.GetBuffer<GlobalStat>(GameManager.Instance.GetGameStateEntity());
        // Elements are struct copies, so the changed copy must be written back to the buffer or
        // the new value is lost.
        var data = buffer[(int)stat];
        data.Value = value;
        buffer[(int)stat] = data;
    }

    public static void AddValue(GlobalStatType stat, float value)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var buffer = entityManager.GetBuffer<GlobalStat>(GameManager.Instance.GetGameStateEntity());
        var data = buffer[(int)stat];
        data.Value += value;
        buffer[(int)stat] = data;
    }
    
    public static float GetValue(GlobalStatType stat, Entity gameState)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        return entityManager.GetBuffer<GlobalStat>(gameState)[(int)stat].Value;
    }

    public static void SetValue(GlobalStatType stat, float value, Entity gameState)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var buffer = entityManager.GetBuffer<GlobalStat>(gameState);
        var data = buffer[(int)stat];
        data.Value = value;
        buffer[(int)stat] = data;
    }

    /// <summary>
    /// Works on the caller's buffer without looking up any entity, which is useful when a buffer is
    /// already in hand.
    /// </summary>
    public static void SetValue(GlobalStatType stat, float value, ref DynamicBuffer<GlobalStat> stats)
    {
        var data = stats[(int)stat];
        data.Value = value;
        stats[(int)stat] = data;
    }
    
    public static void AddValue(GlobalStatType stat, float value, ref DynamicBuffer<GlobalStat> stats)
    {
        var data = stats[(int)stat];
        data.Value += value;
        stats[(int)stat] = data;
    }
}
