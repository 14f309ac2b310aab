/*
 * Prepares freshly built machines and then clears the one-shot tags. InitializeBuiltMachines
 * rebuilds each RoomContentBuilt machine's base processing blocks from its Machine data and copies
 * them into its working blocks. CleanupBuiltContent runs after that and before CreateWorkOrders.
 * It queues removal of RoomContentBuilt and RoomContent.Added through the planning command buffer,
 * so they are handled only once.
 */
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using static WorkOrderPlanner;
using Unity.Profiling;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class InitializeBuiltMachines : SystemBase
{
	private EntityQuery _query;
	
	protected override void OnCreate()
	{
		// The system updates only when the query stored by the ForEach below matches entities.
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		var inSimulation = Entities
			.WithName("Initialize_Built_Machines")
			.WithStoreEntityQueryInField(ref _query)
			.WithAll<RoomContentBuilt>()
			.ForEach((Entity entity, ref DynamicBuffer<Equipment.BaseProcessingBlock> baseBlocks, ref DynamicBuffer<Equipment.ProcessingBlock> blocks, in Equipment.Machine machine) =>
			{
				// clear bases first
				baseBlocks.Clear();

				// Each entry in the machine's base list becomes one block, carrying only its
				// NeedsOperator value.
				for (var i = 0; i < machine.BaseProcessingBlocks.Length; i++)
				{
					baseBlocks.Add(new Equipment.BaseProcessingBlock
					{
						NeedsOperator = machine.BaseProcessingBlocks[i],
					});
				}

				// copy values to processors
				blocks.CopyFrom(baseBlocks.Reinterpret<Equipment.ProcessingBlock>());
			})
			.WithBurst()
			.ScheduleParallel(Dependency);

		// Later systems and the command buffers must wait for this parallel job before touching
		// the buffers.
		Dependency = inSimulation;
	}
}

[UpdateBefore(typeof(CreateWorkOrders))]
[UpdateAfter(typeof(InitializeBuiltMachines))]
[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class CleanupBuiltContent : SystemBase
{
	private EntityQuery _builtQuery;
	private EntityQuery _addedQuery;

	protected override void OnCreate()
	{
		_builtQuery = GetEntityQuery(new ComponentType[] { ComponentType.ReadOnly<RoomContentBuilt>() });
		_addedQuery = GetEntityQuery(new ComponentType[] { ComponentType.ReadOnly<RoomContent.Added>() });
	}

	protected override void OnUpdate()
	{
		// Skip creating a command buffer when neither tag is present.
		if (_builtQuery.IsEmpty && _addedQuery.IsEmpty)
			return;

		var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();

		ecb.RemoveComponent<RoomContentBuilt>(_builtQuery);
		ecb.RemoveComponent<RoomContent.Added>(_addedQuery);
	}
}
