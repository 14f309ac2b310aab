/*
 * Positions and orients one tutorial arrow. Initialize places it next to a UI RectTransform by
 * briefly parenting it to the target, or over a world Transform by projecting the target's
 * position to screen space with the main camera. SetPosition repeats only that projection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Unity.Entities;

public class TutorialArrowObject : MonoBehaviour
{
    public RectTransform rectTransform;
    public List<Animator> animators;
    public GameObject Up, Down, Left, Right;
    public Canvas equipmentCanvas;

    private RectTransform _target, _parent;
    private Vector2 _offset;

    public void Initialize(TutorialArrowDirections direction, System.Object target, Vector2 offset, RectTransform parent, bool disableAnimation, int canvasOrder)
    {
        if (target == null)
        {
            gameObject.SetActive(false);
            return;
        }
        transform.localScale = new Vector3(1, 1, 1);
        // A canvasOrder of 0 falls back to 10; for example, 0 gives 10 and 5 gives 5.
        equipmentCanvas.sortingOrder = canvasOrder == 0 ? 10 : canvasOrder;
        ToggleAnimators(disableAnimation);
        // RectTransform is tested first because it also passes the Transform test; in the reverse
        // order, UI targets would take the projection path.
        if (target is RectTransform)
        {
            _target = (RectTransform)target; //Set target rect
            _parent = parent; // set parent reference
            _offset = offset; // Save offset

            // Parenting to the target lets the offset be applied in the target's own space.
            // SetParent keeps the world position by default, so after the revert the arrow stays
            // at that spot under _parent.
            rectTransform.SetParent(_target); // Make a child of the target Rect
            rectTransform.anchoredPosition = new Vector2(0, 0) + _offset; // Set offset

            rectTransform.SetParent(_parent); // Revert parent
        }
        else if (target is Transform)
        {
            Vector2 screenPosition = Camera.main.WorldToScreenPoint(((Transform)target).position);
            rectTransform.position = screenPosition + offset;
        }
        rectTransform.localScale = new Vector3(1, 1, 1);
        SetDirection(direction);
    }

    /// <summary>
    /// Casts target to Transform, so any other type throws an InvalidCastException.
    /// </summary>
    public void SetPosition(System.Object target, Vector2 offset)
    {
        Vector2 screenPosition = Camera.main.WorldToScreenPoint(((Transform)target).position);
        rectTransform.position = screenPosition + offset;
    }

    void ToggleAnimators(bool disableAnimation)
    {
        for (int i = 0; i < animators.Count; i++)
        {
            animators[i].enabled = !disableAnimation;
        }
    }

    /// <summary>
    /// Afterwards exactly one of the four children is active.
    /// </summary>
    void SetDirection(TutorialArrowDirections direction)
    {
        Up.gameObject.SetActive(direction == TutorialArrowDirections.Up);
        Down.gameObject.SetActive(direction == TutorialArrowDirections.Down);
        Left.gameObject.SetActive(direction == TutorialArrowDirections.Left);
        Right.gameObject.SetActive(direction == TutorialArrowDirections.Right);
    }
}
