/*
 * Checks that ObjectPool hands a freed object back out for its prefab, reactivated and reparented,
 * and destroys an object it never handed out.
 */
using UnityEngine;
using Xunit;

public class ObjectPoolTests
{
    [Fact]
    public void AFreedObjectIsHandedOutAgainForItsPrefab()
    {
        var prefab = new GameObject("Barrel");
        var parent = new GameObject("Pallet").transform;

        var first = ObjectPool.GetObject(prefab);
        ObjectPool.FreeObject(first);
        Assert.False(first.activeSelf);

        var second = ObjectPool.GetObject(prefab, parent);
        Assert.Same(first, second);
        Assert.True(second.activeSelf);
        Assert.Same(parent, second.transform.parent);
        // The pool is empty again, so another request makes a new object.
        Assert.NotSame(first, ObjectPool.GetObject(prefab));
    }

    [Fact]
    public void AnObjectNotFromThePoolIsDestroyedWhenFreed()
    {
        var stray = new GameObject("Stray");
        ObjectPool.FreeObject(stray);
        // One frame lets the destroy take effect; Unity's == then reports the destroyed object as
        // null.
        StandInEngine.Frame();
        Assert.True(stray == null);
    }
}
