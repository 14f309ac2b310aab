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
	[Unity.Collections.ReadOnly]
	EntityQuery _SingletonEntityQuery_GameTime_161;

	protected override void OnCreateForCompiler()
	{
		base.OnCreateForCompiler();

		requestingShutdownQuery = GetEntityQueryToRequestShutdown(this);
		requestShutdownMarker = new Unity.Profiling.ProfilerMarker("Request_MultiPhase_Operator");

		releasingShutdownQuery = GetEntityQueryToReleaseShutdown(this);
		releaseShutdownMarker = new Unity.Profiling.ProfilerMarker("Free_MultiPhase_Operator");

		_SingletonEntityQuery_GameTime_161 = base.GetEntityQuery(ComponentType.ReadOnly<GameTime>());
	}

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
