/*
 * Static helpers edit a machine's buffer of production orders together with its
 * Equipment.ProductionStatus, whose ActiveOrderIndex and NextOrderIndex point into that buffer and
 * must be shifted whenever entries move or disappear. Each helper works through the default
 * world's EntityManager. Any change that disturbs the order being worked on raises a
 * CleanupWorkOrdersEvent, which the CleanupWorkOrders system consumes to cancel the machine's work
 * orders and reset it. Most helpers end by raising ProductionChanged, and the batch and schematic
 * variants can route status writes and events through an EntityCommandBuffer instead.
 */
using BovineLabs.Event.Systems;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// One queued order on a machine. SerialNumber identifies the order apart from its position, so
/// MoveOrder can find the active order again after reordering, and DeleteSchematicOrder matches
/// schematic links by it.
/// </summary>
public struct ProductionOrder : IBufferElementData
{
    public bool Enabled;
    public InventoryUnit Item;
    public Entity Product;
    public int SerialNumber;
    public Entity Schematic;
    public bool IsRepeating;
    public bool ManuallyAdded;

    public static void DeleteOrder(Entity machine, DynamicBuffer<ProductionOrder> entries, int index)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Equipment.ProductionStatus prodStatus = em.GetComponentData<Equipment.ProductionStatus>(machine);
        // The entry is removed first, so the index corrections below are made against the
        // shortened buffer.
        entries.RemoveAt(index);
        // Deleting the order currently being worked on raises a cleanup, which cancels the
        // machine's work orders and resets it.
        if(index == prodStatus.ActiveOrderIndex)
        {
            GameEvent.Create(new CleanupWorkOrdersEvent() { MachineEntity=machine });
        }
        // Removing at or before the active slot shifts the active order down one place, so both
        // indices are decremented and clamped at 0. Example: with active 3 and next 4, deleting
        // index 1 gives active 2 and next 3.
        if (index <= prodStatus.ActiveOrderIndex)
        {
            prodStatus.ActiveOrderIndex--;
            if(prodStatus.ActiveOrderIndex < 0)
            {
                prodStatus.ActiveOrderIndex = 0;
            }            
            prodStatus.NextOrderIndex--;
            if (prodStatus.NextOrderIndex < 0)
            {
                prodStatus.NextOrderIndex = 0;
            }
            em.SetComponentData(machine, prodStatus);
        }
        
