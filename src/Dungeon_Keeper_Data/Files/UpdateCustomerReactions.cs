/*
 * Counts each customer reaction's duration down by game delta time, and once it drops below zero
 * clears its text and values and sets the duration to zero. Runs after NPCTaskNextAction and
 * before CustomerActionPlanner.
 */
using Unity.Collections;
using Unity.Entities;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(Customer.CustomerActionPlanner))]
public class UpdateCustomerReactions : SystemBase
{
	protected override void OnUpdate()
	{
		GameTime gameTime = GetSingleton<GameTime>();

		Entities
			.WithName("UpdateCustomerReactions")
			.ForEach((Entity customer, ref CustomerReaction reaction) =>
			{
				// Reactions at zero are skipped, so cleared ones are left alone.
				if (reaction.Duration > 0.0f)
				{
					reaction.Duration -= gameTime.DeltaTime;
					if (reaction.Duration < 0.0f)
					{
						reaction.TextKey = "";
						reaction.Value = "";
						reaction.Value2 = "";
						reaction.Duration = 0.0f;
					}
				}
			})
			.Schedule();
	}
}
