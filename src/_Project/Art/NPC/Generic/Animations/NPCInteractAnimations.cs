/*
 * Per interactable target: the NPC user cap and the animation names played on the target and on
 * the interacting NPC.
 */
using Unity.Collections;
using Unity.Entities;

public struct NPCInteractAnimations : IComponentData
{
  public int                      MaxUsers;
  public FixedString64            OnAnimation;
  public FixedString64            OffAnimation;
  public FixedString64            NPCStartAnimation;
  public FixedString64            NPCLoopAnimation;
  public FixedString64            NPCStopAnimation;
}
