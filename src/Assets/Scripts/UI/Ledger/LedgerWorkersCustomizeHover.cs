/*
 * Recolors the name of the parent worker list element while the pointer is over this customize
 * button; the element is looked up once in Awake.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CustomizeButtonHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private LedgerWorkersListElement _element;

    private void Awake()
    {
        _element = GetComponentInParent<LedgerWorkersListElement>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _element.RecolorName(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _element.RecolorName(false);
    }
}
