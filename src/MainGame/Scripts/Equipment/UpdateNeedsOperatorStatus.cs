/*
 * Keeps the Equipment.NeedsOperator tag in step with the processing block that each operating
 * multi-phase equipment is on. Each update, one pass tags untagged equipment whose current block
 * needs a worker, stamping it with the game time and task priority. A second pass untags tagged
 * equipment whose current block no longer needs one. Both passes queue their structural changes in
 * one command buffer, which is played back only after both loops, so the entity arrays are never
 * changed while being walked. Equipment that is waiting for input, planned for construction or
 * under construction is left alone.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateBefore(typeof(UpdateMultiPhaseTasks))]
public partial class UpdateNeedsOperatorStatus : SystemBase
{
	EntityQuery requestingShutdownQuery;
	Unity.Profiling.ProfilerMarker requestShutdownMarker;
	EntityQuery releasingShutdownQuery;
	Unity.Profiling.ProfilerMarker releaseShutdownMarker;
	/// <summary>
	/// Read each update only to fetch the GameTime singleton that timestamps new requests.
	/// </summary>
	[Unity.Collections.ReadOnly]
	EntityQuery _SingletonEntityQuery_GameTime_161;

	/// <summary>
	/// Builds the two queries and their profiler markers once, before the first OnUpdate.
	/// </summary>
	protected override void OnCreateForCompiler()
	{
		base.OnCreateForCompiler();

		requestingShutdownQuery = GetEntityQueryToRequestShutdown(this);
		requestShutdownMarker = new Unity.Profiling.ProfilerMarker("Request_MultiPhase_Operator");

		releasingShutdownQuery = GetEntityQueryToReleaseShutdown(this);
		releaseShutdownMarker = new Unity.Profiling.ProfilerMarker("Free_MultiPhase_Operator");

		_SingletonEntityQuery_GameTime_161 = base.GetEntityQuery(ComponentType.ReadOnly<GameTime>());
	}

	protected override void OnUpdate()
	{
		var time = _SingletonEntityQuery_GameTime_161.GetSingleton<GameTime>().Time;
		// Read-only lookup, shared by both passes, because neither pass edits the block buffers.
		var blocksFromEntity = GetBufferFromEntity<Equipment.ProcessingBlock>(true);
		// Temp allocation is enough because the buffer is played back and disposed before OnUpdate
		// returns.
		var ecb = new EntityCommandBuffer(Allocator.Temp);

		// Operating equipment whose current work block needs a worker asks for an operator
		using (requestShutdownMarker.Auto())
		{
			var entities = requestingShutdownQuery.ToEntityArray(Allocator.Temp);
			foreach (var entity in entities)
			{
				var equipment = GetComponent<MultiPhaseEquipment>(entity);
				if (CurrentBlockNeedsOperator(blocksFromEntity, entity, equipment))
				{
					ecb.AddComponent(entity, new Equipment.NeedsOperator
					{
						Timestamp = time,
						Priority = equipment.TaskPriority
					});
				}
			}
			entities.Dispose();
		}

		// Equipment whose current work block runs on its own frees its operator
		using (releaseShutdownMarker.Auto())
		{
			// This array is taken before playback, so equipment tagged in the first pass this
			// frame is not seen here until the next update.
			var entities = releasingShutdownQuery.ToEntityArray(Allocator.Temp);
			foreach (var entity in entities)
			{
				var equipment = GetComponent<MultiPhaseEquipment>(entity);
				if (!CurrentBlockNeedsOperator(blocksFromEntity, entity, equipment))
				{
					ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
				}
			}
			entities.Dispose();
		}

		// Adds and removes take effect only here, after both loops have finished.
		ecb.Playback(EntityManager);
		ecb.Dispose();
	}

	/// <summary>
	/// Returns false when the entity has no ProcessingBlock buffer or the index is past its end;
	/// with 3 blocks, index 2 is checked and index 3 gives false.
	/// </summary>
	static bool CurrentBlockNeedsOperator(BufferFromEntity<Equipment.ProcessingBlock> blocksFromEntity, Entity entity, MultiPhaseEquipment equipment)
	{
		if (!blocksFromEntity.HasComponent(entity))
		{
			return false;
		}

		var blocks = blocksFromEntity[entity];
		return equipment.CurrentBlockIndex < blocks.Length && blocks[equipment.CurrentBlockIndex].NeedsOperator;
	}

	/// <summary>
	/// Leaving out entities that already carry NeedsOperator keeps a request from being added twice
	/// or its timestamp from being reset.
	/// </summary>
	public static EntityQuery GetEntityQueryToRequestShutdown(ComponentSystemBase componentSystem)
	{
		return componentSystem.GetEntityQuery(new EntityQueryDesc()
		{
			All = new ComponentType[]
			{
				ComponentType.ReadOnly<MultiPhaseEquipment.Operating>(),
				ComponentType.ReadWrite<MultiPhaseEquipment>()
			},

			None = new ComponentType[]
			{
				ComponentType.ReadWrite<Equipment.NeedsOperator>(),
				ComponentType.ReadWrite<Equipment.WaitingForInput>(),
				ComponentType.ReadWrite<PlannedForConstruction>(),
				ComponentType.ReadWrite<UnderConstruction>()
			}
		});
	}

	/// <summary>
	/// Matches only equipment that already has the tag, so RemoveComponent is never queued for an
	/// entity without it.
	/// </summary>
	public static EntityQuery GetEntityQueryToReleaseShutdown(ComponentSystemBase componentSystem)
	{
		return componentSystem.GetEntityQuery(new EntityQueryDesc()
		{
			All = new ComponentType[]
			{
				ComponentType.ReadOnly<MultiPhaseEquipment.Operating>(),
				ComponentType.ReadOnly<Equipment.NeedsOperator>(),
				ComponentType.ReadWrite<MultiPhaseEquipment>()
			},

			None = new ComponentType[]
			{
				ComponentType.ReadWrite<PlannedForConstruction>(),
				ComponentType.ReadWrite<UnderConstruction>()
			}
		});
	}
}
