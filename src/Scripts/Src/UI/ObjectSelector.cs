/*
 * Highlights world objects under the pointer that carry a MonoPrefabPopupTrigger and forwards
 * clicks to them. While Enabled, each Update first raycasts the pointer against the UI, and a hit
 * on the UI layer clears any hover. Otherwise a 2D physics ray from the main camera looks for the
 * first trigger. A new trigger is wrapped in an ObjectElement, stored as _currentObject, tinted
 * with highlightColor and told OnHover. Enabled starts false; Initialize turns it on after
 * subscribing the click action and caching the camera and the UI layer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using Spine.Unity;

/// <summary>
/// Wraps the hovered trigger together with the Spine skeleton to tint. The skeleton is looked up on
/// the trigger's object and then on its direct parent, and is null if neither has one.
/// </summary>
public class ObjectElement
{
    /// <summary>
    /// A new ObjectElement is created for each new hover, so this flag starts false every time.
    /// </summary>
    public bool clicked;
    public MonoPrefabPopupTrigger trigger;
    public SkeletonAnimation animation;

    public ObjectElement(MonoPrefabPopupTrigger trigger_)
    {
        trigger = trigger_;
        animation = GetSkeletonAnimation(trigger.gameObject);
    }

    private SkeletonAnimation GetSkeletonAnimation(GameObject target)
    {
        SkeletonAnimation animation = target.GetComponent<SkeletonAnimation>();

        if (animation != null)
        {
            return animation;
        }

        if (target.transform.parent)
        {
            animation = target.transform.parent.GetComponent<SkeletonAnimation>();

            if (animation != null)
            {
                return animation;
            }
        }
        
        return null;
    }
}

public class ObjectSelector : MonoBehaviour
{
    public bool Enabled { get; set; }
    public Color highlightColor;

    private ObjectElement _currentObject;
    private ObjectElement _tempObject;

    private List<RaycastResult> _results = new List<RaycastResult>();
    private List<ObjectElement> _objects;
    private Coroutine _gatherRoutine;
    private Camera _mainCamera;
    private Ray _raycast;
    private RaycastHit2D[] _hits;
    private int _UILayer;
    private bool _isActive;
    private System.Action<InputAction.CallbackContext> _clickHandler;

    public void Initialize()
    {
        _clickHandler = context => OnClick();
        GameManager.Input.Actions.MainView.Click.performed += _clickHandler;
        _objects = new List<ObjectElement>();
        _results = new List<RaycastResult>();
        _UILayer = LayerMask.NameToLayer("UI");
        _mainCamera = Camera.main;
        Enabled = true;
    }

    public void OnDestroy()
    {
        if (GameManager.HasInstance && _clickHandler != null)
        {
            GameManager.Input.Actions.MainView.Click.performed -= _clickHandler;
        }
    }

    public GameObject GetCurrentObject()
    {
        if (_currentObject != null)
        {
            return _currentObject.trigger.gameObject;
        }

        return null;
    }

    private void Update()
    {
        if (!Enabled)
        {
            return;
        }
        
        if (RaycastUI() != null)
        {
            DeselectLastObject();
            return;
        }

        MonoPrefabPopupTrigger trigger = null;
        
        _raycast = _mainCamera.ScreenPointToRay(Input.mousePosition);
        _hits = Physics2D.RaycastAll(_raycast.origin, _raycast.direction);
        
        if (_hits.Length > 0)
        {
            // Hits come sorted by distance. A Tooltip collider hit before any trigger stops the
            // search and leaves trigger null.
            for (int i = 0; i < _hits.Length; i++)
            {
                if (_hits[i].collider.GetComponent<Tooltip>() != null)
                {
                    break;
                }

                trigger = _hits[i].collider.GetComponent<MonoPrefabPopupTrigger>();

                if (trigger != null)
                {
                    break;
                }
            }   
        }

        if (trigger == null)
        {
            DeselectLastObject();
            return;
        }

        // While a panel is open or entity panels or popups are blocked, the current hover is
        // neither changed nor cleared.
        if (GameManager.UIManager.ActiveMonoPanel != null || GameManager.UIManager.BlockEntityPanels || GameManager.UIManager.BlockPopups)
        {
            return;
        }
        
        // When the pointer stays on the same trigger nothing happens, so the highlight and
        // OnHover(true) fire once per hover.
        if (trigger != _currentObject?.trigger)
        {
            if (_currentObject != null)
            {
                DeselectLastObject();
            }
            
            if (trigger != null && GameManager.UIManager.ActiveMonoPanel == null)
            {
                _currentObject = new ObjectElement(trigger);
                Highlight(_currentObject, true);
                _currentObject.trigger.OnHover(true);
            }
        }
    }

    private void DeselectLastObject()
    {
        if (_currentObject != null)
        {
            if (_currentObject.trigger != null)
            {
                _currentObject.trigger.OnHover(false);
            }

            Highlight(_currentObject, false);
            _currentObject = null;
        }
    }

    /// <summary>
    /// Returns the first result on the UI layer and ignores hits on other layers. A pointerId of -1
    /// is the event system's left mouse button.
    /// </summary>
    public GameObject RaycastUI()
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current);
        eventData.position = Input.mousePosition;
        eventData.pointerId = -1;
        _results.Clear();
        EventSystem.current.RaycastAll(eventData, _results);

        for (int i = 0; i < _results.Count; i++)
        {
            if (_results[i].gameObject.layer == _UILayer)
            {
                return _results[i].gameObject;
            }
        }
        
        return null;
    }

    /// <summary>
    /// Clicks alternate on one hover. The first calls trigger.OnClick and sets clicked, and the
    /// next only resets the flag, so three clicks call OnClick on the first and third.
    /// </summary>
    private void OnClick()
    {
        if (Enabled && _currentObject != null && _currentObject.trigger != null)
        {
            if (_currentObject.clicked)
            {
                _currentObject.clicked = false;
                return;
            }
            
            _currentObject.clicked = true;
            _currentObject.trigger.OnClick();
        }
    }

    /// <summary>
    /// Prefers tinting the Spine skeleton and falls back to a SpriteRenderer on the trigger's
    /// object. Removing the highlight restores white.
    /// </summary>
    private void Highlight(ObjectElement element, bool highlight)
    {
        if (element.animation != null)
        {
            element.animation.Skeleton.SetColor(highlight ? highlightColor : Color.white);
        }
        else if (element.trigger != null && element.trigger.gameObject != null)
        {
            SpriteRenderer renderer = element.trigger.gameObject.GetComponent<SpriteRenderer>();

            if (renderer != null)
            {
                renderer.color = highlight ? highlightColor : Color.white;
            }
        }
    }
}
