/*
 * GetObject pops a free instance of the prefab or instantiates and records a new one; FreeObject
 * deactivates a recorded instance onto its prefab's stack and destroys objects the pool did not
 * make. Entries are never removed.
 */
using System.Collections.Generic;
using UnityEngine;

// Reuses instances of prefabs: a freed object is kept inactive and handed out again for the same prefab.
public static class ObjectPool
{
    static readonly Dictionary<GameObject, Stack<GameObject>> _freeObjects = new Dictionary<GameObject, Stack<GameObject>>();
    static readonly Dictionary<GameObject, GameObject> _prefabOfObject = new Dictionary<GameObject, GameObject>();

    public static GameObject GetObjectReference(string prefabName)
    {
        return GameManager.AssetManager.GetPrefab(prefabName);
    }

    public static GameObject GetObject(GameObject prefab)
    {
        return GetObject(prefab, null);
    }

    public static GameObject GetObject(GameObject prefab, Transform parent)
    {
        GameObject obj = null;
        if (_freeObjects.TryGetValue(prefab, out var freeObjects))
        {
            // Free instances destroyed elsewhere compare equal to null in Unity, so they are
            // popped and skipped.
            while (obj == null && freeObjects.Count > 0)
                obj = freeObjects.Pop();
        }

        if (obj == null)
        {
            obj = Object.Instantiate(prefab, parent);
            _prefabOfObject[obj] = prefab;
        }
        else
        {
            // With worldPositionStays false, a reused object keeps its local position, rotation
            // and scale under the new parent.
            obj.transform.SetParent(parent, false);
        }

        obj.SetActive(true);
        return obj;
    }

    public static void FreeObject(GameObject obj)
    {
        if (obj == null)
            return;

        if (!_prefabOfObject.TryGetValue(obj, out var prefab))
        {
            Object.Destroy(obj);
            return;
        }

        obj.SetActive(false);
        if (!_freeObjects.TryGetValue(prefab, out var freeObjects))
            _freeObjects[prefab] = freeObjects = new Stack<GameObject>();
        // Freeing an object twice still pushes it once, so two callers cannot get it.
        if (!freeObjects.Contains(obj))
            freeObjects.Push(obj);
    }
}
