/*
 * Turns changes in each machine's EquipmentStatus into UI notifications once per frame, before
 * NotificationSystem runs. OnUpdate walks every EquipmentStatus entity that is neither planned nor
 * under construction, on the main thread. For each one, the per-entity body decides whether the
 * pending status should take effect, removes the machine's previous notification through a
 * NotificationEvent, and calls MakeNotification for the new status. MakeNotification reads room,
 * prefab and skill data from the machine and fills a content entity with text keys and
 * placeholders chosen by the status. It then registers a permanent notification whose id is drawn
 * from GameState.SerialNumber. Every structural change goes through one command buffer, which is
 * played back after the walk ends.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;
using CodeGeneratedJobForEach = Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(UIUpdateGroup))]
[UpdateBefore(typeof(NotificationSystem))]
public partial class UpdateEquipmentStatusNotifications : SystemBase
{
    /// <summary>
    /// Selects entities that have EquipmentStatus and have neither PlannedForConstruction nor
    /// UnderConstruction, so planned or unfinished buildings never raise notifications.
    /// </summary>
    private EntityQuery entityQuery1;
    /// <summary>
    /// Wraps the per-entity pass in OnUpdate so that it shows as its own sample in the profiler.
    /// </summary>
    private ProfilerMarker ProfilerMarker_Lambda0;

    protected override void OnCreate()
    {
        // The system skips OnUpdate until a GameInitialized singleton exists, so the singleton
        // reads of GameTime and GameState below can assume the world is set up.
        RequireSingletonForUpdate<GameInitialized>();
    }

    /// <summary>
    /// Builds one notification for a machine's current status and returns its user id, which the
    /// caller stores in status.NotificationId so that it can remove the notification later. The
    /// machine must have EntityPrefab and RoomContent, and the referenced room must have Room,
    /// because these are read with GetComponent without a check.
    /// </summary>
    private int MakeNotification(EntityCommandBuffer ecb, Entity machineEntity, EquipmentStatus status)
    {
        var roomContentType = RoomContentType.None;
        // The first match wins, so a machine that has both LaboratoryKit and Machine counts as
        // Alchemy. A machine with none of the four components stays None, which GetProcessName
        // treats like Equipment.
        if (HasComponent<LaboratoryKit>(machineEntity))
            roomContentType = RoomContentType.Alchemy;
        else if (HasComponent<MarketingDesk>(machineEntity))
            roomContentType = RoomContentType.Marketing;
        else if (HasComponent<Shop.CashRegister>(machineEntity))
            roomContentType = RoomContentType.Shop;
        else if (HasComponent<Equipment.Machine>(machineEntity))
            roomContentType = RoomContentType.Equipment;

        var nodeEntityPrefab = GetComponent<EntityPrefab>(machineEntity);

        // Zero means the machine has no PrefabInstanceId, and the item key then carries no number
        // suffix.
        var id = 0;
        
        if (HasComponent<PrefabInstanceId>(machineEntity))
            id = GetComponent<PrefabInstanceId>(machineEntity).Id;

        // Without a RequiredSkill component these defaults stay in place. The WorkerSkillTooLow
        // and NoOperatorFound texts then show rank Novice and the Greaser title.
        var requiredWorkerSkill = 0;
        var requiredWorkerSkillType = Worker.SkillType.Greasing;

        if (HasComponent<Equipment.RequiredSkill>(machineEntity))
        {
            var requiredSkill = GetComponent<Equipment.RequiredSkill>(machineEntity);
            requiredWorkerSkillType = requiredSkill.Skill;
            requiredWorkerSkill = requiredSkill.MinimumLevel;
        }

        var roomEntity = GetComponent<RoomContent>(machineEntity).Room;
        var room = GetComponent<Room>(roomEntity);

        var roomName = RoomManager.GetRoomName(room.Type);
        
        // When the room type has no name, the name key of the room's base style is used instead.
        if (roomName.IsEmpty)
            roomName = GameManager.RoomManager.GetRoomStyle(room.BaseStyleId.ToString()).nameKey;
        
        int roomId = 0;
        
        if (HasComponent<PrefabInstanceId>(roomEntity))
            roomId = GetComponent<PrefabInstanceId>(roomEntity).Id;
        
        // The triple braces produce literal braces around the name key, so a room name key N with
        // id 3 gives "{N} 3", and id 0 gives "{N}".
        var roomKey = roomId != 0
            ? $"{{{roomName}}} {roomId}"
            : $"{{{roomName}}}";

        // Forms the localisation path of the machine's name from its prefab name. itemKey then
        // wraps it in braces the same way as roomKey.
        var nodeName = $"{nodeEntityPrefab.PrefabName}/Name";
        
        var itemKey = id != 0
            ? $"{{{nodeName}}} {id}"
            : $"{{{nodeName}}}";
        
        // The content entity is created through the command buffer, so it only becomes a real
        // entity at playback. All the buffer appends below target this deferred entity.
        var contentEntity = NotificationSystem.CreateContentEntity(ecb);

        // Reads GameState through the read-only query, advances SerialNumber on the copy, and
        // writes the copy back through the read-write query. Without the write-back every
        // notification would receive the same id.
        var gameState = __Singleton_GameState_53_00_EntityQuery.GetSingleton<GameState>();
        var userId = gameState.SerialNumber++;
        __Singleton_GameState_54_00_EntityQuery.SetSingleton(gameState);

        var tooltipIndex = 0;
        var priority = NotificationPriority.Normal;
        FixedString128 processName = default;

        // Each branch below chooses the text entries, the placeholders, the priority and whether a
        // process name is shown. The ecb append order sets the order of the text entries.
        var status1 = status.Status;

        if (status1 == EquipmentStatusType.OperatorsBusy)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/ProcessStalled" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/WorkersBusy" });
            tooltipIndex = 1;

            processName = GetProcessName(roomContentType);

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Facility",
                Value = roomKey
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Node",
                Value = itemKey,
                LinkedEntity = machineEntity
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Workers",
                Value = "{Plural/worker/1}"
            });

            // The rank and worker-type lines are only added when the machine has a real skill
            // requirement. A requirement of 0 leaves just the busy-workers text.
            if (requiredWorkerSkill > 0)
            {
                ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Equipment/WorkerRequirement" });

                ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
                {
                    Key = "Rank",
                    Value = GetWorkerRank(requiredWorkerSkill)
                });

                ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
                {
                    Key = "WorkerType",
                    Value = GetWorkerTitle(requiredWorkerSkillType)
                });
            }

            // OperatorsBusy is the only status that uses Important priority. OutputBlocked keeps
            // Normal, and the other statuses use High.
            priority = NotificationPriority.Important;
        }
        else if (status1 == EquipmentStatusType.WorkerSkillTooLow)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/ProcessStalled" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/NoQualifiedWorker" });
            tooltipIndex = 1;

            processName = GetProcessName(roomContentType);

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Facility",
                Value = roomKey
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Node",
                Value = itemKey,
                LinkedEntity = machineEntity
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Rank",
                Value = GetWorkerRank(requiredWorkerSkill)
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Worker",
                Value = GetWorkerTitle(requiredWorkerSkillType)
            });

            priority = NotificationPriority.High;
        }
        else if (status1 == EquipmentStatusType.IngredientMissing)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/ProcessStalled" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/IngredientNeeded" });
            tooltipIndex = 1;

            processName = GetProcessName(roomContentType);

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Facility",
                Value = roomKey
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Node",
                Value = itemKey,
                LinkedEntity = machineEntity
            });

            // itemNames lists every missing item, while missingProcesses maps processor prefab ids
            // to their name keys. Keying by prefab id means two items that need the same processor
            // list it only once.
            var itemNames = new System.Collections.Generic.List<string>();
            var missingProcesses = new System.Collections.Generic.Dictionary<System.Guid, string>();
            foreach (var item in status.Items)
            {
                itemNames.Add(item.GetDescription(true));
                // Items that need no process are still named in the list; only the search for
                // absent processors is skipped for them.
                if (item.Processes.Value == 0)
                    continue;

                var bitField = FindMissingProcesses(item);
                
                if (bitField.Value == 0)
                        continue;
                
                // Bit index i is matched with the i-th value that Enum.GetValues returns for
                // IngredientProcessResult, and index 0 is never checked. For each item, only the
                // first missing process that has a processor is recorded, because both paths below
                // break out of the loop.
                var processResults = (IngredientProcessResult[])System.Enum.GetValues(typeof(IngredientProcessResult));
                for (var index = 1; index < processResults.Length; index++)
                {                
                    if (!bitField.IsSet(index))            
                        continue;
                
                    var entityForProcessor = Equipment.FindProcessor(Database.GetIngredientGroup(item.ItemId), processResults[index]);
                    
                    // A process with no processor found for the item's ingredient group is not
                    // reported, and the loop moves on to the next set bit.
                    if (entityForProcessor == Entity.Null)
                        continue;
                    
                    var prefabForProcessor = GetComponent<EntityPrefab>(entityForProcessor);

                    if (missingProcesses.ContainsKey(prefabForProcessor.Id))
                        break;
                    
                    missingProcesses.Add(prefabForProcessor.Id, $"{{{prefabForProcessor.PrefabName}/Name}}");
                    break;
                }
            }

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "item",
                Value = string.Join(", ", itemNames)
            });

            // The equipment-missing line only appears when at least one processor was found for a
            // missing process. Otherwise the notification names only the items.
            if (missingProcesses.Count > 0)
            {
                ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/EquipmentMissing" });

                ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
                {
                    Key = "Equipment",
                    Value = string.Join(", ", missingProcesses.Values)
                });
            }

            priority = NotificationPriority.High;
        }
        else if (status1 == EquipmentStatusType.CabinetOutOfPotions)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/PotionRunOut" });

            // Uses status.Item, which the per-entity body clears after each notification. The
            // potion name is therefore only valid for the status that was set together with that
            // item.
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "PotionName",
                Value = status.Item.GetDescription(false)
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Cabinet",
                Value = itemKey,
                LinkedEntity = machineEntity
            });

            priority = NotificationPriority.High;
        }
        else if (status1 == EquipmentStatusType.None)
        {
        }
        else if (status1 == EquipmentStatusType.NoOperatorFound)
        {
            tooltipIndex = 1;

            // This branch places the equipment placeholder in the first text entry and appends the
            // localised colon to the machine key, so the text reads as the machine name followed
            // by a colon.
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "{Equipment}" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/WorkerSkillTooLow" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/RequiredWorkerSkill" });

            var colon = Localize.GetColon();
            var nodeText = $"{itemKey}{colon}";

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Equipment",
                Value = nodeText,
                LinkedEntity = machineEntity
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Rank",
                Value = GetWorkerRank(requiredWorkerSkill)
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Worker",
                Value = GetWorkerTitle(requiredWorkerSkillType)
            });

            priority = NotificationPriority.High;
        }
        else if (status1 == EquipmentStatusType.OutputBlocked)
        {
            tooltipIndex = 1;

            processName = GetProcessName(roomContentType);

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/ProcessStalled" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/OutputFull" });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Facility",
                Value = roomKey
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Node",
                Value = itemKey,
                LinkedEntity = machineEntity
            });
        }
        else if (status1 == EquipmentStatusType.NoOperatorsAssigned)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/ProcessStalled" });
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry { TextKey = "Notification/NoAssignedWorkers" });
            tooltipIndex = 1;

            processName = GetProcessName(roomContentType);

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Facility",
                Value = roomKey
            });

            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Node",
                Value = itemKey,
                LinkedEntity = machineEntity
            });

            priority = NotificationPriority.High;
        }

        // Only the branches that set processName get a Process placeholder. These are
        // OperatorsBusy, WorkerSkillTooLow, IngredientMissing, OutputBlocked and
        // NoOperatorsAssigned.
        if (!processName.IsEmpty)
        {
            ecb.AppendToBuffer(contentEntity, new NotificationTextEntry.Placeholder
            {
                Key = "Process",
                Value = $"{{{processName}}}"
            });
        }

        // IsPermanent means the notification stays until removed. Removal happens in the
        // per-entity body, through a NotificationEvent that carries this same UserId.
        var notification = new Notification
        {
            TooltipStartIndex = tooltipIndex,
            IsPermanent = true,
            Priority = priority,
            UserId = userId,
            ContentList = contentEntity
        };
        
        NotificationSystem.AddMultiNotification(ecb, ref notification);

        return userId;
    }

    private FixedString128 GetProcessName(RoomContentType type)
    {
        // Equipment and None both fall into the default branch and map to the production process
        // key.
        return type switch
        {
            RoomContentType.Alchemy => "Notification/Process/Research",
            RoomContentType.Marketing => "Notification/Process/MarketingAction",
            RoomContentType.Shop => "Notification/Process/CustomerQueue",
            _ => "Notification/Process/Production"
        };
    }
    
    private FixedString128 GetWorkerRank(int requiredSkill)
    {
        // Any level from 5 up maps to GrandMaster. Levels 1, 0 and below all fall through to
        // Novice, so a requirement of 3 gives "{Worker/Veteran}" and a requirement of 1 gives
        // "{Worker/Novice}".
        if (requiredSkill >= 5)
            return "{Worker/GrandMaster}";

        if (requiredSkill == 4)
            return "{Worker/Master}";

        if (requiredSkill == 3)
            return "{Worker/Veteran}";

        if (requiredSkill == 2)
            return "{Worker/Adept}";

        return "{Worker/Novice}";
    }
    
    private FixedString128 GetWorkerTitle(Worker.SkillType type)
    {
        switch (type)
        {
            case Worker.SkillType.Alchemy:
                return "{Worker/Alchemist}";
            case Worker.SkillType.Sales:
                return "{Worker/Clerk}";
            case Worker.SkillType.Machinery:
                return "{Worker/Operator}";
            case Worker.SkillType.Greasing:
                return "{Worker/Greaser}";
            case Worker.SkillType.Administration:
                return "{Worker/Manager}";
            case Worker.SkillType.Gardening:
                return "{Worker/Gardener}";
            // Skill types without a case get the generic worker plural key instead of a title.
            default:
                return "{Plural/worker/0}";
        }
    }

    /// <summary>
    /// Returns the item's required-process bits with every process cleared that some processor
    /// machine can perform. A remaining set bit is a required process that no machine in the
    /// query's set of machines provides.
    /// </summary>
    private BitField32 FindMissingProcesses(InventoryUnit item)
    {
        // The machines are read from the query that CycleProductionOrder holds in the default
        // world, not from this system's world. That system must exist there.
        var entityQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().machineQuery;
        var bitfield = item.Processes;
        // The Temp array is freed right after the scan, so no allocation outlives the call.
        var machines = entityQuery.ToComponentDataArray<Equipment.Machine>(Allocator.Temp);
        foreach (var machine in machines)
        {
            if (machine.IsProcessor)
                bitfield.SetBits((int)machine.Process, false);
        }

        machines.Dispose();

        return bitfield;
    }

    /// <summary>
    /// Builds the entity query, the run delegate, the profiler marker and the three singleton
    /// queries. OnUpdate and MakeNotification depend on all of them, so they must exist before the
    /// first update.
    /// </summary>
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        entityQuery1 = __query_1880400147_0(this);
        UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0.RunWithoutJobSystem);
        ProfilerMarker_Lambda0 = new ProfilerMarker("OnUpdate_LambdaJob0");
        __Singleton_GameTime_52_00_EntityQuery = GetEntityQuery(ComponentType.ReadOnly<GameTime>());
        __Singleton_GameState_53_00_EntityQuery = GetEntityQuery(ComponentType.ReadOnly<GameState>());
        // GameState has two queries: one used for the read in MakeNotification and a read-write
        // one used for the write-back.
        __Singleton_GameState_54_00_EntityQuery = GetEntityQuery(ComponentType.ReadWrite<GameState>());
    }

    /// <summary>
    /// Runs the per-entity body synchronously on the main thread. This matters because
    /// MakeNotification calls HasComponent, GetComponent and SetSingleton on the system itself.
    /// </summary>
    protected override void OnUpdate()
    {
        // The command buffer uses TempJob memory and is disposed at the end of this method. The
        // context carries the frame's game time, the buffer and the system into the job.
        var context = new UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0_Context
        {
            __gameTime = __Singleton_GameTime_52_00_EntityQuery.GetSingleton<GameTime>(),
            __ecb = new EntityCommandBuffer(Allocator.TempJob),
            __operatorMissing = false,
            __self = this
        };

        using (ProfilerMarker_Lambda0.Auto())
        {
            var job = new UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0();
            job.ScheduleTimeInitialize(this, ref context);
            // Completes pending jobs that touch these components before reading and writing
            // EquipmentStatus directly on this thread.
            CompleteDependency();
            object jobData = job;
            // The job is boxed into jobData, so the changes the body makes to its fields land on
            // the boxed copy. They are then copied back into the context.
            UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0.s_RunWithoutJobSystemDelegateFieldNoBurst(entityQuery1, jobData);
            ((UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0)jobData).WriteToDisplayClass(ref context);
        }

        // Playback runs after the walk, so entity creation and events never change chunks while
        // they are being iterated.
        context.__ecb.Playback(EntityManager);
        context.__ecb.Dispose();
    }
    /// <summary>
    /// Builds the query described on entityQuery1. The excluded components are listed only to
    /// filter entities and are not accessed.
    /// </summary>
    public static EntityQuery __query_1880400147_0(Unity.Entities.ComponentSystemBase componentSystem)
    {
        EntityQueryDesc[] queryDescs = new EntityQueryDesc[1];
        queryDescs[0] = new EntityQueryDesc()
        {
            All = new ComponentType[]{ComponentType.ReadWrite<EquipmentStatus>()},
            None = new ComponentType[]{ComponentType.ReadWrite<PlannedForConstruction>(), ComponentType.ReadWrite<UnderConstruction>()}
        };
        return componentSystem.GetEntityQuery(queryDescs);
    }
    struct UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0_Context
    {
        public GameTime __gameTime;
        public EntityCommandBuffer __ecb;
        public bool __operatorMissing;
        public UpdateEquipmentStatusNotifications __self;
        /// <summary>
        /// The context's copy of the body only throws. The per-entity work is done by the job
        /// struct's method of the same name.
        /// </summary>
        void OriginalLambdaBody(Entity machineEntity, ref EquipmentStatus status)
        {
            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [Unity.Entities.DOTSCompilerGenerated]
    partial struct UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0 : Unity.Entities.IJobChunk
    {
        public GameTime __gameTime;
        public EntityCommandBuffer __ecb;
        /// <summary>
        /// Set per entity to whether the newly applied status is NoOperatorFound. Each entity
        /// overwrites it, so only the value from the last entity processed is carried back.
        /// </summary>
        public bool __operatorMissing;
        public UpdateEquipmentStatusNotifications __self;
        private LambdaParameterValueProviders __lambdaParameterValueProviders;
        /// <summary>
        /// Points at the per-chunk accessors prepared in Execute.
        /// </summary>
        [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestriction] unsafe LambdaParameterValueProviders.Runtimes* __runtimes;

        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        void OriginalLambdaBody(Entity machineEntity, ref EquipmentStatus status)
        {
            // A forced update with TriggerTime 0 always goes through, even when the status is
            // unchanged. Otherwise the body returns when the waiting status equals the current
            // one, or when a nonzero TriggerTime is still ahead. For example, a TriggerTime of 12
            // at a game time of 10 returns.
            if (!status.ForceNotificationUpdate || status.TriggerTime != 0f)
            {
                if (status.WaitingStatus == status.Status || (status.TriggerTime != 0f && status.TriggerTime > __gameTime.Time))
                    return;
            }

            status.ForceNotificationUpdate = false;

            // Zero means no notification is active, so a removal event is only sent for a real id.
            if (status.NotificationId != 0)
            {
                GameEvent.Create<NotificationEvent>(__ecb, new NotificationEvent
                {
                    RemoveNotification = true,
                    UserId = status.NotificationId
                }, true);

                status.NotificationId = 0;
            }

            // Applies the pending status. From here on, status.Status is what gets passed to
            // MakeNotification.
            status.Status = status.WaitingStatus;
            __operatorMissing = status.Status == EquipmentStatusType.NoOperatorFound;

            // None and AllClear only clear the old notification and create no new one, so
            // NotificationId stays 0 for them.
            if (status.Status != EquipmentStatusType.None && status.Status != EquipmentStatusType.AllClear)
            {
                status.NotificationId = __self.MakeNotification(__ecb, machineEntity, status);
            }

            // Records when the status took effect and resets the trigger and the item, so the next
            // change starts from a clean state.
            status.Timestamp = __gameTime.Time;
            status.TriggerTime = 0f;
            status.Item = default;
        }

        /// <summary>
        /// Copies the captured values from the context into the job before it runs.
        /// </summary>
        public void ReadFromDisplayClass(ref UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0_Context displayClass)
        {
            this.__gameTime = displayClass.__gameTime;
            this.__ecb = displayClass.__ecb;
            this.__operatorMissing = displayClass.__operatorMissing;
            this.__self = displayClass.__self;
        }

        /// <summary>
        /// Copies the job's fields back into the context after the run.
        /// </summary>
        public void WriteToDisplayClass(ref UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0_Context displayClass)
        {
            displayClass.__gameTime = this.__gameTime;
            displayClass.__ecb = this.__ecb;
            displayClass.__operatorMissing = this.__operatorMissing;
            displayClass.__self = this.__self;
        }
        private void IterateEntities(ref Unity.Entities.ArchetypeChunk chunk, ref LambdaParameterValueProviders.Runtimes runtimes)
        {
            int count = chunk.Count;
            // Status is passed by ref into the chunk's component data, so changes made by the body
            // are stored on the entity.
            for (int i = 0; i < count; i++)
            {
                this.OriginalLambdaBody(runtimes.runtime_machineEntity.For(i), ref runtimes.runtime_status.For(i));
            }
        }

        public void ScheduleTimeInitialize(UpdateEquipmentStatusNotifications componentSystem, ref UpdateEquipmentStatusNotifications_OnUpdate_LambdaJob0_Context displayClass)
        {
            this.__lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            this.ReadFromDisplayClass(ref displayClass);
        }

        public void Execute(Unity.Entities.ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            // Binds the entity and EquipmentStatus accessors to this chunk, then runs the body
            // once for each entity in it.
            var runtimes = this.__lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, firstEntityIndex, chunk.Count);
            this.IterateEntities(ref chunk, ref runtimes);
        }

        // Runs on the boxed job itself, so that what the lambda sets reaches WriteToDisplayClass.
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            // firstEntityIndex accumulates chunk sizes. With chunks of 10 and 4 entities, the
            // second chunk starts at index 10.
            int chunkIndex = 0, firstEntityIndex = 0;
            foreach (var chunk in query.CreateArchetypeChunkArray(Allocator.Temp))
            {
                ((Unity.Entities.IJobChunk)jobData).Execute(chunk, chunkIndex++, firstEntityIndex);
                firstEntityIndex += chunk.Count;
            }
        }
        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity forParameter_machineEntity;
            Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<EquipmentStatus> forParameter_status;
            public void ScheduleTimeInitialize(UpdateEquipmentStatusNotifications componentSystem)
            {
                // The entity parameter is bound read-only and the status parameter read-write,
                // matching the fact that the body only writes EquipmentStatus.
                forParameter_machineEntity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_status.ScheduleTimeInitialize(componentSystem, false);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref Unity.Entities.ArchetypeChunk chunk, int firstEntityInQueryIndex, int entityCount)
            {
                Runtimes runtimes = default;
                // Binds both accessors to the given chunk. The returned Runtimes are only valid
                // while that chunk is being processed.
                runtimes.runtime_machineEntity = forParameter_machineEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_status = forParameter_status.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }
            public struct Runtimes
            {
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_Entity.Runtime runtime_machineEntity;
                public Unity.Entities.CodeGeneratedJobForEach.LambdaParameterValueProvider_IComponentData<EquipmentStatus>.Runtime runtime_status;
            }
        }
    }
    /// <summary>
    /// Query used to read the GameTime singleton in OnUpdate.
    /// </summary>
    [ReadOnly]
    EntityQuery __Singleton_GameTime_52_00_EntityQuery;
    [ReadOnly]
    EntityQuery __Singleton_GameState_53_00_EntityQuery;
    /// <summary>
    /// The read-write GameState query that MakeNotification uses to store the advanced
    /// SerialNumber.
    /// </summary>
    EntityQuery __Singleton_GameState_54_00_EntityQuery;
}
