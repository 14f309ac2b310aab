/*
 * Places and sets up one tutorial highlight, a circle with a matching mouse icon and an optional
 * drag arrow, over a UI or world target. Initialize sets the scale, canvas order, animation and
 * position, and then SetCircle picks which child objects are visible from the circle type and the
 * hover flag. SetPosition moves the highlight to a world target again later.
 */
using System.Collections.Generic;
using UnityEngine;

public class TutorialCircleObject : MonoBehaviour
{
    public RectTransform rectTransform;
    public List<Animator> animators;

    public GameObject circleSmall;
    public GameObject circleMedium;
    public GameObject circleBig;
    public GameObject circleContinue;
    public GameObject circleTargetHalf;
    public GameObject circleTargetBig;

    public GameObject mouseSmall;
    public GameObject mouseMedium;
    public GameObject mouseBig;
    public GameObject mouseContinue;
    public GameObject mouseSmallHover;
    public GameObject mouseMediumHover;
    public GameObject mouseBigHover;
    public GameObject mouseContinueHover;

    public GameObject dragArrow;

    public Canvas equipmentCanvas;

    private RectTransform _target;
    private RectTransform _parent;
    private Vector2 _offset;

    public void Initialize(object target, Vector2 offset, TutorialCircles type, RectTransform parent, bool disableAnimation, bool mouseHover, bool showArrow, int canvasOrder)
    {
        // A null target hides the highlight and leaves all its other settings untouched.
        if (target == null)
        {
            gameObject.SetActive(false);
            return;
        }

        transform.localScale = new Vector3(1f, 1f, 1f);
        // 0 means no order was given and maps to 10; any other value is used as is.
        equipmentCanvas.sortingOrder = canvasOrder == 0 ? 10 : canvasOrder;

        ToggleAnimators(disableAnimation);

        // RectTransform is tested first because it derives from Transform; in the other order UI
        // targets would go through the camera projection. Targets of any other type keep their
        // current position.
        if (target is RectTransform)
        {
            _target = (RectTransform)target;
            _parent = parent;
            _offset = offset;
            // Parenting to the target makes anchoredPosition relative to that target. SetParent
            // keeps the world position by default, so moving back under _parent keeps the offset
            // spot.
            rectTransform.SetParent(_target);
            rectTransform.anchoredPosition = Vector2.zero + _offset;
            rectTransform.SetParent(_parent);
        }
        else if (target is Transform)
        {
            // Projects the world position to screen pixels with the main camera, so the offset is
            // in screen pixels too.
            Vector2 position = Camera.main.WorldToScreenPoint(((Transform)target).position);
            rectTransform.position = position + offset;
        }

        this.SetCircle(type, mouseHover, showArrow);
    }

    /// <summary>
    /// The target must be a Transform; the cast throws for any other type.
    /// </summary>
    public void SetPosition(object target, Vector2 offset)
    {
        Vector2 position = Camera.main.WorldToScreenPoint(((Transform)target).position);
        rectTransform.position = position + offset;
    }

    private void ToggleAnimators(bool disableAnimation)
    {
        for (int i = 0; i < animators.Count; i++)
        {
            animators[i].enabled = !disableAnimation;
        }
    }

    /// <summary>
    /// Only the circle object that matches type is shown. Plain mouse icons exist for four types;
    /// the two target types have none and use the medium and big hover icons instead. Example:
    /// CircleTargetHalf with mouseHover false shows only circleTargetHalf, and with mouseHover true
    /// it adds mouseMediumHover.
    /// </summary>
    private void SetCircle(TutorialCircles type, bool mouseHover, bool showArrow)
    {
        circleSmall.SetActive(type == TutorialCircles.CircleSmall);
        circleMedium.SetActive(type == TutorialCircles.CircleMedium);
        circleBig.SetActive(type == TutorialCircles.CircleBig);
        circleContinue.SetActive(type == TutorialCircles.CircleContinue);
        circleTargetHalf.SetActive(type == TutorialCircles.CircleTargetHalf);
        circleTargetBig.SetActive(type == TutorialCircles.CircleTargetBig);

        mouseSmall.SetActive(type == TutorialCircles.CircleSmall && !mouseHover);
        mouseMedium.SetActive(type == TutorialCircles.CircleMedium && !mouseHover);
        mouseBig.SetActive(type == TutorialCircles.CircleBig && !mouseHover);
        mouseContinue.SetActive(type == TutorialCircles.CircleContinue && !mouseHover);

        mouseSmallHover.SetActive(type == TutorialCircles.CircleSmall && mouseHover);
        mouseMediumHover.SetActive((type == TutorialCircles.CircleMedium || type == TutorialCircles.CircleTargetHalf) && mouseHover);
        mouseBigHover.SetActive((type == TutorialCircles.CircleBig || type == TutorialCircles.CircleTargetBig) && mouseHover);
        mouseContinueHover.SetActive(type == TutorialCircles.CircleContinue && mouseHover);

        dragArrow.SetActive(showArrow);
    }
}
