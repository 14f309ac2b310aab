/*
 * Hovering the pointer over this object's UI element pushes each listed id/value pair to the
 * tutorial as a bark graphic state, in list order.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class TutorialGraphicUpdaterValues
{
    public string id;
    public int value;
}

public class TutorialGraphicUpdater : MonoBehaviour, IPointerEnterHandler
{
    public List<TutorialGraphicUpdaterValues> values = new List<TutorialGraphicUpdaterValues>(); 

    public void OnPointerEnter(PointerEventData eventData)
    {
        // An empty list makes the hover do nothing.
        for (int i = 0; i < values.Count; i++)
        {
            GameManager.Tutorial.SetBarkGraphicState(values[i].id, values[i].value, -1, -1);
        }
    }
}
