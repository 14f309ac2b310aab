/*
 * Retires random-event entities in two passes each update. Both passes run synchronously on the
 * main thread against the current GameTime singleton. The first pass visits events not yet in
 * cooldown: once game time passes FinishTime it marks the event finished and tells the quest
 * manager. Once time also passes EndHiddenTime, it queues an InCooldown tag and, for
 * player-finished events, reports to the rivals. The second pass visits cooldown events and queues
 * their destruction once the cooldown has run out, unless Cooldown is negative. Both passes share
 * one command buffer that is played back only after both finish, so an event entering cooldown
 * cannot be destroyed in the same update.
 */
using System.Runtime.InteropServices;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using static Database;
using Unity.Entities.CodeGeneratedJobForEach;

[UpdateInGroup(typeof(UIUpdateGroup))]
[UpdateAfter(typeof(CheckRandomEventTriggers))]
public partial class FinishRandomEvents : SystemBase
{
    /// <summary>
    /// Events still running or hidden after finishing: ActiveRandomEvent present, InCooldown
    /// absent. Read-write so the finish pass can set IsFinished in place.
    /// </summary>
    private EntityQuery _activeEventsQuery;
    private Unity.Profiling.ProfilerMarker _finishEventsMarker;
    /// <summary>
    /// Events whose InCooldown tag has already been played back; these are the only ones the expire
    /// pass can destroy.
    /// </summary>
    private EntityQuery _cooldownEventsQuery;
    private Unity.Profiling.ProfilerMarker _expireEventsMarker;
    /// <summary>
    /// Used only to read the GameTime singleton; GetSingleton throws unless exactly one entity has
    /// GameTime.
    /// </summary>
    [ReadOnly]
    private EntityQuery _SingletonEntityQuery_GameTime_125;

