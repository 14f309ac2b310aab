/*
 * Tracks an NPC's interaction with a target entity and how far it has progressed, plus a Finish
 * tag and the target's list of reserving NPCs.
 */
using Unity.Collections;
using Unity.Entities;

public struct NPCInteraction : IComponentData
{
  public struct Finish : IComponentData
  {
  }

  public Entity                   Target;
  public NPCInteractionState      State;
  public bool                     PlayIdleAfterStopping;
  public bool                     RemoveAfterStopping;

  /// <summary>
  /// Removes only the first entry naming npc; if none matches, the buffer is unchanged.
  /// </summary>
  public static void RemoveReservation(DynamicBuffer<Reserved> reservedBuf, Entity npc)
  {
    for (int i = 0; i < reservedBuf.Length; i++)
    {
      if (reservedBuf[i].NPC == npc)
      {
        reservedBuf.RemoveAt(i);
        break;
      }
    }
  }

  public struct Reserved : IBufferElementData
  {
    public Entity NPC;
  }
}
