using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerBanishMoveToMonster : SystemBase
{
	private EntityQuery _query;

	protected override void OnCreate()
	{
		RequireForUpdate(_query);
	}
}
