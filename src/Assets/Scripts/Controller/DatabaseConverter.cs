/*
 * Rebuilds the runtime database on the single DatabaseStorage entity from the Addressables assets
 * labelled "Database". ConvertDatabase creates an empty storage and loads those assets
 * synchronously. For each loaded object, ConvertAsset invokes its Convert method, indexes the
 * result by the asset's GUID and appends it to a list keyed by the result's type. The finished
 * storage then replaces the entity's component data in one write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Database;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Unity.Entities;

public class DatabaseConverter : MonoBehaviour
{
    public void ConvertDatabase()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = entityManager.CreateEntityQuery(typeof(DatabaseStorage));
        // GetSingletonEntity requires exactly one matching entity. The query is disposed right
        // away because only the entity handle is needed.
        var entity = query.GetSingletonEntity();
        query.Dispose();

        var newStorage = new DatabaseStorage();
        newStorage.Data = new Dictionary<Type, System.Collections.IList>();
        newStorage.Index = new Dictionary<Guid, object>();

        // WaitForCompletion blocks until every labelled asset is loaded, so the callback has run
        // for each of them before the storage is written below.
        var assets = Addressables.LoadAssetsAsync<UnityEngine.Object>(new List<string>() {"Database"}, obj =>
        {
            ConvertAsset(obj, newStorage);
        }, Addressables.MergeMode.None).WaitForCompletion();
        Addressables.Release(assets);

        entityManager.SetComponentData(entity, newStorage);
        UnityEngine.Debug.Log("Converted database");
    }

    private void ConvertAsset(UnityEngine.Object obj, DatabaseStorage storage)
    {
        Type objType = obj.GetType();
        // Objects that implement no IDatabaseAsset<T> are skipped without error.
        if (!objType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDatabaseAsset<>)))
        {
            return;
        }

        var result = objType.GetMethod("Convert").Invoke(obj, null);

        var guid = (obj as StaticDataAsset).Id.Guid;

        // Dictionary.Add throws if two assets share a GUID.
        storage.Index.Add(guid, result);

        System.Collections.IList list;
        if (!storage.Data.TryGetValue(result.GetType(), out list))
        {
            // The list is a List<T> of the exact runtime type, e.g. List<PotionRecipe> for
            // recipes, so readers can cast it back to the typed list.
            list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(result.GetType()));
            storage.Data.Add(result.GetType(), list);
        }

        list.Add(result);
    }
}
