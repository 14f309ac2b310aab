/*
 * Draws the tutorial's on-screen hints: pooled arrow, circle and square markers, a dimming layer
 * with a cut-out shaped like the target, and an alternate dimming that moves the target itself
 * above a dim layer. UpdateGraphics first clears what is shown. Then, for the current bark and the
 * contextual bark, it starts a coroutine that looks up the graphic state matching the bark id and
 * state index, resolves each item's target and calls CreateGraphics. Targets can come from direct
 * references, name or text searches, random children, rects registered through AddGraphicRect,
 * registered worker names, or an entity query for idle cultivators. ShowLimits places its own
 * graphics in a separate container and blocks bark graphics until HideLimits. ResetGraphics
 * destroys the pooled objects and restores objects that were moved or switched off.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using BrunoMikoski.AnimationSequencer;

public class TutorialGraphicManager : MonoBehaviour
{
    /// <summary>
    /// Parent of every pooled marker made by GetItem. HideGraphics deactivates its children, and
    /// that is what frees them for reuse.
    /// </summary>
    public RectTransform graphicContainer;
    /// <summary>
    /// Passed as the parent to limit graphics in ShowLimits. HideLimits moves whatever sits here
    /// back under graphicContainer and deactivates it.
    /// </summary>
    public RectTransform moduleContainer;
    public GameObject arrowPrefab;
    public GameObject circlePrefab;
    public GameObject squarePrefab;
    /// <summary>
    /// maskRect is positioned over the target and then reparented here; this panel's localScale is
    /// copied from the target's nearest scaled ancestor.
    /// </summary>
    public RectTransform maskPanel;
    public Canvas maskCanvas;
    public Image maskImage;
    public RectTransform maskRect;
    public Image screenImage;
    /// <summary>
    /// Moved under maskPanel while the mask is being placed, then under maskImage's transform when
    /// the Dimming setup ends.
    /// </summary>
    public RectTransform screenCover;
    /// <summary>
    /// Faded in for DimmingAlternate items; their targets are reparented under its transform.
    /// </summary>
    public Image dimmerMover;
    public Canvas dimmerCanvas;
    /// <summary>
    /// Activated when the shown bark takes focus and deactivated otherwise, even while limits are
    /// on.
    /// </summary>
    public GameObject blocker;
    public AnimationSequencerController animationSequence;
    /// <summary>
    /// Set by ShowLimits and cleared by HideLimits; while true, ShowBarkGraphic creates no bark
    /// graphics.
    /// </summary>
    private bool _graphicLimitsOn = false;
    /// <summary>
    /// Gate checked by UpdateGraphics; only Show sets it, and Hide and ResetGraphics clear it.
    /// </summary>
    private bool IsVisible = false;
    public bool updatingScrollrect = false;
    /// <summary>
    /// When true, Dimming and DimmingAlternate items skip their setup and take the same fade-out
    /// branch as ordinary markers.
    /// </summary>
    public bool DisableDimming = false;

    /// <summary>
    /// Original parent and sibling index of each target that SetupDimmingAlternate moved, so
    /// ReparentDimmerObjects can put them back.
    /// </summary>
    private List<TutorialDimmerItem> dimmerItems = new List<TutorialDimmerItem>();

    /// <summary>
    /// Marker pools by kind; entries are never removed one by one, only cleared all at once by
    /// ResetGraphics.
    /// </summary>
    private List<GameObject> arrows = new List<GameObject>();
    private List<GameObject> circles = new List<GameObject>();
    private List<GameObject> squares = new List<GameObject>();
    /// <summary>
    /// Keyed by bark id; each entry holds states indexed by the container's graphicState, plus
    /// objects to toggle.
    /// </summary>
    public List<TutorialGraphicState> graphicStates = new List<TutorialGraphicState>();
    public List<TutorialGraphicModule> graphicModules = new List<TutorialGraphicModule>();
    public List<TutorialGraphicLimit> graphicLimits = new List<TutorialGraphicLimit>();
    /// <summary>
    /// Targets registered at runtime, keyed by id plus targetName, and read by the SpecialRect
    /// target method.
    /// </summary>
    private List<TutorialGraphicRect> graphicRects = new List<TutorialGraphicRect>();
    /// <summary>
    /// The main and contextual barks get separate routine slots so both can be drawn at once and
    /// each can be restarted without stopping the other.
    /// </summary>
    private Coroutine _graphicRoutine;
    private Coroutine _contextualGraphicRoutine;
    private List<TutorialGraphicWorker> workerNames = new List<TutorialGraphicWorker>();
    /// <summary>
    /// Cultivator objects already handed out in the current pass, so several FindUnusedCultivators
    /// items pick different ones; HideGraphics clears it at the start of each rebuild.
    /// </summary>
    private List<GameObject> _usedCultivators = new List<GameObject>();

    public Button timePause;
    public Button timePlay;
    public Button timeForward;

    private Coroutine _delayedGraphicsUpdate;

    public int GraphicRectsCount()
    {
        return graphicRects.Count;
    }

    /// <summary>
    /// Makes graphics visible and rebuilds them at once.
    /// </summary>
    public void Show()
    {
        IsVisible = true;
        UpdateGraphics();
    }

    public void Hide()
    {
        IsVisible = false;
        HideGraphics();
    }

    /// <summary>
    /// Repeated calls within 0.25 s merge into one rebuild that runs 0.25 s after the last call.
    /// Graphics are hidden right away so stale ones do not stay on screen during the wait.
    /// </summary>
    public void UpdateGraphicsDelayed()
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(true, true))
            return;
        if (_delayedGraphicsUpdate != null)
            this.StopCoroutine(_delayedGraphicsUpdate);

        HideGraphics();

        _delayedGraphicsUpdate = this.StartCoroutine(UpdateGraphicsDelayedRoutine());
    }

    private IEnumerator UpdateGraphicsDelayedRoutine()
    {
        yield return new WaitForSeconds(0.25f);
        UpdateGraphics();
    }

    /// <summary>
    /// HideGraphics runs before both early returns, so calling this while the tutorial is off or
    /// hidden still clears the screen. The main bark is handled before the contextual bark.
    /// </summary>
    public void UpdateGraphics()
    {
        HideGraphics();

        if (!GameManager.Tutorial.IsTutorialEnabled(false,false))
        {
            return;
        }

        if (!IsVisible)
            return;

        if (GameManager.Tutorial.CurrentBark != null)
        {
            // The graphics are drawn by a coroutine one frame later, but ToggleObjects runs
            // immediately.
            LaunchBarkGraphics(GameManager.Tutorial.CurrentBark);
            ToggleObjects(GameManager.Tutorial.CurrentBark);
        }

        if (GameManager.Tutorial.ContextualBark != null)
        {
            LaunchBarkGraphics(GameManager.Tutorial.ContextualBark);
            ToggleObjects(GameManager.Tutorial.ContextualBark);
        }
    }

    private void LaunchBarkGraphics(TutorialBarkContainer barkContainer)
    {
        // The slot is chosen by reference comparison with the contextual bark, so any other
        // container uses the main slot.
        if (barkContainer == GameManager.Tutorial.ContextualBark)
        {
            if (_contextualGraphicRoutine != null)
                this.StopCoroutine(_contextualGraphicRoutine);

            _contextualGraphicRoutine = this.StartCoroutine(ShowBarkGraphic(barkContainer));
            return;
        }

        if (_graphicRoutine != null)
            this.StopCoroutine(_graphicRoutine);

        _graphicRoutine = this.StartCoroutine(ShowBarkGraphic(barkContainer));
    }

    private IEnumerator ShowBarkGraphic(TutorialBarkContainer barkContainer)
    {
        // Target lookup is deferred to the end of the current frame.
        yield return new WaitForEndOfFrame();

        blocker.SetActive(barkContainer.bark.takesFocus);

        if (!_graphicLimitsOn)
        {
            for (int i = 0; i < graphicStates.Count; i++)
            {
                if (graphicStates[i].id == barkContainer.bark.id)
                {
                    // A state index at or beyond the number of stored states draws nothing for
                    // this bark.
                    int stateIndex = barkContainer.graphicState;
                    if (stateIndex < graphicStates[i].barkGraphicState.Count)
                    {
                        for (int j = 0; j < graphicStates[i].barkGraphicState[stateIndex].visualItems.Count; j++)
                        {
                            TutorialGraphicItem item = graphicStates[i].barkGraphicState[stateIndex].visualItems[j];

                            if (item.targetMethod == TutorialTarget.AllChildren)
                            {
                                if (item.targetObject != null)
                                {
                                    if (item.targetName != "")
                                    {
                                        // For AllChildren, targetName is an underscore-separated
                                        // list of child names to skip, compared in full and
                                        // ignoring case: "Close_Help" skips children named "close"
                                        // or "HELP" but not "CloseButton".
                                        string[] names = item.targetName.Split('_');

                                        for (int k = 0; k < item.targetObject.childCount; k++)
                                        {
                                            bool excluded = false;
                                            for (int l = 0; l < names.Length; l++)
                                            {
                                                if (item.targetObject.GetChild(k).name.ToLower() == names[l].ToLower())
                                                {
                                                    excluded = true;
                                                }
                                            }
                                            if (!excluded && IsActive(item, item.targetObject.GetChild(k)))
                                            {
                                                CreateGraphics(item, graphicContainer, item.targetObject.GetChild(k));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An empty targetName means no child is excluded.
                                        for (int l = 0; l < item.targetObject.childCount; l++)
                                        {
                                            if (IsActive(item, item.targetObject.GetChild(l)))
                                            {
                                                CreateGraphics(item, graphicContainer, item.targetObject.GetChild(l));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Every target method except AllChildren resolves its target
                                // inside CreateGraphics through GetTargetObject.
                                CreateGraphics(item, graphicContainer);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// When targetActive is off, every child passes. Otherwise the child must be active in the
    /// hierarchy, and if it has a CanvasGroup its alpha must be at least 0.99, so a child fading in
    /// at 0.98 is skipped.
    /// </summary>
    private bool IsActive(TutorialGraphicItem item, Transform form)
    {
        if (!item.targetActive)
            return true;

        if (form.gameObject.activeInHierarchy)
        {
            CanvasGroup canvasGroup = form.gameObject.GetComponent<CanvasGroup>();

            if (canvasGroup != null)
            {
                if (canvasGroup.alpha >= 0.99f)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs in order: restore alternate-dimmed objects, resolve the target, move the camera, check
    /// visibility, spawn the marker, then apply or clear dimming. Because the restore happens on
    /// every call, a DimmingAlternate target stays under dimmerMover only until the next item is
    /// created.
    /// </summary>
    private void CreateGraphics(TutorialGraphicItem item, RectTransform parent, Transform target = null)
    {
        if (dimmerItems.Count > 0)
        {
            ReparentDimmerObjects();
        }

        // A target passed from the AllChildren loop skips GetTargetObject, so only the IsActive
        // check applies to it.
        object targetObject = target;

        if (target == null)
        {
            targetObject = GetTargetObject(item);
        }



        if (item.cameraMoveToTarget && targetObject != null)
        {
            if (targetObject is Transform)
            {
                Transform transt = targetObject as Transform;

                // A cameraZoomToTarget above zero sets the orthographic size; zero or less keeps
                // the current zoom.
                float newOrthographicSize = item.cameraZoomToTarget > 0 ? item.cameraZoomToTarget : Camera.main.orthographicSize;

                GameManager.UIManager.targetCamera.MoveToPosition(transt.position + item.cameraMoveToTargetOffset, newOrthographicSize, GameManager.Tutorial.CameraDuration());
            }
            else if (targetObject is RectTransform)
            {
                RectTransform rt = targetObject as RectTransform;

                float newOrthographicSize = item.cameraZoomToTarget > 0 ? item.cameraZoomToTarget : Camera.main.orthographicSize;

                GameManager.UIManager.targetCamera.MoveToPosition(rt.position + item.cameraMoveToTargetOffset, newOrthographicSize, GameManager.Tutorial.CameraDuration());
            }
        }

        // Only RectTransform targets are checked. If the target's screen point lies outside
        // visibleRect, nothing is spawned and the dimming step is skipped for this item.
        if (item.visibleCheck)
        {
            if (targetObject is RectTransform)
            {
                if (!CheckVisibility(item.visibleRect, Camera.main.WorldToScreenPoint((targetObject as RectTransform).position)))
                {
                    return;
                }
            }
        }

        // SpawnItem returns null for Dimming and DimmingAlternate, which is why those two kinds
        // are exempt from the error log below.
        GameObject spawnedItem = SpawnItem(item.showItem);

        if (spawnedItem != null)
        {
            if (item.showItem == TutorialShowItems.Arrow)
            {
                TutorialArrowObject newArrow = spawnedItem.GetComponent<TutorialArrowObject>();

                if (newArrow != null)
                {
                    // targetObject may be null when the lookup found nothing; it is passed on
                    // unchanged.
                    newArrow.Initialize(item.arrowDirection, targetObject, item.targetOffset, parent, item.disableAnimation, item.canvasOrder);
                }
            }
            else if (item.showItem == TutorialShowItems.Circle)
            {
                TutorialCircleObject newCircle = spawnedItem.GetComponent<TutorialCircleObject>();

                if (newCircle != null)
                {
                    newCircle.Initialize(targetObject, item.targetOffset, item.circleType, parent, item.disableAnimation, item.hoverMouseIcon, item.showDragArrow, item.canvasOrder);
                }
            }
            else if (item.showItem == TutorialShowItems.Square)
            {
                TutorialSquareObject newSquare = spawnedItem.GetComponent<TutorialSquareObject>();

                if (newSquare != null)
                {
                    newSquare.Initialize(targetObject, item.targetOffset, parent, item.canvasOrder, item.squareSizeOffset);
                }
            }
        }
        else
        {
            if (item.showItem != TutorialShowItems.Dimming && item.showItem != TutorialShowItems.DimmingAlternate)
            {
                Debug.LogError("Could't spawn tutorial graphic for " + item.showItem.ToString() + ". This shouldn't happen.");
            }
        }

        if (item.showItem == TutorialShowItems.Dimming && !DisableDimming)
        {
            // A canvasOrder of 0 gives the mask canvas order 8. Otherwise it sits one below the
            // item's order, so 12 gives 11 and the dim renders just beneath that item's marker
            // canvas.
            maskCanvas.sortingOrder = item.canvasOrder == 0 ? 8 : item.canvasOrder - 1;
            screenImage.DOKill();
            screenImage.DOFade(GameManager.Config.tutorial.dimmerAmount, GameManager.Config.tutorial.dimmerDuration);
            screenCover.SetParent(maskPanel);

            if (targetObject != null)
            {
                if (targetObject is RectTransform)
                {

                    // Defaults for RectTransform targets; SetupImage and SetupCustomImage may
                    // overwrite the aspect flag and the panel scale.
                    maskImage.preserveAspect = false;
                    maskPanel.localScale = new Vector3(1, 1, 1);


                    // With a custom sprite there are three ways to size the mask: from the
                    // target's Image (nothing is set up if the target has no Image), from the
                    // target's rect, or at a 1x1 size.
                    if (item.customSpriteForDimming != null)
                    {
                        RectTransform rt = (RectTransform)targetObject;

                        if (item.useTargetImageForDimming)
                        {
                            Image image = rt.GetComponent<Image>();

                            if (image != null)
                            {
                                SetupCustomImage(item.customSpriteForDimming, rt, item.targetOffset, image);
                            }

                        }
                        else if (item.useTargetRecttransformForDimming)
                        {
                            SetupCustomImage(item.customSpriteForDimming, rt, item.targetOffset, null, rt);
                        }
                        else
                        {
                            SetupCustomImage(item.customSpriteForDimming, rt, item.targetOffset);
                        }
                    }
                    else
                    {
                        // Without a custom sprite, the mask copies the target's own Image, or else
                        // that of the first direct child that has one. If neither exists, the mask
                        // is left as it was.
                        RectTransform rt = (RectTransform)targetObject;

                        if (rt != null)
                        {
                            Image image = rt.GetComponent<Image>();

                            if (image != null)
                            {
                                SetupImage(image, rt, item.targetOffset);
                            }
                            else
                            {
                                for (int c = 0; c < rt.childCount; c++)
                                {
                                    image = rt.GetChild(c).GetComponent<Image>();
                                    if (image != null)
                                    {
                                        SetupImage(image, rt, item.targetOffset);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            maskImage.DOKill();
                            maskImage.DOFade(0, 0);
                        }
                    }

                }
                else if (targetObject is Transform)
                {

                    // A world-space target with no custom sprite is masked only if it has a
                    // SpriteRenderer; its position is converted to screen space with a null camera
                    // and then offset.
                    if (item.customSpriteForDimming == null)
                    {
                        Transform tr = (Transform)targetObject;

                        SpriteRenderer spriteRend = tr.GetComponent<SpriteRenderer>();

                        if (spriteRend != null)
                        {
                            maskImage.sprite = spriteRend.sprite;
                            maskRect.sizeDelta = new Vector2(1, 1);
                            Vector2 pos = RectTransformUtility.WorldToScreenPoint(null, tr.position);
                            maskRect.anchoredPosition = pos + item.targetOffset;

                            maskRect.SetParent(maskPanel);
                        }
                    }
                }
            }
            screenCover.SetParent(maskImage.transform);
        }
        else
        {
            // DimmingAlternate is applied only to RectTransform targets.
            if (item.showItem == TutorialShowItems.DimmingAlternate && !DisableDimming)
            {
                if (targetObject is RectTransform)
                {
                    SetupDimmingAlternate(item, (RectTransform)targetObject);
                }
            }
            else
            {
                // Any marker item, or a dimming item while dimming is disabled, fades the dim
                // layers out. Within one state a Dimming item listed before an arrow is therefore
                // cancelled by that arrow, so order matters in visualItems.
                maskImage.DOKill();
                screenImage.DOKill();
                dimmerMover.DOKill();
                maskImage.DOFade(1, 0);
                screenImage.DOFade(0, GameManager.Config.tutorial.dimmerDuration);
                dimmerMover.DOFade(0, GameManager.Config.tutorial.dimmerDuration);
            }
        }
    }

    /// <summary>
    /// The target's parent and sibling index are recorded before SetParent, because SetParent
    /// changes both. The target is then moved under dimmerMover so it renders on the dimmer canvas
    /// with the dim behind it.
    /// </summary>
    private void SetupDimmingAlternate(TutorialGraphicItem item, RectTransform targetObject)
    {
        dimmerMover.DOKill();
        dimmerMover.DOFade(GameManager.Config.tutorial.dimmerAmount, GameManager.Config.tutorial.dimmerDuration);
        // Uses the same ordering rule as the mask canvas: 0 gives 8, otherwise canvasOrder minus
        // one.
        dimmerCanvas.sortingOrder = item.canvasOrder == 0 ? 8 : item.canvasOrder - 1;

        dimmerItems.Add(new TutorialDimmerItem(targetObject, targetObject.parent, targetObject.GetSiblingIndex()));

        targetObject.SetParent(dimmerMover.transform);
    }

    /// <summary>
    /// The parent is restored before the sibling index because SetSiblingIndex works within the
    /// current parent. The list is then cleared so no object is restored twice.
    /// </summary>
    private void ReparentDimmerObjects()
    {
        for (int i = 0; i < dimmerItems.Count; i++)
        {
            dimmerItems[i].item.SetParent(dimmerItems[i].parent);
            dimmerItems[i].item.SetSiblingIndex(dimmerItems[i].childIndex);
        }
        dimmerItems.Clear();
    }

    /// <summary>
    /// The mask is made opaque at once and takes the target image's sprite, aspect and rect size.
    /// maskRect is briefly parented under the target so the offset is applied relative to it, then
    /// moved to maskPanel; SetParent keeps world position by default, so the placement survives the
    /// move.
    /// </summary>
    private void SetupImage(Image image, RectTransform targetObject, Vector2 offset)
    {
        maskImage.DOKill();
        maskImage.DOFade(1, 0);
        maskImage.sprite = image.sprite;
        maskImage.preserveAspect = image.preserveAspect;

        maskPanel.localScale = ParentScale(image.transform);
        maskRect.sizeDelta = image.GetComponent<RectTransform>().rect.size;
        maskRect.localScale = new Vector3(1, 1, 1);

        maskRect.SetParent(targetObject);
        maskRect.anchoredPosition = Vector2.zero + offset;

        maskRect.SetParent(maskPanel);
    }

    /// <summary>
    /// Sizing priority: the given Image's rect, then the given rect, then a 1x1 size. In the last
    /// case the panel scale is left as the caller set it.
    /// </summary>
    private void SetupCustomImage(Sprite sprite, RectTransform targetObject, Vector2 offset, Image image = null, RectTransform rect = null)
    {
        maskImage.DOKill();
        maskImage.DOFade(1, 0);
        maskImage.sprite = sprite;

        if (image != null)
        {
            maskImage.preserveAspect = image.preserveAspect;

            maskPanel.localScale = ParentScale(image.transform);
            maskRect.sizeDelta = image.GetComponent<RectTransform>().rect.size;
        }
        else
        {
            if (rect != null)
            {
                maskPanel.localScale = ParentScale(rect);
                maskRect.sizeDelta = rect.rect.size;
            }
            else
            {
                maskRect.sizeDelta = new Vector3(1, 1, 1);
            }
        }

        maskRect.localScale = new Vector3(1, 1, 1);

        maskRect.SetParent(targetObject);
        maskRect.anchoredPosition = Vector2.zero + offset;

        maskRect.SetParent(maskPanel);
    }

    /// <summary>
    /// Walks up from the parent and returns the localScale of the nearest ancestor whose scale is
    /// more than 0.1 from (1,1,1). For ancestors scaled (0.95,0.95,1) and then (0.8,0.8,1), the
    /// first is about 0.07 away and skipped; the second is about 0.28 away and returned. Scales are
    /// not multiplied together.
    /// </summary>
    private Vector2 ParentScale(Transform current)
    {
        Vector3 defaultScale = new Vector3(1, 1, 1);
        while (current.parent != null)
        {
            if (Vector3.Distance(current.parent.localScale, defaultScale) > 0.1f)
            {
                return current.parent.localScale;
            }
            current = current.parent;
        }
        return defaultScale;
    }

    /// <summary>
    /// Converts from's world position to a screen point with a null camera and adds from's
    /// pivot-derived offset. It maps that point into to's local space and returns it as an anchored
    /// position by adding to's current anchoredPosition and subtracting to's own pivot offset.
    /// </summary>
    private Vector2 switchToRectTransform(RectTransform from, RectTransform to)
    {
        Vector2 localPoint;
        Vector2 fromPivotDerivedOffset = new Vector2(from.rect.width * from.pivot.x + from.rect.xMin, from.rect.height * from.pivot.y + from.rect.yMin);
        Vector2 screenP = RectTransformUtility.WorldToScreenPoint(null, from.position);
        screenP += fromPivotDerivedOffset;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(to, screenP, null, out localPoint);
        Vector2 pivotDerivedOffset = new Vector2(to.rect.width * to.pivot.x + to.rect.xMin, to.rect.height * to.pivot.y + to.rect.yMin);
        return to.anchoredPosition + localPoint - pivotDerivedOffset;
    }

    /// <summary>
    /// Only graphicContainer's children are deactivated, so limit graphics under moduleContainer
    /// stay. Objects moved by DimmingAlternate stay moved until the next CreateGraphics call or
    /// ResetGraphics.
    /// </summary>
    private void HideGraphics()
    {
        foreach (Transform child in graphicContainer)
        {
            child.gameObject.SetActive(false);

        }
        maskImage.DOKill();
        screenImage.DOKill();
        dimmerMover.DOKill();
        // Fades the dim layers out over the configured duration instead of cutting them at once.
        maskImage.DOFade(0, GameManager.Config.tutorial.dimmerDuration);
        screenImage.DOFade(0, GameManager.Config.tutorial.dimmerDuration);
        dimmerMover.DOFade(0, GameManager.Config.tutorial.dimmerDuration);

        _usedCultivators.Clear();
    }

    /// <summary>
    /// Any existing limit graphics are cleared first, and every limit entry with a matching name
    /// adds its items. The flag is set even when nothing matches. Bark graphics already on screen
    /// are not cleared here.
    /// </summary>
    public void ShowLimits(string limit)
    {
        HideLimits();

        for (int i = 0; i < graphicLimits.Count; i++)
        {
            if (graphicLimits[i].limit == limit)
            {
                for (int j = 0; j < graphicLimits[i].moduleGraphic.Count; j++)
                {
                    // Markers are still pooled under graphicContainer; moduleContainer is only
                    // handed to their Initialize as the parent.
                    CreateGraphics(graphicLimits[i].moduleGraphic[j], moduleContainer);
                }
            }
        }
        _graphicLimitsOn = true;
    }

    public void HideLimits()
    {
        // Moved children rejoin graphicContainer deactivated, so the pool lists can reuse them.
        foreach (Transform child in moduleContainer)
        {
            child.SetParent(graphicContainer);
            child.gameObject.SetActive(false);
        }
        _graphicLimitsOn = false;
    }

    /// <summary>
    /// Clears the pools and registries, then destroys both containers' children; Destroy takes
    /// effect at the end of the frame. Tweens are snapped with zero duration, alternate-dimmed
    /// objects are restored, objects switched off by any graphic state are re-enabled, and the time
    /// buttons are unlocked.
    /// </summary>
    public void ResetGraphics()
    {
        arrows.Clear();
        circles.Clear();
        squares.Clear();
        graphicRects.Clear();
        workerNames.Clear();

        IsVisible = false;

        foreach (Transform child in graphicContainer)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in moduleContainer)
        {
            Destroy(child.gameObject);
        }
        maskImage.DOKill();
        screenImage.DOKill();
        dimmerMover.DOKill();
        maskImage.DOFade(1, 0);
        screenImage.DOFade(0, 0);
        dimmerMover.DOFade(0, 0);

        if (dimmerItems.Count > 0)
        {
            ReparentDimmerObjects();
        }
        // Only objects that were disabled are turned back on; see UnToggleAll.
        UnToggleAll();
        HideLimits();

        TogglePause(false);

    }

    /// <summary>
    /// Only the three marker kinds have prefabs; every other kind gets null.
    /// </summary>
    private GameObject SpawnItem(TutorialShowItems item)
    {
        if (item == TutorialShowItems.Arrow)
            return GetItem(arrows, arrowPrefab);
        if (item == TutorialShowItems.Circle)
            return GetItem(circles, circlePrefab);
        if (item == TutorialShowItems.Square)
            return GetItem(squares, squarePrefab);
        return null;
    }

    /// <summary>
    /// Reuses the first inactive object in the list, otherwise instantiates a new one under
    /// graphicContainer. Each pool grows to the largest number of that kind shown at once.
    /// </summary>
    private GameObject GetItem(List<GameObject> list, GameObject prefab)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i].activeSelf)
            {
                list[i].SetActive(true);
                return list[i];
            }
        }
        GameObject newItem = Instantiate(prefab, graphicContainer);
        list.Add(newItem);
        return newItem;
    }

    /// <summary>
    /// Returns a Transform or RectTransform, or null when the method finds nothing that qualifies.
    /// </summary>
    private object GetTargetObject(TutorialGraphicItem item)
    {
        if (item.targetMethod == TutorialTarget.TargetObject)
        {
            if (item.targetActive)
            {
                // TargetObject checks only activeSelf, not the hierarchy, and does no CanvasGroup
                // check.
                if (!item.targetObject.gameObject.activeSelf)
                {
                    return null;
                }
            }
            return item.targetObject;
        }
        else if (item.targetMethod == TutorialTarget.FindByName)
        {
            // GameObject.Find returns only active objects, found by exact name.
            GameObject go = GameObject.Find(item.targetName);
            if (go != null)
            {
                return GetTransform(item, go);
            }
        }
        else if (item.targetMethod == TutorialTarget.FindChildByName)
        {
            // Searches only direct children and returns the first whose name contains targetName
            // as a case-sensitive substring.
            foreach (RectTransform child in item.targetObject)
            {
                if (child.name.Contains(item.targetName))
                {
                    return GetTransform(item, child.gameObject);
                }
            }
        }
        else if (item.targetMethod == TutorialTarget.RandomChild)
        {
            // With no children nothing is returned; GetRandomChild relies on this check.
            if (item.targetObject.childCount > 0)
            {
                GameObject randomChild = GetRandomChild(item);
                if (randomChild != null)
                {
                    return GetTransform(item, randomChild);
                }
            }
        }
        else if (item.targetMethod == TutorialTarget.SpecialRect)
        {
            // Each registered entry is matched by id against the current bark and then the
            // contextual bark, and by targetName. A rect is preferred over a form.
            for (int i = 0; i < graphicRects.Count; i++)
            {
                if (GameManager.Tutorial.CurrentBark != null && GameManager.Tutorial.CurrentBark.bark.id == graphicRects[i].id && item.targetName == graphicRects[i].targetName)
                {
                    if (graphicRects[i].rect != null)
                    {
                        if (graphicRects[i].cameraMove)
                        {
                            // The camera move is used up on first lookup, so later rebuilds of the
                            // same bark do not move the camera again. It always lasts 0.5 s.
                            graphicRects[i].cameraMove = false;
                            GameManager.UIManager.targetCamera.MoveToPosition(graphicRects[i].rect.position + graphicRects[i].cameraOffset, graphicRects[i].cameraZoom > 0 ? graphicRects[i].cameraZoom : Camera.main.orthographicSize, 0.5f);
                        }
                        return graphicRects[i].rect;
                    }
                    else if (graphicRects[i].form != null)
                    {
                        if (graphicRects[i].cameraMove)
                        {
                            graphicRects[i].cameraMove = false;
                            GameManager.UIManager.targetCamera.MoveToPosition(graphicRects[i].form.position + graphicRects[i].cameraOffset, graphicRects[i].cameraZoom > 0 ? graphicRects[i].cameraZoom : Camera.main.orthographicSize, 0.5f);
                        }
                        return graphicRects[i].form;
                    }
                }

                if (GameManager.Tutorial.ContextualBark != null && GameManager.Tutorial.ContextualBark.bark.id == graphicRects[i].id && item.targetName == graphicRects[i].targetName)
                {
                    if (graphicRects[i].rect != null)
                    {
                        if (graphicRects[i].cameraMove)
                        {
                            graphicRects[i].cameraMove = false;
                            GameManager.UIManager.targetCamera.MoveToPosition(graphicRects[i].rect.position + graphicRects[i].cameraOffset, graphicRects[i].cameraZoom > 0 ? graphicRects[i].cameraZoom : Camera.main.orthographicSize, 0.5f);
                        }
                        return graphicRects[i].rect;
                    }
                    else if (graphicRects[i].form != null)
                    {
                        if (graphicRects[i].cameraMove)
                        {
                            graphicRects[i].cameraMove = false;
                            GameManager.UIManager.targetCamera.MoveToPosition(graphicRects[i].form.position + graphicRects[i].cameraOffset, graphicRects[i].cameraZoom > 0 ? graphicRects[i].cameraZoom : Camera.main.orthographicSize, 0.5f);
                        }
                        return graphicRects[i].form;
                    }
                }
            }
        }
        else if (item.targetMethod == TutorialTarget.GetProcessName)
        {
        }
        else if (item.targetMethod == TutorialTarget.FindTextByLocalization)
        {
            // The localized text for targetName must equal a descendant's text exactly; the result
            // is the RectTransform of that text's parent.
            string find = Localize.GetText(item.targetName);
            TextMeshProUGUI[] tmps = item.targetObject.GetComponentsInChildren<TextMeshProUGUI>();
            for (int i = 0; i < tmps.Length; i++)
            {
                if (tmps[i].text == find)
                {
                    RectTransform textRect = tmps[i].transform.parent.GetComponent<RectTransform>();
                    if (textRect != null)
                    {
                        return textRect;
                    }
                }
            }
        }
        else if (item.targetMethod == TutorialTarget.FindWorkerPromotion)
        {
            // Registered names are tried in insertion order and the first one found wins. The row
            // component is looked up two levels above the text, and the worker id is not used
            // here.
            for (int i = 0; i < workerNames.Count; i++)
            {
                TextMeshProUGUI[] tmps = item.targetObject.GetComponentsInChildren<TextMeshProUGUI>();

                for (int j = 0; j < tmps.Length; j++)
                {
                    if (tmps[j].text == workerNames[i].workerName)
                    {
                        LedgerWorkersListElement workerElement = tmps[j].transform.parent.parent.GetComponent<LedgerWorkersListElement>();

                        if (workerElement != null)
                        {
                            return workerElement.GetPromotionButton();
                        }
                    }
                }
            }
        }
        else if (item.targetMethod == TutorialTarget.FindUnusedCultivators)
        {
            EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

            // Selects entities that have both Cultivator and MultiPhaseEquipment and are neither
            // planned for construction nor under construction.
            EntityQuery cultivatorsQuery = manager.CreateEntityQuery(
                new EntityQueryDesc()
                {
                    All = new ComponentType[]
                    {
                    ComponentType.ReadOnly<Cultivator>(), ComponentType.ReadOnly<MultiPhaseEquipment>()
                    },
                    None = new ComponentType[]
                    {
                    ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>()
                    }
                }
            );

            NativeArray<Entity> cultivatorEntities = cultivatorsQuery.ToEntityArray(Allocator.Temp);
            foreach (var cultivatorEntity in cultivatorEntities)
            {
                var cui = manager.GetComponentData<MultiPhaseEquipment>(cultivatorEntity);
                // Only entities whose MultiPhaseEquipment.ItemId is Guid.Empty are taken.
                if (cui.ItemId == Guid.Empty)
                {
                    MonoPrefabState monoPrefabState = manager.GetComponentData<MonoPrefabState>(cultivatorEntity);
                    // The entity is mapped to its spawned GameObject through
                    // MonoPrefabState.SpawnIndex.
                    AssetManager.SpawnedObject cultivatorMonoPrefab = GameManager.AssetManager.GetSpawnedObject(monoPrefabState.SpawnIndex);
                    if (!_usedCultivators.Contains(cultivatorMonoPrefab.gameObject))
                    {
                        // The Temp array and the query are disposed before the early return as
                        // well as after the loop.
                        cultivatorEntities.Dispose();
                        cultivatorsQuery.Dispose();

                        _usedCultivators.Add(cultivatorMonoPrefab.gameObject);
                        return cultivatorMonoPrefab.gameObject.transform;
                    }
                }
            }

            cultivatorEntities.Dispose();
            cultivatorsQuery.Dispose();
        }

        return null;
    }

    /// <summary>
    /// Starts at a random index and walks circularly through at most childCount children, returning
    /// the first that passes. With 4 children and a start at 2, it tries 2, 3, 0 and 1. When
    /// targetActive is off, the start child is returned at once; if none pass, the result is null.
    /// </summary>
    private GameObject GetRandomChild(TutorialGraphicItem item)
    {
        GameObject go = null;
        int next = UnityEngine.Random.Range(0, item.targetObject.childCount);

        int count = 0;
        bool found = false;

        while (!found)
        {
            Transform child = item.targetObject.GetChild(next);

            if (item.targetActive)
            {
                if (child.gameObject.activeSelf)
                {
                    CanvasGroup group = child.GetComponent<CanvasGroup>();

                    if (group != null)
                    {
                        if (group.alpha >= 0.99f)
                        {
                            go = child.gameObject;
                            found = true;
                        }
                    }
                    else
                    {
                        go = child.gameObject;
                        found = true;
                    }
                }
            }
            else
            {
                go = child.gameObject;
                found = true;
            }
            next++;

            if (next >= item.targetObject.childCount)
                next = 0;

            count++;

            if (count >= item.targetObject.childCount)
                found = true;
        }
        return go;
    }

    /// <summary>
    /// The activeSelf check applies only when targetActive is set, but the CanvasGroup alpha check
    /// of at least 0.99 always applies. A RectTransform is returned in preference to the plain
    /// transform.
    /// </summary>
    private object GetTransform(TutorialGraphicItem item, GameObject go)
    {
        if (item.targetActive)
        {
            if (!go.gameObject.activeSelf)
            {
                return null;
            }
        }

        CanvasGroup canvasGroup = go.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            if (canvasGroup.alpha < 0.99f)
            {
                return null;
            }
        }

        RectTransform rect = go.GetComponent<RectTransform>();
        if (rect != null)
        {
            return rect;
        }
        else
        {
            return go.transform;
        }
    }

    public void PlayAnimation()
    {
        animationSequence?.Play();
    }

    /// <summary>
    /// The RectTransform overload always stores zoom 0, so the camera keeps its current size for
    /// these. With forceUpdate the existing entry is replaced or a new one added; otherwise an
    /// entry is added only if no live entry has the same id and targetName. Graphics are rebuilt in
    /// both cases.
    /// </summary>
    public void AddGraphicRect(string id, string targetName, RectTransform rect, bool forceUpdate = false, bool cameraMove = false, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false,false))
            return;
        if (forceUpdate)
        {
            UpdateGraphicRect(id, targetName, rect, cameraMove, 0f, cameraOffsetX, cameraOffsetY);
        }
        else if (AllowGraphicRect(id, targetName))
        {
            graphicRects.Add(new TutorialGraphicRect(id, targetName, rect, cameraMove, 0f, cameraOffsetX, cameraOffsetY));
        }
        UpdateGraphics();
    }

    /// <summary>
    /// Same rules as the RectTransform overload, but this one stores a camera zoom.
    /// </summary>
    public void AddGraphicRect(string id, string targetName, Transform form, bool forceUpdate = false, bool cameraMove = false, float cameraZoom = 0f, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
            return;

        if (forceUpdate)
        {
            UpdateGraphicRect(id, targetName, form, cameraMove, cameraZoom, cameraOffsetX, cameraOffsetY);
        }
        else if (AllowGraphicRect(id, targetName))
        {
            graphicRects.Add(new TutorialGraphicRect(id, targetName, form, cameraMove, cameraZoom, cameraOffsetX, cameraOffsetY));
        }
        UpdateGraphics();
    }

    /// <summary>
    /// Entries whose rect and form are both null are pruned first; Unity's overloaded == makes
    /// destroyed objects compare equal to null. Only the first match is updated. Its form is left
    /// as it was, and rect takes priority in SpecialRect lookups.
    /// </summary>
    private void UpdateGraphicRect(string id, string targetName, RectTransform rect, bool cameraMove, float cameraZoom = 0f, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        RemoveEmptyGraphicRects();
        bool found = false;
        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName)
            {
                graphicRects[i].rect = rect;
                graphicRects[i].cameraZoom = cameraZoom;
                graphicRects[i].cameraMove = cameraMove;
                graphicRects[i].cameraOffset = new Vector2(cameraOffsetX, cameraOffsetY);
                found = true;
                break;
            }
        }
        if (!found)
        {
            graphicRects.Add(new TutorialGraphicRect(id, targetName, rect, cameraMove, cameraZoom, cameraOffsetX, cameraOffsetY));
        }
    }

    /// <summary>
    /// Mirror of the RectTransform update, setting form instead; any rect already on the entry
    /// still takes priority.
    /// </summary>
    private void UpdateGraphicRect(string id, string targetName, Transform form, bool cameraMove, float cameraZoom = 0f, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        RemoveEmptyGraphicRects();
        bool found = false;
        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName)
            {
                graphicRects[i].form = form;
                graphicRects[i].cameraZoom = cameraZoom;
                graphicRects[i].cameraMove = cameraMove;
                graphicRects[i].cameraOffset = new Vector2(cameraOffsetX, cameraOffsetY);
                found = true;
                break;
            }
        }
        if (!found)
        {
            graphicRects.Add(new TutorialGraphicRect(id, targetName, form, cameraMove, cameraZoom, cameraOffsetX, cameraOffsetY));
        }
    }

    /// <summary>
    /// Pruning first means an entry whose targets were destroyed no longer blocks a new
    /// registration under the same key.
    /// </summary>
    public bool AllowGraphicRect(string id, string targetName)
    {
        RemoveEmptyGraphicRects();
        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName)
            {
                return false;
            }
        }
        return true;
    }

    private void RemoveEmptyGraphicRects()
    {
        // The loop runs backwards so RemoveAt does not skip the element after each removal.
        for (int i = graphicRects.Count - 1; i > -1; i--)
        {
            if (graphicRects[i].rect == null && graphicRects[i].form == null)
            {
                graphicRects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Removes only the first entry with this key, without pruning, and then rebuilds.
    /// </summary>
    public void RemoveGraphicRect(string id, string targetName)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
            return;

        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName)
            {
                graphicRects.RemoveAt(i);
                break;
            }
        }
        UpdateGraphics();
    }

    /// <summary>
    /// Removes the entry only if it holds this exact rect, so one caller cannot remove another's
    /// registration under the same key.
    /// </summary>
    public void RemoveGraphicRect(string id, string targetName, RectTransform rect)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled(false, false))
            return;

        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName && graphicRects[i].rect == rect)
            {
                graphicRects.RemoveAt(i);
                break;
            }
        }
        UpdateGraphics();
    }

    /// <summary>
    /// The first entry with the key decides the result; if its targets were destroyed, it reports
    /// false.
    /// </summary>
    public bool GraphicsRectExists(string id, string targetName)
    {
        for (int i = 0; i < graphicRects.Count; i++)
        {
            if (graphicRects[i].id == id && graphicRects[i].targetName == targetName)
            {
                if (graphicRects[i].rect != null || graphicRects[i].form != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Names are de-duplicated by the id and name pair, so the same name under two ids is stored
    /// twice.
    /// </summary>
    public void AddWorkerName(string id, string name)
    {
        if (AllowWorkerName(id, name))
        {
            workerNames.Add(new TutorialGraphicWorker(id, name));
        }
    }

    private bool AllowWorkerName(string id, string name)
    {
        for (int i = 0; i < workerNames.Count; i++)
        {
            if (workerNames[i].id == id && workerNames[i].workerName == name)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Applies every toggle entry of every graphic state whose id matches the bark. Nothing is
    /// reverted when the bark changes; only UnToggleAll does that.
    /// </summary>
    private void ToggleObjects(TutorialBarkContainer barkContainer)
    {
        for (int i = 0; i < graphicStates.Count; i++)
        {
            if (graphicStates[i].id == barkContainer.bark.id)
            {
                for (int j = 0; j < graphicStates[i].toggleObjects.Count; j++)
                {
                    if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.EnableGameObject)
                    {
                        ToggleObject(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, true);
                    }
                    else if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.DisableGameObject)
                    {
                        ToggleObject(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, false);
                    }
                    else if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.EnableSelectable)
                    {
                        ToggleSelectable(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, true);
                    }
                    else if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.DisableSelectable)
                    {
                        ToggleSelectable(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// affectChildren reaches direct children only, not deeper descendants.
    /// </summary>
    private void ToggleObject(GameObject item, bool children, bool value)
    {
        item.SetActive(value);
        if (children)
        {
            foreach (Transform child in item.transform)
            {
                child.gameObject.SetActive(value);
            }
        }
    }

    private void ToggleSelectable(GameObject item, bool children, bool value)
    {
        SetSelectable(item, value);
        if (children)
        {
            foreach (Transform child in item.transform)
            {
                SetSelectable(child.gameObject, value);
            }
        }
    }

    /// <summary>
    /// A null object or one without a Selectable is ignored.
    /// </summary>
    private void SetSelectable(GameObject item, bool value)
    {
        if (item == null)
            return;
        Selectable select = item.GetComponent<Selectable>();
        if (select != null)
        {
            select.interactable = value;
        }
    }

    /// <summary>
    /// Only entries that disable something are reverted, by re-enabling them, across all states
    /// regardless of bark. Objects turned on by Enable entries stay on.
    /// </summary>
    private void UnToggleAll()
    {
        for (int i = 0; i < graphicStates.Count; i++)
        {
            for (int j = 0; j < graphicStates[i].toggleObjects.Count; j++)
            {
                if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.DisableGameObject)
                {
                    ToggleObject(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, true);
                }
                else if (graphicStates[i].toggleObjects[j].toggleMethod == TutorialDisable.DisableSelectable)
                {
                    ToggleSelectable(graphicStates[i].toggleObjects[j].toggleObject, graphicStates[i].toggleObjects[j].affectChildren, true);
                }
            }
        }
    }

    /// <summary>
    /// Uses the tutorial's CompareStrings rule instead of exact equality and returns the parent
    /// RectTransform of the first matching text, or null.
    /// </summary>
    private RectTransform GetChildRectByName(RectTransform targetRect, string targetName)
    {
        TextMeshProUGUI[] subtexts = targetRect.GetComponentsInChildren<TextMeshProUGUI>();
        for (int j = 0; j < subtexts.Length; j++)
        {
            if (GameManager.Tutorial.CompareStrings(subtexts[j].text, targetName))
            {
                RectTransform textRect = subtexts[j].transform.parent.GetComponent<RectTransform>();
                if (textRect != null)
                {
                    return textRect;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Canvases are updated first so local positions reflect the current layout. The result is the
    /// negated sum of viewport and target local positions, zeroed on axes the scroll rect cannot
    /// move. For example, a viewport at (0,0), a target at (0,-300) and vertical-only scrolling
    /// give (0,300). The value is only returned, not applied.
    /// </summary>
    public Vector2 SnapScrollrect(ScrollRect scrollRect, RectTransform target)
    {
        Canvas.ForceUpdateCanvases();
        Vector2 anchor = scrollRect.viewport.localPosition;

        if (target != null)
        {
            Vector2 point = target.localPosition;

            float x = 0f - (anchor.x + point.x);
            float y = 0f - (anchor.y + point.y);

            if (scrollRect.horizontal == false)
            {
                x = 0f;
            }

            if (scrollRect.vertical == false)
            {
                y = 0f;
            }
            return new Vector2(x, y);
        }
        else
        {
            return new Vector2(0, 0);
        }
    }

    public void NotificationHightlight(bool toggle)
    {
        if (toggle)
        {
            GameManager.UIManager.notificationPanel.Highlight(false, true);
        }
        else
        {
            GameManager.UIManager.notificationPanel.StopForcedHighlight();
        }
    }

    /// <summary>
    /// Passing true locks all three time buttons and false unlocks them; ResetGraphics passes
    /// false.
    /// </summary>
    public void TogglePause(bool pause)
    {
        timePause.interactable = !pause;
        timePlay.interactable = !pause;
        timeForward.interactable = !pause;
    }

    /// <summary>
    /// The rect is tested with Camera.main, and the caller computes the point with the same camera.
    /// </summary>
    private bool CheckVisibility(RectTransform rectTransform, Vector3 point)
    {
        return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, point, Camera.main);
    }
}
