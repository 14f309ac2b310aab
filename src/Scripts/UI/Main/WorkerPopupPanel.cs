/*
 * A popup that follows a worker's "Popup" skeleton bone. Show blocks other entity panels and
 * registers this panel with the UI manager. It also takes over the Esc key so the pause action
 * closes the popup, and fills the list element and popup from fresh stats built for the entity.
 * Every frame, Update closes the popup if the animation is gone or the worker is dismissed;
 * otherwise it repositions the popup and periodically refreshes the list popup. Hide reverses each
 * Show step and releases the Addressables instance.
 */
using Spine.Unity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

public class WorkerPopupPanel : MonoPrefabPopupPanel, IHideable
{
    public LedgerWorkersListElement listElement;
    public LedgerWorkersListPopup listPopup;
    public Vector3 offset;

    /// <summary>
    /// With the post-increment test `_frameCount++ &gt; 10`, the counter climbs 0 to 11, fires when
    /// it reads 11, and resets. The contents therefore refresh once every 12 frames.
    /// </summary>
    private const int _updateInterval = 10;
    private int _frameCount;
    private SkeletonAnimation _animation;
    private Spine.Bone _rootBone;

    private RectTransform _parentCanvas;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        GameManager.UIManager.BlockEntityPanels = true;
        GameManager.UIManager.workerPopupPanel = this;

        // Trap the escape key
        GameManager.Input.OverrideEsc(true);
        // Hide removes this handler and turns the Esc override off, pairing with these two steps.
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;

        _animation = targetObject.GetComponent<SkeletonAnimation>();
        _rootBone = _animation.Skeleton.FindBone("Popup");

        LedgerWorkerStats worker_ = new LedgerWorkerStats(this.Entity);
        listElement.Initialize(null, worker_, WorkerListElementType.current, this.gameObject, true);
        listPopup.Initialize(worker_);

        // This canvas rect supplies the width and height used to clamp the popup on screen in
        // UpdatePosition.
        _parentCanvas = (RectTransform)parent.root.GetComponentInChildren<Canvas>().transform;

        AudioManager.PlayAudio("ui_worker_level_window_open");
    }

    public void OnCancelKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public override void Hide()
    {
        GameManager.UIManager.workerPopupPanel = null;

        base.Hide();

        listElement.Clear();

        GameManager.Tutorial.SetBarkGraphicState("CB_16", 2);
        GameManager.Tutorial.SetBarkGraphicState("CB_18", 0, 1);

        GameManager.UIManager.BlockEntityPanels = false;

        GameManager.Input.OverrideEsc(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;

        // ReleaseInstance releases this popup's own GameObject instance, so the cleanup above must
        // happen before it.
        Addressables.ReleaseInstance(gameObject);

        AudioManager.PlayAudio("ui_worker_level_window_close");
    }

    public void Update()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // If the animation or its object has been destroyed, or the worker gains Worker.Dismissed,
        // the popup closes itself before any position update touches the bone.
        if (_animation == null || _animation.gameObject == null || manager.HasComponent<Worker.Dismissed>(Entity))
        {
            Hide();
            return;
        }

        UpdatePosition();

        if(_frameCount++ > _updateInterval)
        {
            listPopup.UpdateContents();
            _frameCount = 0;
        }
    }

    public void UpdatePosition()
    {
        Vector3 position = _rootBone.GetWorldPosition(_animation.transform) + offset;

        RectTransform rectTransform = (RectTransform)transform;
        Vector2 screenPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, position);

        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenPosition, null, out Vector2 localPos);
        // Adding half the reference resolution moves the point to a corner-based origin, matching
        // the 0-to-width and 0-to-height ranges used for clamping below.
        localPos += UIManager.ReferenceResolution / 2;

        Vector2 size = rectTransform.rect.size;
        // Each border is how far the pivot sits from that edge of the popup. For example, a width
        // of 200, pivot x 0.5 and canvas width 1920 give x clamped to [108, 1812] after the 8-unit
        // margin.
        float leftBorder = size.x * rectTransform.pivot.x;
        float rightBorder = _parentCanvas.rect.width - (size.x * (1 - rectTransform.pivot.x));
        float btmBorder = size.y * rectTransform.pivot.y;
        float topBorder = _parentCanvas.rect.height - (size.y * (1 - rectTransform.pivot.y));
        float canvasBorder = 8.0f;

        localPos.x = Mathf.Clamp(localPos.x, leftBorder + canvasBorder, rightBorder - canvasBorder);
        localPos.y = Mathf.Clamp(localPos.y, btmBorder + canvasBorder, topBorder - canvasBorder);

        rectTransform.anchoredPosition = localPos;
    }
}
