using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct MarkedForRemoval : IComponentData
{
    /// <summary>
    /// Starts false on a new component until the move tasks are cleared.
    /// </summary>
    public bool MoveTasksCleared; //to prevent workers walking to this room if correctly cleared
}