    /// <summary>
    /// Builds both pass queries and profiler markers, and points each job's static run delegate at
    /// its RunWithoutJobSystem; OnUpdate calls through those delegates, so they must be set before
    /// the first update.
    /// </summary>
    protected override unsafe void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
        _activeEventsQuery = CreateActiveEventsQuery(this);
        FinishEventsJob.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(FinishEventsJob.RunWithoutJobSystem);
        _finishEventsMarker = new Unity.Profiling.ProfilerMarker("OnUpdate_LambdaJob0");
        _cooldownEventsQuery = CreateCooldownEventsQuery(this);
        ExpireEventsJob.s_RunWithoutJobSystemDelegateFieldNoBurst = new Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate(ExpireEventsJob.RunWithoutJobSystem);
        _expireEventsMarker = new Unity.Profiling.ProfilerMarker("OnUpdate_LambdaJob1");
        _SingletonEntityQuery_GameTime_125 = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<GameTime>() } });
    }

    protected override void OnUpdate()
    {
        // Game time is sampled once, so both passes compare against the same instant; the command
        // buffer is TempJob-allocated and is disposed at the end of this method.
        var displayClass = new LambdaDisplayClass
        {
            gameTime = _SingletonEntityQuery_GameTime_125.GetSingleton<GameTime>(),
            ecb = new EntityCommandBuffer(Allocator.TempJob)
        };

        using (_finishEventsMarker.Auto())
        {
            var job = new FinishEventsJob();
            // Binds the component accessors to this system and copies gameTime and ecb into the
            // job; without it the job would run with default inputs.
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Runs synchronously over every chunk of the active query, so the managed calls in the
            // job body (Debug.Log, Database, GameManager) execute on the main thread.
            FinishEventsJob.s_RunWithoutJobSystemDelegateFieldNoBurst(_activeEventsQuery, job);
        }

        using (_expireEventsMarker.Auto())
        {
            var job = new ExpireEventsJob();
            job.ScheduleTimeInitialize(this, ref displayClass);
            // Sees the cooldown set as it was before this update, because InCooldown tags queued
            // by the finish pass are still waiting in the buffer.
            ExpireEventsJob.s_RunWithoutJobSystemDelegateFieldNoBurst(_cooldownEventsQuery, job);
        }

        // Structural changes from both passes apply here, after iteration ends, so neither pass
        // changes the chunks it is walking.
        displayClass.ecb.Playback(EntityManager);
        displayClass.ecb.Dispose();
    }

    /// <summary>
    /// Excluding InCooldown means an event leaves the finish pass once its tag is played back, so
    /// the cooldown log, the tag and the rival report each happen once per event.
    /// </summary>
    public static EntityQuery CreateActiveEventsQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[] { ComponentType.ReadWrite<ActiveRandomEvent>() },
            None = new ComponentType[] { ComponentType.ReadWrite<ActiveRandomEvent.InCooldown>() }
        });
    }

    public static EntityQuery CreateCooldownEventsQuery(ComponentSystemBase componentSystem)
    {
        return componentSystem.GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[] { ComponentType.ReadOnly<ActiveRandomEvent.InCooldown>(), ComponentType.ReadWrite<ActiveRandomEvent>() }
        });
    }

    [StructLayout(LayoutKind.Auto)]
    private struct LambdaDisplayClass
    {
        public GameTime gameTime;
        public EntityCommandBuffer ecb;

        internal void FinishLambdaBody(Entity eventEntity, ref ActiveRandomEvent randomEvent) {

            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }

        internal void ExpireLambdaBody(Entity eventEntity, ref ActiveRandomEvent randomEvent) {

            LambdaForEachDescriptionConstructionMethods.ThrowCodeGenInvalidMethodCalledException();
        }
    }

    [DOTSCompilerGenerated]
    private unsafe partial struct FinishEventsJob : IJobChunk
    {
        public GameTime gameTime;
        /// <summary>
        /// Shared with the expire pass: copies of this struct write into the same command buffer
        /// that OnUpdate plays back.
        /// </summary>
        public EntityCommandBuffer ecb;
        /// <summary>
        /// Entity and component accessors, prepared in ScheduleTimeInitialize and turned into
        /// per-chunk runtimes in Execute.
        /// </summary>
        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        /// <summary>
        /// Acts only after FinishTime has passed; an event whose FinishTime is zero or less is
        /// never finished here. Example: with FinishTime 10 and EndHiddenTime 2, the event is
        /// marked finished at time 11, and it also gets InCooldown after time 12.
        /// </summary>
        internal void OriginalLambdaBody(Entity eventEntity, ref ActiveRandomEvent randomEvent)
        {
            if (randomEvent.FinishTime > 0 && gameTime.Time > randomEvent.FinishTime)
            {
                var eventData = Database.GetItem<RandomEvent>(randomEvent.Id);

                // This branch runs on every update until the cooldown tag lands, so IsFinished
                // ensures the quest calls fire only once.
                if (!randomEvent.IsFinished)
                {
                    // Written through the ref into the chunk's ActiveRandomEvent, so the flag
                    // persists across updates.
                    randomEvent.IsFinished = true;

                    Debug.Log("Event " + eventData.EventName + " finished");

                    GameManager.QuestManager.RemoveEventReminder(randomEvent.Id);
                    GameManager.QuestManager.EndEventQuests(randomEvent.Id);
                }

                // The finished event stays around for EndHiddenTime before its cooldown starts.
                if (gameTime.Time > randomEvent.FinishTime + randomEvent.EndHiddenTime)
                {
                    Debug.Log("Event " + eventData.EventName + " in cooldown");
                    // Queued, not immediate: the entity keeps matching the active query until
                    // playback at the end of OnUpdate.
                    ecb.AddComponent<ActiveRandomEvent.InCooldown>(eventEntity);
                    
                    // Only player-finished events are reported to the rivals, stamped with the
                    // current game time.
                    if (randomEvent.FinishedByPlayer)
                    {
                        GameManager.Rivals.AddEvent(new AIEvent
                        {
                            Time = gameTime.Time,
                            PlayerId = 0,
                            Type = AIEventType.RandomEventCompleted,
                            
                            Name = eventData.Name
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Called from ScheduleTimeInitialize to pull the per-update inputs into the job.
        /// </summary>
        public void ReadFromDisplayClass(ref LambdaDisplayClass displayClass) {
            gameTime = displayClass.gameTime;
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref LambdaDisplayClass displayClass) {
            displayClass.gameTime = gameTime;
            displayClass.ecb = ecb;
        }

        /// <summary>
        /// Calls the body once per entity in the chunk, passing the entity and a ref to its
        /// ActiveRandomEvent so that writes land in chunk memory.
        /// </summary>
        void IterateEntities(ref ArchetypeChunk chunk, ref LambdaParameterValueProviders.Runtimes runtimes) {
            int chunkEntityCount = chunk.Count;
            
            for (int entityIndex = 0; entityIndex < chunkEntityCount; ++entityIndex)
            {
                OriginalLambdaBody(runtimes.runtime_eventEntity.For(entityIndex), ref runtimes.runtime_randomEvent.For(entityIndex));
            }
        }

        /// <summary>
        /// Must run before the job runs: it prepares the accessors (entity read-only, component
        /// read-write) and then loads gameTime and ecb.
        /// </summary>
        public void ScheduleTimeInitialize(FinishRandomEvents componentSystem, ref LambdaDisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            ReadFromDisplayClass(ref displayClass);
        }

        /// <summary>
        /// Invoked once per matching chunk: it builds this chunk's accessors and walks its
        /// entities.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Target of the static delegate: it unboxes the job and runs it synchronously over the
        /// query.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((FinishEventsJob)jobData).Run(query);
        }

        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            LambdaParameterValueProvider_Entity forParameter_eventEntity;
            LambdaParameterValueProvider_IComponentData<ActiveRandomEvent> forParameter_randomEvent;

            public void ScheduleTimeInitialize(FinishRandomEvents componentSystem) {
                // The boolean requests read-only access: true for the entity and false for the
                // component that the body modifies.
                forParameter_eventEntity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_randomEvent.ScheduleTimeInitialize(componentSystem, false);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int runtimeMethodIndex, int unfilteredEntityCount) {
                Runtimes runtimes = new Runtimes();
                runtimes.runtime_eventEntity = forParameter_eventEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_randomEvent = forParameter_randomEvent.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }

            public struct Runtimes
            {
                public LambdaParameterValueProvider_Entity.Runtime runtime_eventEntity;
                public LambdaParameterValueProvider_IComponentData<ActiveRandomEvent>.Runtime runtime_randomEvent;
            }
        }
    }

    [DOTSCompilerGenerated]
    private unsafe partial struct ExpireEventsJob : IJobChunk
    {
        public GameTime gameTime;
        public EntityCommandBuffer ecb;
        private LambdaParameterValueProviders _lambdaParameterValueProviders;
        [NativeDisableUnsafePtrRestriction]
        private unsafe LambdaParameterValueProviders.Runtimes* _runtimes;
        internal static Unity.Entities.InternalCompilerInterface.JobChunkRunWithoutJobSystemDelegate s_RunWithoutJobSystemDelegateFieldNoBurst;

        /// <summary>
        /// A negative Cooldown means the event is never destroyed here and stays in cooldown
        /// indefinitely. Example: with FinishTime 10, EndHiddenTime 2 and Cooldown 5, the entity is
        /// destroyed on the first update after time 17.
        /// </summary>
        internal void OriginalLambdaBody(Entity eventEntity, ref ActiveRandomEvent randomEvent)
        {
            if (randomEvent.Cooldown < 0)
                return;
            
            if (gameTime.Time > randomEvent.FinishTime + randomEvent.EndHiddenTime + randomEvent.Cooldown)
            {
                var eventData = Database.GetItem<RandomEvent>(randomEvent.Id);
                
                Debug.Log("Event " + eventData.EventName + " expired");

                // Once played back, the entity no longer appears in the active ids that
                // SpawnRandomEvents collects from ActiveRandomEvent entities, so the event may
                // spawn again.
                ecb.DestroyEntity(eventEntity);
            }
        }

        public void ReadFromDisplayClass(ref LambdaDisplayClass displayClass) {
            gameTime = displayClass.gameTime;
            ecb = displayClass.ecb;
        }

        public void WriteToDisplayClass(ref LambdaDisplayClass displayClass) {
            displayClass.gameTime = gameTime;
            displayClass.ecb = ecb;
        }

        void IterateEntities(ref ArchetypeChunk chunk, ref LambdaParameterValueProviders.Runtimes runtimes) {
            int chunkEntityCount = chunk.Count;
            
            for (int entityIndex = 0; entityIndex < chunkEntityCount; ++entityIndex)
            {
                OriginalLambdaBody(runtimes.runtime_eventEntity.For(entityIndex), ref runtimes.runtime_randomEvent.For(entityIndex));
            }
        }

        public void ScheduleTimeInitialize(FinishRandomEvents componentSystem, ref LambdaDisplayClass displayClass)
        {
            _lambdaParameterValueProviders.ScheduleTimeInitialize(componentSystem);
            // Same order as the finish pass: accessors first, then gameTime and ecb.
            ReadFromDisplayClass(ref displayClass);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
        {
            var runtimes = _lambdaParameterValueProviders.PrepareToExecuteOnEntitiesInMethod(ref chunk, chunkIndex, chunk.Count);
            IterateEntities(ref chunk, ref runtimes);
        }

        /// <summary>
        /// Target of the expire pass delegate: it unboxes the job and runs it synchronously over
        /// the cooldown query.
        /// </summary>
        public static void RunWithoutJobSystem(EntityQuery query, object jobData)
        {
            ((ExpireEventsJob)jobData).Run(query);
        }

        private struct LambdaParameterValueProviders
        {
            [ReadOnly]
            LambdaParameterValueProvider_Entity forParameter_eventEntity;
            LambdaParameterValueProvider_IComponentData<ActiveRandomEvent> forParameter_randomEvent;

            public void ScheduleTimeInitialize(FinishRandomEvents componentSystem) {
                forParameter_eventEntity.ScheduleTimeInitialize(componentSystem, true);
                forParameter_randomEvent.ScheduleTimeInitialize(componentSystem, false);
            }

            public Runtimes PrepareToExecuteOnEntitiesInMethod(ref ArchetypeChunk chunk, int runtimeMethodIndex, int unfilteredEntityCount) {
                Runtimes runtimes = new Runtimes();
                runtimes.runtime_eventEntity = forParameter_eventEntity.PrepareToExecuteOnEntitiesIn(ref chunk);
                runtimes.runtime_randomEvent = forParameter_randomEvent.PrepareToExecuteOnEntitiesIn(ref chunk);
                return runtimes;
            }

            public struct Runtimes
            {
                public LambdaParameterValueProvider_Entity.Runtime runtime_eventEntity;
                public LambdaParameterValueProvider_IComponentData<ActiveRandomEvent>.Runtime runtime_randomEvent;
            }
        }
    }
}