        GameEvent.Create(new ProductionChanged() { MachineEntity = machine });
    }

    /// <summary>
    /// Uses the same index bookkeeping as DeleteOrder. The buffer entry is still removed
    /// immediately, but the status write and both events go through the command buffer and only
    /// take effect on playback.
    /// </summary>
    public static void BatchDeleteOrder(EntityCommandBuffer ecb, Entity machine, DynamicBuffer<ProductionOrder> entries, int index)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Equipment.ProductionStatus prodStatus = em.GetComponentData<Equipment.ProductionStatus>(machine);
        entries.RemoveAt(index);
        if (index == prodStatus.ActiveOrderIndex)
        {
            GameEvent.Create(ecb, new CleanupWorkOrdersEvent() { MachineEntity = machine });
        }
        if (index <= prodStatus.ActiveOrderIndex)
        {
            prodStatus.ActiveOrderIndex--;
            if (prodStatus.ActiveOrderIndex < 0)
            {
                prodStatus.ActiveOrderIndex = 0;
            }
            prodStatus.NextOrderIndex--;
            if (prodStatus.NextOrderIndex < 0)
            {
                prodStatus.NextOrderIndex = 0;
            }
            ecb.SetComponent(machine, prodStatus);
        }
       
        GameEvent.Create(ecb, new ProductionChanged() { MachineEntity = machine });
    }

    /// <summary>
    /// Walks the orders that share the item id and removes this schematic's link for each order's
    /// serial number. The first such order left with no links that was not added by hand is
    /// deleted, and the walk stops there. A command buffer that is not created makes the deletion
    /// and events immediate.
    /// </summary>
    public static void DeleteSchematicOrder(Entity machine, Entity schematic, InventoryUnit item, EntityCommandBuffer ecb)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Equipment.Machine mach = em.GetComponentData<Equipment.Machine>(machine);
        DynamicBuffer<ProductionOrder> entries = em.GetBuffer<ProductionOrder>(machine);
        DynamicBuffer<SchematicLink> entries2 = em.GetBuffer<SchematicLink>(machine);

        for(int i = 0; i < entries.Length; i++) 
        {
            ProductionOrder entry = entries[i];
            if (entry.Item.ItemId == item.ItemId)
            {
                if (SchematicLink.RemoveLink(entries2, schematic, entry.SerialNumber, out int refCount) == true)
                {
                    if (refCount == 0 && !entry.ManuallyAdded)
                    {
                        if (ecb.IsCreated)
                        {
                            BatchDeleteOrder(ecb, machine, entries, i);
                        }
                        else
                        {
                            DeleteOrder(machine, entries, i);
                        }
                        // The loop ends after one deletion, so entries shifted into slot i and
                        // beyond are not examined.
                        break;
                    }
                    else
                    {
                        entries2 = em.GetBuffer<SchematicLink>(machine);
                    }
                }
            }
        }
        
        // ProductionOrdersChanged is raised whether or not any order was removed.
        if (ecb.IsCreated)
        {
            GameEvent.Create(ecb, new ProductionOrdersChanged() { Machine = machine });
        }
        else
        {
            GameEvent.Create(new ProductionOrdersChanged() { Machine = machine });
        }
    }

    /// <summary>
    /// Enabling and disabling add or remove Equipment.Disabled at once through the EntityManager,
    /// not through a command buffer.
    /// </summary>
    public static void EnableProduction(Entity machine)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        em.RemoveComponent<Equipment.Disabled>(machine);
        GameEvent.Create(new ProductionChanged() { MachineEntity = machine});
    }

    public static void DisableProduction(Entity machine)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Only disabling raises a cleanup event, which also cancels current work.
        em.AddComponent<Equipment.Disabled>(machine);
        GameEvent.Create(new CleanupWorkOrdersEvent() { MachineEntity = machine });
        GameEvent.Create(new ProductionChanged() { MachineEntity = machine});
    }

    /// <summary>
    /// Points NextOrderIndex back at the active order, sets KeepIndexes and goes Idle. After the
    /// cleanup event resets the machine, the next selection starts from that same order.
    /// </summary>
    public static void RestartOrder(Entity machine)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Equipment.ProductionStatus prodStatus = em.GetComponentData<Equipment.ProductionStatus>(machine);
        prodStatus.NextOrderIndex = prodStatus.ActiveOrderIndex;
        prodStatus.KeepIndexes = true;
        prodStatus.State = Equipment.ProductionState.Idle;
        em.SetComponentData(machine, prodStatus);
        GameEvent.Create(new CleanupWorkOrdersEvent() { MachineEntity = machine });
    }

    /// <summary>
    /// Moves the order at fromIndex by swapping it with its neighbour one step at a time. Direction
    /// is a signed step count. int.MinValue places the order at the active slot (top), and
    /// int.MaxValue places it just before that slot (bottom), both counted in circular run order.
    /// </summary>
    public static void MoveOrder(Entity machine, int fromIndex, int direction)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Equipment.ProductionStatus prodStatus = em.GetComponentData<Equipment.ProductionStatus>(machine);
        DynamicBuffer<ProductionOrder> entries = em.GetBuffer<ProductionOrder>(machine);

        int activeOrderSerialNumber = prodStatus.ActiveOrderSerialNumber;
        bool cancelActiveTask = false;

        int fromOrder = fromIndex;
        int toOrder;
        if (direction == int.MinValue) //Top
        {
            toOrder = prodStatus.ActiveOrderIndex;
        }
        else if(direction == int.MaxValue) //Bottom
        {
            toOrder = prodStatus.ActiveOrderIndex - 1;
        }
        else
        {
            toOrder = fromOrder + direction;
        }
        
        // Targets past either end wrap to the other end. Example: with 4 entries, moving index 0
        // by -1 gives -1, which becomes 3.
        if (toOrder > entries.Length - 1)
        {
            toOrder = 0;
        }
        else if (toOrder < 0)
        {
            toOrder = entries.Length - 1;
        }

        // Serial numbers are recorded because indices are about to change. Moving the active order
        // hands the active role to the entry after it. Moving another order into the active slot
        // makes the moved order active. In both cases the running work is cancelled below.
        if(fromOrder == prodStatus.ActiveOrderIndex)
        {
            int newActiveIndex = (fromOrder + 1) % entries.Length;
            activeOrderSerialNumber = entries[newActiveIndex].SerialNumber;
            cancelActiveTask = true;            
        }
        else if(toOrder == prodStatus.ActiveOrderIndex)
        {
            activeOrderSerialNumber = entries[fromOrder].SerialNumber;
            cancelActiveTask = true;
        }
        
        NativeList<ProductionOrder> newEntries = new NativeList<ProductionOrder>(entries.Length, Allocator.Temp);
        using (newEntries)
        {
            newEntries.AddRange(entries.AsNativeArray());

            int currentIndex = fromOrder;
            // Top gives a step of -1 and Bottom +1. A direction of 0 leaves toOrder equal to
            // fromOrder, so no swap happens.
            int step = (int)Mathf.Sign(direction);
            // Trace with 5 entries, active 2, fromIndex 4 and Top: toOrder is 2 and the step is
            // -1, so the loop swaps 4↔3 and then 3↔2. The order lands at 2 and the rest shift back
            // one. With 4 entries, moving from 0 by -1 wraps nextIndex to 3, and one swap
            // exchanges the first and last entries.
            while (currentIndex != toOrder)
            {
                int nextIndex = currentIndex + step;
                if (nextIndex > entries.Length - 1)
                {
                    nextIndex = 0; 
                }
                else if(nextIndex < 0)
                {
                    nextIndex = entries.Length - 1;
                }
                
                ProductionOrder hold = newEntries[nextIndex];
                newEntries[nextIndex] = newEntries[currentIndex];
                newEntries[currentIndex] = hold;
                currentIndex = nextIndex;
            }   
            entries.CopyFrom(newEntries);

            // Finds the active order again by serial number and sets NextOrderIndex to the slot
            // after it, wrapping to 0 at the end. If nothing matches, both indices keep their old
            // values.
            for(int i = 0; i < newEntries.Length; i++)
            {
                if (newEntries[i].SerialNumber == activeOrderSerialNumber)
                {
                    prodStatus.ActiveOrderIndex = i;
                    prodStatus.NextOrderIndex = prodStatus.ActiveOrderIndex + 1 < newEntries.Length ? prodStatus.ActiveOrderIndex + 1 : 0;
                    break;
                } 
            }   
        }
        // When the active order was affected, the next pick is pinned to the new active slot, and
        // that slot's running work is cleaned up.
        if (cancelActiveTask)
        {
            prodStatus.NextOrderIndex = prodStatus.ActiveOrderIndex;
            prodStatus.KeepIndexes = true;
            GameEvent.Create(new CleanupWorkOrdersEvent() { MachineEntity = machine });
        }
        em.SetComponentData(machine, prodStatus);
        GameEvent.Create(new ProductionChanged() { MachineEntity=machine});
    }
}
