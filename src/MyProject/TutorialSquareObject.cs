/*
 * Places a highlight frame over a tutorial target. A RectTransform target is framed by size and
 * offset; a world Transform target gets the frame moved to its screen point. A null target hides
 * the frame.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

using ProcessingBlock = Equipment.ProcessingBlock;

public class TutorialSquareObject : MonoBehaviour
{
    public RectTransform rectTransform;
    public Canvas equipmentCanvas;

    private RectTransform _target;
    private RectTransform _parent;
    private Vector2 _offset;

    public void Initialize(object target, Vector2 offset, RectTransform parent, int canvasOrder, Vector2 sizeOffset)
    {
        if (target == null)
        {
            gameObject.SetActive(false);
            return;
        }

        transform.localScale = new Vector3(1f, 1f, 1f);
        // Zero is treated as unset and replaced by sorting order 10.
        equipmentCanvas.sortingOrder = canvasOrder == 0 ? 10 : canvasOrder;

        if (target is RectTransform) 
        {
            _target = (RectTransform)target;
            _parent = parent;
            _offset = offset;

            // Parenting to the target first makes anchoredPosition and sizeDelta relative to it,
            // so the frame covers the target's rect plus sizeOffset. SetParent keeps world
            // placement by default, so moving under _parent afterwards leaves the frame where it
            // is.
            rectTransform.SetParent(_target);
            rectTransform.anchoredPosition = Vector2.zero + _offset;
            rectTransform.sizeDelta = _target.rect.size + sizeOffset;
            rectTransform.SetParent(_parent);
        }
        else if (target is Transform)
        {
            // World targets are converted to screen pixels and shifted by offset; sizeOffset is
            // not applied on this path.
            Vector2 ViewportPosition = Camera.main.WorldToScreenPoint(((Transform)target).position);
            rectTransform.position = ViewportPosition + offset;
        }
    }
}
