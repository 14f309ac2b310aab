/*
 * Fades the shared notification canvas groups to full opacity while the pointer is over the
 * minimized panel, and back to 0.3 when it leaves.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class NotificationPanelMinimized : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public NotificationPanelManager panelManager;

    public void OnPointerEnter(PointerEventData data)
    {
        panelManager.FadeGroups(1f, 0.3f);
    }

    public void OnPointerExit(PointerEventData data)
    {
        panelManager.FadeGroups(0.3f, 0.3f);
    }    
}
