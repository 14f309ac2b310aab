/*
 * Gives each worker that is both idle and resting a rest task with no target entity, recorded into
 * the NPC command buffer.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
namespace Bubbles.AI.Behaviour.Worker {
	/// <summary>
	/// Creates a rest task for idle workers that are resting.
	/// </summary>
	[UpdateAfter(typeof(NPCTaskNextAction)), UpdateInGroup(typeof(NPCSystemGroup))]
	public class WorkerAddRestTask : SystemBase {
		protected override void OnUpdate() {
			var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
			// Runs on the main thread each update; the tasks only exist after the command buffer
			// plays back.
			Entities.WithAll<NPC.Idle, global::Worker.Resting>().ForEach((Entity worker) =>
				{
					UnityEngine.Debug.Log($"Create rest task {worker}");
					NPC.CreateTask<WorkerTaskRest>(ecb, worker, Entity.Null, new WorkerTaskRest());
				})
				.Run();
			World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
		}
	}
}
