/*
 * Lets a sales booth serve up to two customers. SalesBooth's static helpers reserve, mark ready
 * and free the two Reserved slots, and OperateSalesBooth watches those slots on each operated
 * booth. When the count of ready customers changes, the system raises a work-block-finished event
 * if the count fell, picks worker and booth animations from which slots are ready, and stores the
 * new count. It records every event into the equipment command buffer.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct SalesBooth : IComponentData
{
    /// <summary>
    /// One entry per customer position; the helpers and the system index slots 0 and 1 directly, so
    /// the buffer must hold at least two entries.
    /// </summary>
    public struct Reserved : IBufferElementData
    {
        public Entity Customer;
        public bool CustomerReady;
    }

    public int TaskPriority;
    public int MaxCustomers;
    /// <summary>
    /// Ready customers seen at the last update, compared against the fresh count to detect changes.
    /// </summary>
    public int NumCustomers;
    /// <summary>
    /// Last speech animation number picked for the worker.
    /// </summary>
    public int AnimationIndex;

    /// <summary>
    /// Returns the reserved slot, or -1 when both are taken. With both slots free, the slot is
    /// chosen at random (NextInt's upper bound is exclusive, so 0 or 1); with one free, that one is
    /// used. random is passed by value, so the caller's generator does not advance.
    /// </summary>
    public static int ReserveFreeSlot(ref DynamicBuffer<Reserved> reservedBuf, Entity customer, Random random)
    {
        if (reservedBuf[0].Customer != Entity.Null && reservedBuf[1].Customer != Entity.Null)
        {
            return -1;
        }

        int slot;
        if (reservedBuf[0].Customer == Entity.Null && reservedBuf[1].Customer == Entity.Null)
        {
            slot = random.NextInt(0, 2);
        }
        else
        {
            slot = reservedBuf[0].Customer == Entity.Null ? 0 : 1;
        }

        var reserved = reservedBuf[slot];
        reserved.Customer = customer;
        // A fresh reservation stays not ready until CustomerReady is called for the slot.
        reserved.CustomerReady = false;
        reservedBuf[slot] = reserved;

        return slot;
    }

    public static void CustomerReady(ref DynamicBuffer<Reserved> reservedBuf, int slot)
    {
        var reserved = reservedBuf[slot];
        reserved.CustomerReady = true;
        reservedBuf[slot] = reserved;
    }

    /// <summary>
    /// Clears only the first slot holding the customer; nothing happens if the customer holds none.
    /// </summary>
    public static void FreeSlot(ref DynamicBuffer<Reserved> reservedBuf, Entity customer)
    {
        for (int i = 0; i < reservedBuf.Length; ++i)
        {
            var reserved = reservedBuf[i];
            if (reservedBuf[i].Customer == customer)
            {
                reserved.Customer = Entity.Null;
                reserved.CustomerReady = false;
                reservedBuf[i] = reserved;
                return;
            }
        }
    }
}

[UpdateInGroup(typeof(EquipmentSystemGroup))]
public class OperateSalesBooth : SystemBase
{
    private EquipmentCommandBufferSystem _ecbSystem;
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _ecbSystem = World.GetExistingSystem<EquipmentCommandBufferSystem>();
        // _query is filled by WithStoreEntityQueryInField in OnUpdate, so updates run only while
        // booths matching that ForEach exist.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = _ecbSystem.CreateCommandBuffer();
        // Unity.Mathematics.Random rejects a zero seed, so the seed is drawn from 1 upward.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        Entities
            .WithAll<Equipment.NeedsOperator>()
            .WithNone<PlannedForConstruction, UnderConstruction, RoomContent.Removed>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity entity, ref SalesBooth booth, in DynamicBuffer<SalesBooth.Reserved> reserved, in Equipment.HasOperator hasOperator) =>
        {
            // A slot counts only if it holds a customer flagged ready.
            int numCustomers = 0;
            for (int i = 0; i < reserved.Length; ++i)
            {
                if (CustomerReady(reserved, i))
                {
                    ++numCustomers;
                }
            }
            if (numCustomers != booth.NumCustomers)
            {
                Entity worker = hasOperator.Worker;
                // A drop in ready customers, for example from 2 to 1, ends the operator's active
                // work block.
                if (numCustomers < booth.NumCustomers)
                {
                    // block finished
                    GameEvent.Create<Equipment.WorkBlockFinishedEvent>(ecb, new Equipment.WorkBlockFinishedEvent()
                    {
                        MachineEntity = entity,
                        IsActiveBlock = true
                    }, false);
                }

                var flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.DisableSortingGroup;
                // The worker animation follows which slots are ready: slot 0 alone plays Speech 4
                // or 5, slot 1 alone plays Speech 2 or 3, and both play Speech 1 while storing 0
                // or 1 in AnimationIndex.
                if (!CustomerReady(reserved, 0) && !CustomerReady(reserved, 1))
                {
                    // idle
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = worker,
                        Flags = flags,
                        Animation = "Sales Booth Worker Idle"
                    }, true);
                }
                else if (CustomerReady(reserved, 0) && CustomerReady(reserved, 1))
                {
                    // both face
                    booth.AnimationIndex = random.NextInt(0, 2);
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = worker,
                        Flags = flags,
                        Animation = "Sales Booth Worker Speech 1"
                    }, true);
                }
                else if (CustomerReady(reserved, 0))
                {
                    // back to 1st customer
                    booth.AnimationIndex = random.NextInt(4, 6);
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = worker,
                        Flags = flags,
                        Animation = $"Sales Booth Worker Speech {booth.AnimationIndex}"
                    }, true);
                }
                else if (CustomerReady(reserved, 1))
                {
                    // back to 2nd customer
                    booth.AnimationIndex = random.NextInt(2, 4);
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = worker,
                        Flags = flags,
                        Animation = $"Sales Booth Worker Speech {booth.AnimationIndex}"
                    }, true);
                }

                // The booth itself switches to an off animation when nobody is ready and to on
                // otherwise.
                if (numCustomers == 0)
                {
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = entity,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Off*"
                    }, true);
                }
                else 
                {
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange()
                    {
                        Entity = entity,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "On"
                    }, true);
                }
            }
            // Stored on every pass so the next update compares against this count.
            booth.NumCustomers = numCustomers;
        }).Schedule();

        // Makes the command buffer system wait for the scheduled job before playing back its
        // events.
        _ecbSystem.AddJobHandleForProducer(Dependency);
    }

    /// <summary>
    /// An empty slot is never ready, whatever its flag holds.
    /// </summary>
    private static bool CustomerReady(in DynamicBuffer<SalesBooth.Reserved> reserved, int slot)
    {
        if (reserved[slot].Customer != Entity.Null)
        {
            return reserved[slot].CustomerReady;
        }
        return false;
    }
}
