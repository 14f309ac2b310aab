/*
 * Cancels play-animation tasks: for each task entity carrying both the play-animation data and the
 * cancel tag, it removes the tag, clears the queued actions and ends the task through
 * NPCTask.FinishTask, recording the structural changes in a command buffer.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class NPCCancelPlayAnimationTask : SystemBase
{
	EntityQuery _query;

	protected override void OnCreate()
	{
		RequireForUpdate(_query);
	}

	protected override void OnUpdate()
	{
		var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

		Entities
			.WithAll<NPCTaskPlayAnimation, NPCTask.Cancel>()
			.WithStoreEntityQueryInField(ref _query)
			.WithName("NPCCancelPlayAnimationTask")
			.ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
			{
				ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
				actions.Clear();
				NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);

			}).Schedule();

		// Makes the command buffer system wait for this job before it plays back the recorded
		// commands.
		World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
	}
}
