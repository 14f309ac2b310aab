/*
 * Writes a chosen set of entities to a gzip-compressed binary file and reads such a file back into
 * the default world. Saving copies the entities into the save manager's separate SaveWorld, strips
 * system-state components, converts them into SaveData and serializes it with OdinSerializer.
 * Loading reverses this and hands the SaveData to SaveManager.ConvertLoadedEntities.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using OdinSerializer;
using OdinSerializer.Utilities;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Camera = UnityEngine.Camera;


public class EntitySerializer
{
    public void SaveEntities(string filename, NativeArray<Entity> entities)
    {
        // Nothing is written if a save is already in progress; the call only logs an error.
        if (GameManager.SaveManager.IsSaveInProgress())
        {
            Debug.LogError("SaveEntities: Save in progress, try again");
            return;
        }
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var saveWorld = GameManager.SaveManager.SaveWorld;
        // The save world is emptied first, so only the entities passed in end up in the file.
        saveWorld.EntityManager.DestroyEntity(saveWorld.EntityManager.UniversalQuery);
        saveWorld.EntityManager.CopyEntitiesFrom(entityManager, entities, default);

        // Remove system state so it's not serialized later.
        var removeTypes = GameManager.SaveManager.systemStateTypes;
        var removeQueries = GameManager.SaveManager.systemStateQueries;
        // The two lists are parallel: removeTypes[i] is stripped from the entities matched by
        // removeQueries[i].
        for (var i = 0; i < removeTypes.Count; ++i)
        {
            saveWorld.EntityManager.RemoveComponent(removeQueries[i], removeTypes[i]);
        }

        var jobData = new SerializeSaveJobData();
        var serializeJob = new SaveManager.SerializeSaveJob(jobData);

        var saveData = new SaveData();
        serializeJob.ProcessEntitiesForSave(saveWorld.EntityManager, saveData);

        // File.Create overwrites an existing file, and the serialized bytes pass through gzip on
        // the way to it.
        using (var f = File.Create(filename))
        using (var file = new GZipStream(f, CompressionMode.Compress))
        using (var context = Cache<SerializationContext>.Claim())
        {
            context.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
            context.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;
            var data = SerializationUtility.SerializeValue(saveData, DataFormat.Binary, context);
            file.Write(data, 0, data.Length);
            Debug.Log($"Saved entities to {filename}");
        }
    }

    /// <summary>
    /// Runs as a coroutine in which errors are logged and end it early without touching the world.
    /// The whole decompressed file is read into memory and rewound before deserialization.
    /// </summary>
    public IEnumerator LoadEntities(string filename, NativeList<Entity> entities, bool noYielding = false)
    {
        if (!File.Exists(filename))
        {
            Debug.LogError($"LoadEntities: File not found: {filename}");
            yield break;
        }

        SaveData saveData = null;
        using (var f = new FileStream(filename, FileMode.Open, FileAccess.Read))
        using (var ms = new MemoryStream())
        using (var file = new GZipStream(f, CompressionMode.Decompress))
        {
            file.CopyTo(ms);
            ms.Seek(0, SeekOrigin.Begin);

            using (var context = Cache<DeserializationContext>.Claim())
            {
                context.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
                context.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;
                try
                {
                    saveData = SerializationUtility.DeserializeValue<SaveData>(ms, DataFormat.Binary, context);
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                    yield break;
                }
            }
        }

        var targetWorld = World.DefaultGameObjectInjectionWorld;
        // Conversion into the default world fills entities, and noYielding is passed through to
        // it. The inventory database and bottle icons are reloaded only after conversion ends.
        yield return GameManager.SaveManager.ConvertLoadedEntities(targetWorld, saveData, entities, noYielding);
        Inventory.Database.Reload();
        GameManager.UIManager.bottleIconManager.LoadProducts();

        Debug.Log($"LoadEntities: Loaded {filename}");
    }
}
