/*
 * Activates tutorial barks and sets bark graphic states when the pointer hovers this object,
 * through one of two hover paths chosen by useMouseEnter. Each path first activates every listed
 * bark in order, then applies each id/state pair.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class TutorialGraphicStates
{
    public string id;
    public int state;
}

public class TutorialHover : MonoBehaviour, IPointerEnterHandler
{
    public List<string> barks = new List<string>();
    public List<TutorialGraphicStates> graphicStates = new List<TutorialGraphicStates>();
    public List<string> goals = new List<string>();

    public bool useMouseEnter = false;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // With useMouseEnter set, only OnMouseEnter reacts, so one hover isn't handled by both
        // paths.
        if (useMouseEnter) return;

        for (int i = 0; i < barks.Count; i++)
        {
            GameManager.Tutorial.ActivateTutorial(barks[i]);
        }

        for (int i = 0; i < graphicStates.Count; i++)
        {
            GameManager.Tutorial.SetBarkGraphicState(graphicStates[i].id, graphicStates[i].state, -1, -1);
        }
    }

    public void OnMouseEnter()
    {
        // OnMouseEnter is Unity's collider-based hover message; this guard leaves event-system
        // hovers to OnPointerEnter.
        if (!useMouseEnter) return;

        for (int i = 0; i < barks.Count; i++)
        {
            GameManager.Tutorial.ActivateTutorial(barks[i]);
        }

        for (int i = 0; i < graphicStates.Count; i++)
        {
            GameManager.Tutorial.SetBarkGraphicState(graphicStates[i].id, graphicStates[i].state, -1, -1);
        }
    }
}
