using System.Collections;
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class MonoPrefabPopupTrigger : MonoBehaviour
{
    public GameObject mainObject;
    public AssetReference clickPanelPrefab;
    public AssetReference hoverPanelPrefab;
    public UIPanelOptions panelOptions;      // Ignore if toggle on click is true
    public bool panelIsNotRaycast;      // Ignore if toggle on click is true
    public bool toggleOnClick;
    public Entity customEntity;
    public Vector2 worldOffset = Vector2.zero;  // Nudge position

    private EntityUIPanel _hoverPanel;
    private MonoPrefabPopupPanel _clickPanel;
    /// <summary>
    /// This stays false until Start runs, so hover and click calls before then are ignored.
    /// </summary>
    private bool _enabled;

    private Coroutine _hoverDelay;
    private bool _hoverDelayOn;

    private void Start()
    {
        _enabled = true;
        if (mainObject == null)
            mainObject = gameObject;
    }

    public void SetEnabled(bool enable)
    {
        _enabled = enable;


        // Disabling closes only the hover panel. A click panel that is already open stays open.
        if (!enable && _hoverPanel != null)
        {
            GameManager.UIManager.HideEntityPanel(mainObject);
            _hoverPanel = null;
        }
    }

    public void OnHover(bool hover)
    {
        if (hover)
        {
            if (!_enabled)
                return;

            if (toggleOnClick)
                return;

            // No hover popups appear while a mono panel is open.
            if (GameManager.UIManager.ActiveMonoPanel != null)
                return;

            // Only one delay coroutine runs at a time.
            if (!_hoverDelayOn)
                _hoverDelay = StartCoroutine(HoverDelay());
        }
        else
        {
            // Leaving before the delay elapses cancels the pending popup.
            if (_hoverDelayOn)
            {
                _hoverDelayOn = false;
                if (_hoverDelay != null)
                    StopCoroutine(_hoverDelay);
            }

            // Panels that hide themselves on mouse exit and receive raycasts are left to close on
            // their own. Toggle-on-click triggers never close here.
            if (toggleOnClick || ((panelOptions & UIPanelOptions.HideOnMouseExit) != 0 && !panelIsNotRaycast))
                return;

            if (_hoverPanel != null)
            {
                GameManager.UIManager.HideEntityPanel(mainObject);
                _hoverPanel = null;
            }
        }

        TutorialCheck();
    }

    private IEnumerator HoverDelay()
    {
        _hoverDelayOn = true;
        yield return new WaitForSeconds(GameManager.Config.ui.monoPrefabPopupDelay);

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity popupEntity = customEntity;
        // customEntity, when set, takes precedence over the entity looked up for mainObject.
        if (popupEntity == Entity.Null)
            popupEntity = GameManager.AssetManager.GetEntity(mainObject);
        // Removed room content, or an invalid hover prefab key, gets no popup.
        if (popupEntity != Entity.Null && entityManager.HasComponent<RoomContent.Removed>(popupEntity) == false && hoverPanelPrefab.RuntimeKeyIsValid())
        {
            _hoverPanel = GameManager.UIManager.ShowEntityPanel(popupEntity, mainObject, hoverPanelPrefab, panelOptions);
            if ((_hoverPanel != null))
            {
                _hoverPanel.WorldOffset = worldOffset;
            }
        }

        // Clearing these lets the next hover start a fresh delay.
        _hoverDelayOn = false;
        _hoverDelay = null;

        yield return null;
    }

    public void OnClick()
    {
        if (!_enabled)
            return;

        // The Hover panel Which is showing, even if not partially masked, is not receiving the same event as this Pop Up and therefore an Item is being clicked on even if behind the panel.  The hover panel is not receiving raycast hits, which is correct.  OnClick occurs only if a panel is not showing, so we can double check to close it here
        if (_hoverPanel != null)
        {
            var panelRect = _hoverPanel.GetComponent<RectTransform>();
            if (panelRect != null)
            {
                var localMousePos = (Vector2)panelRect.InverseTransformPoint(Input.mousePosition);
                // A click inside the open hover panel is swallowed. A click outside it closes the
                // panel and goes on to open the click panel.
                if (panelRect.rect.Contains(localMousePos))
                {
                    return;
                }
                else
                {
                    GameManager.UIManager.HideEntityPanel(mainObject);
                    _hoverPanel = null;
                }
            }
        }

        Entity popupEntity = customEntity;
        if (popupEntity == Entity.Null)
            popupEntity = GameManager.AssetManager.GetEntity(mainObject);
        // A click panel needs both an entity and a valid prefab key.
        if (popupEntity != Entity.Null && clickPanelPrefab.RuntimeKeyIsValid())
            _clickPanel = GameManager.UIManager.ShowMonoPrefabPopupPanel(popupEntity, mainObject, clickPanelPrefab);
    }

    public void TutorialCheck()
    {
        if (GetComponent<PalletView>()) // Activate bark when showing pallet options.
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_01.3", 1);
            GameManager.Tutorial.Graphics.UpdateGraphics();
        }
    }
}
