/*
 * Drives the info-mode overlay: when info mode turns on or off it shows or hides the overlay and
 * picks the help panel that fits the view on screen, and Show places a text panel beside a UI
 * element or world object. Every panel change goes through UpdatePanels, which records the wanted
 * panel and restarts a short delayed coroutine, so rapid calls collapse into the last one. That
 * coroutine deactivates all panels and activates the chosen one, and a frame later each active
 * panel's height is capped. Initialize must be called before any events arrive, and OnDestroy
 * removes its subscriptions.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class InfoModePanel : MonoBehaviour
{
    public GameObject backgroundImage = default!;
    public TextMeshProUGUI infoModeActive = default!;
    public GameObject showPanel = default!;
    public RectTransform mainPanel = default!;
    public RectTransform ledgerPanel = default!;
    public RectTransform alchemyPanel = default!;
    public RectTransform productPanel = default!;
    public RectTransform constructionPanel = default!;
    public RectTransform researchPanel = default!;
    public RectTransform textPanel = default!;
    public TextMeshProUGUI textContent = default!;

    private GameObject? _currentPanel;
    private GameObject? _newPanel;
    private Coroutine? _panelRoutine;
    public GameObject toggleButton = default!;
    public GameObject toggleButtonResearch = default!;

    /// <summary>
    /// Subscribes to the locale and info-mode events and sets the button tooltips; nothing in this
    /// class subscribes on its own, so a caller must invoke this once after GameManager exists.
    /// </summary>
    public void Initialize()
    {
        GameManager.Instance.OnLocaleChanged += OnLocaleChanged;
        GameManager.InfoMode.OnInfoModeActive += OnInfoModeActive;
        SetTooltip();
    }

    private void OnDestroy()
    {
        // GameManager may already be gone when this object is destroyed, so unsubscribing is
        // guarded by HasInstance.
        if(GameManager.HasInstance)
        {
            GameManager.Instance.OnLocaleChanged -= OnLocaleChanged;
            GameManager.InfoMode.OnInfoModeActive -= OnInfoModeActive;
        }
    }

    private void OnLocaleChanged()
    {
        SetTooltip();
    }

    /// <summary>
    /// Fills the localized template's {key} placeholder with the current binding's display string,
    /// which is why it reruns on every locale change; the normal and research toggle buttons get
    /// the same text.
    /// </summary>
    private void SetTooltip()
    {
        string tippy = Localize.GetText("UI/InfoMode/Tooltip");
        string key = GameManager.Input.Actions.MainView.InfoModeToggle.GetBindingDisplayString();
        tippy = tippy.Replace("{key}", key);

        toggleButton.GetComponent<Tooltip>().SetText(tippy);
        toggleButtonResearch.GetComponent<Tooltip>().SetText(tippy);
    }

    public void OnToggleInfoMode()
    {
        // Only flips the state; the visible update comes back through the OnInfoModeActive event.
        GameManager.InfoMode.InfoModeToggle(!GameManager.InfoMode.InfoModeActive);
    }

    private void OnInfoModeActive(bool value)
    {
        showPanel.SetActive(value);
        backgroundImage.SetActive(value);
        // Passing false selects the panel for the currently visible view instead of the text
        // panel, so any shown text is replaced.
        UpdatePanels(false);
    }

    /// <summary>
    /// A world Transform is projected to screen space through Camera.main, while a RectTransform is
    /// measured as a UI element.
    /// </summary>
    public void Show(string id, InfoModePosition position, Transform transform) => SetPanel(id, position, null, transform);
    public void Show(string id, InfoModePosition position, RectTransform rectTransform) => SetPanel(id, position, rectTransform, null);
    public void Hide() => UpdatePanels(false);

    /// <summary>
    /// Localizes id into the text panel, then computes a pivot and a position so the panel sits
    /// beside the target and opens toward the screen centre. In normal mode the position is offset
    /// by the target's size, and the pivot flips on each axis where the target lies past the screen
    /// midpoint. Example on a 1920x1080 screen: a 100x40 element centred at (1500, 300) gives
    /// direction (1, 0) and offset (-50, 20). The panel's bottom-right pivot therefore lands at
    /// (1450, 320), just left of the element.
    /// </summary>
    private void SetPanel(string id, InfoModePosition position, RectTransform? targetRectTransform, Transform? targetTransform)
    {
        textContent.SetText(Localize.GetText(id));

        Vector3 position2 = Vector3.zero;
        Vector2 direction = Vector2.zero;

        if (position == InfoModePosition.normal)
        {
            Vector3 targetPosition = Vector3.zero;
            Vector3 targetOffset = Vector3.zero;
            if (targetRectTransform != null)
            {
                targetPosition = targetRectTransform.TransformPoint(targetRectTransform.rect.center);
                targetOffset = new Vector3(targetRectTransform.rect.width / 2, targetRectTransform.rect.height / 2, 0f);
            }
            else if (targetTransform != null)
            {
                // For world objects the offset comes from the sprite's projected bounds, or is
                // zero without a SpriteRenderer.
                targetPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, targetTransform.position);
                targetOffset = GetTransformOffset(targetTransform, true, true);
            }

            if (targetPosition.x > Screen.width / 2f)
            {
                direction.x = 1;
                targetOffset.x = -targetOffset.x;
            }
            if (targetPosition.y > Screen.height / 2f)
            {
                direction.y = 1;
                targetOffset.y = -targetOffset.y;
            }

            position2 = targetPosition + targetOffset;
        }
        else if (position == InfoModePosition.center)
        {
            // Centre mode ignores the target: a middle pivot placed at the screen centre.
            direction = new Vector2(0.5f, 0.5f);
            position2 = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        }
        else if (position == InfoModePosition.centerX)
        {
            // centerX keeps normal mode's vertical flip but pins the panel horizontally to the
            // screen centre with a middle pivot; centerY below is the mirror case on the other
            // axis.
            Vector3 targetPosition = Vector3.zero;
            Vector3 targetOffset = Vector3.zero;
            if (targetRectTransform != null)
            {
                targetPosition = targetRectTransform.TransformPoint(targetRectTransform.rect.center);
                targetOffset = new Vector3(0, targetRectTransform.rect.height / 2, 0f);
            }
            else if (targetTransform != null)
            {
                targetPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, targetTransform.position);
                targetOffset = GetTransformOffset(targetTransform, true, false);
            }

            if (targetPosition.y > Screen.height / 2f)
            {
                direction.y = 1;
                targetOffset.y = -targetOffset.y;
            }

            direction.x = 0.5f;
            targetPosition.x = Screen.width / 2f;

            position2 = targetPosition + targetOffset;
        }
        else if (position == InfoModePosition.centerY)
        {
            Vector3 targetPosition = Vector3.zero;
            Vector3 targetOffset = Vector3.zero;
            if (targetRectTransform != null)
            {
                targetPosition = targetRectTransform.TransformPoint(targetRectTransform.rect.center);
                targetOffset = new Vector3(targetRectTransform.rect.width / 2, 0, 0f);
            }
            else if (targetTransform != null)
            {
                targetPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, targetTransform.position);
                targetOffset = GetTransformOffset(targetTransform, false, true);
            }

            if (targetPosition.x > Screen.width / 2f)
            {
                direction.x = 1;
                targetOffset.x = -targetOffset.x;
            }

            direction.y = 0.5f;
            targetPosition.y = Screen.height / 2f;

            position2 = targetPosition + targetOffset;
        }

        // The pivot selects which corner or edge lands on position2, so the panel extends away
        // from the target.
        textPanel.pivot = direction;
        textPanel.position = position2;

        UpdatePanels(true);
    }

    /// <summary>
    /// Priority order: an explicit text request wins, then the ledger and then the product view.
    /// The product view is checked before alchemyView, through which it is reached. After those
    /// come alchemy, construction and the research tree, with the main panel as the fallback.
    /// </summary>
    public void UpdatePanels(bool showText)
    {
        if(showText)
        {
            _newPanel = textPanel.gameObject;
        }
        else if (GameManager.UIManager.ledgerPanel.IsVisible)
        {
            _newPanel = ledgerPanel.gameObject;
        }
        else if (GameManager.UIManager.alchemyView.productView.IsVisible)
        {
            _newPanel = productPanel.gameObject;
        }
        else if (GameManager.UIManager.alchemyView.IsVisible)
        {
            _newPanel = alchemyPanel.gameObject;
        }
        else if (GameManager.ConstructionManager.IsActive)
        {
            _newPanel = constructionPanel.gameObject;
        }
        else if (GameManager.UIManager.researchTree.IsVisible)
        {
            _newPanel = researchPanel.gameObject;
        }
        else
        {
            _newPanel = mainPanel.gameObject;
        }

        // Stopping a pending switch means only the latest request within the 0.2 s window takes
        // effect.
        if (_panelRoutine is not null)
        {
            StopCoroutine(_panelRoutine);
        }
        _panelRoutine = StartCoroutine(TogglePanelDelay());
    }

    /// <summary>
    /// After 0.2 s it turns every panel off, activates the selected one and remembers it as
    /// current; resizing waits one more frame in ResizeDelay.
    /// </summary>
    private IEnumerator TogglePanelDelay()
    {
        yield return new WaitForSeconds(0.2f);

        textPanel.gameObject.SetActive(false);
        mainPanel.gameObject.SetActive(false);
        ledgerPanel.gameObject.SetActive(false);
        alchemyPanel.gameObject.SetActive(false);
        productPanel.gameObject.SetActive(false);
        constructionPanel.gameObject.SetActive(false);
        researchPanel.gameObject.SetActive(false);

        if (_currentPanel != null)
        {
            _currentPanel.SetActive(false);
        }

        if (_newPanel != null)
        {
            _newPanel.SetActive(true);
            _currentPanel = _newPanel;
            StartCoroutine(ResizeDelay());
        }
    }

    private IEnumerator ResizeDelay()
    {
        // Waits one frame so the layout pass can size the newly activated panel before its height
        // is checked.
        yield return null;

        Resize(mainPanel);
        Resize(ledgerPanel);
        Resize(alchemyPanel);
        Resize(productPanel);
        Resize(constructionPanel);
        Resize(researchPanel);
        Resize(textPanel);
    }

    /// <summary>
    /// Caps the height of an active panel at 800 when the panel has a ContentSizeFitter. Above that
    /// height, fitting is switched to Unconstrained and the height is set to exactly 800; otherwise
    /// PreferredSize fitting is restored. Example: a fitted height of 950 becomes 800 with fitting
    /// off, and 600 keeps PreferredSize. Inactive panels and panels without a fitter are left
    /// untouched.
    /// </summary>
    private void Resize(RectTransform rectTransform)
    {
        if (rectTransform.gameObject.activeSelf)
        {
            ContentSizeFitter fitter = rectTransform.GetComponent<ContentSizeFitter>();
            if (fitter != null)
            {
                if (rectTransform.sizeDelta.y > 800)
                {
                    fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                    rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, 800);
                }
                else
                {
                    fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }
            }
        }
    }

    /// <summary>
    /// Projects the sprite's world bounds corners to screen space and returns the full on-screen
    /// width and/or height, not half as in the RectTransform case. Only the requested axes are
    /// filled, and a target without a SpriteRenderer gives zero.
    /// </summary>
    private Vector3 GetTransformOffset(Transform targetTransform, bool includeX, bool includeY)
    {
        SpriteRenderer spriteRenderer = targetTransform.GetComponent<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            Vector3 min = RectTransformUtility.WorldToScreenPoint(Camera.main, spriteRenderer.bounds.min);
            Vector3 max = RectTransformUtility.WorldToScreenPoint(Camera.main, spriteRenderer.bounds.max);
            Vector3 offset = Vector3.zero;
            if (includeX)
            {
                offset.x = max.x - min.x;
            }
            if (includeY)
            {
                offset.y = max.y - min.y;
            }
            return offset;
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Shows or hides the research view's toggle button.
    /// </summary>
    public void OnResearch(bool value)
    {
        toggleButtonResearch.SetActive(value);
    }

    public void HideButton(bool value)
    {
    }
}
