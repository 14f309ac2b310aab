/*
 * One row in a selection list, representing either a worker or, when given null data, a "none"
 * choice. Initialize fills the portrait, the name, a title with the wage and tycoon cost, and one
 * trait element per trait, and subscribes to the panel's hide event. Hovering the row loads a
 * stats popup synchronously through Addressables; it is released on pointer exit, on click or when
 * the panel hides. Hovering a trait shows a separate instantiated tooltip, which HideHoverTrait
 * destroys.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.AddressableAssets;
using Unity.Collections;

public class WorkerSelectionElement : MonoBehaviour, ISelectionElement, IHoverTraitOwner, IPointerEnterHandler, IPointerExitHandler
{
    public Image portrait;
    public TextMeshProUGUI workerName;
    public TextMeshProUGUI workerTitle;
    public GameObject traitElementPrefab;
    public Transform traitsPanel;
    public GameObject traitPopupPrefab;
    public AssetReference hoverPopupPrefab;

    private SelectionPanel _panel;
    private bool _initialized = false;
    private LedgerWorkerStats _stats;
    private GameObject _traitPopup;
    private GameObject _hoverPopup;

    public bool Initialized { get { return _initialized; } set { _initialized = value; } }
    public System.Action<ISelectionElement> OnSelected { get; set; }
    public void Initialize(SelectionPanel panel, object data)
    {
        // The null case returns before `_panel` and `_stats` are set. No hide handler is added,
        // and OnPointerEnter later returns at once because `_stats` is null.
        if (data == null)
        {
            workerName.text = Localize.GetText("CabinetPanel/None");
            workerTitle.text = "";

            return;
        }

        _panel = panel;
        // OnPanelHide unsubscribes itself, so the handler runs for a single hide of the panel.
        _panel.OnHide += OnPanelHide;

        _stats = (LedgerWorkerStats)data;

        portrait.sprite = _stats.portrait;
        workerName.text = _stats.name;

        string secondaryTitle = "";
        // The tycoon cost is added only when positive, and it appears only in the wage branch
        // below. A wage of 12.6 with 3 points gives "Title - 13¢, 3" followed by the point sprite.
        if(_stats.values.tycoonPoints > 0)
        {
            secondaryTitle = ", " + _stats.values.tycoonPoints.ToString() + " <sprite name=\"TycoonPoint\">";
        }

        if (_stats.values.wage > 0)
        {
            int wageInteger = Mathf.RoundToInt(_stats.values.wage);
            // The title uses the skill value indexed by the profession's enum value.
            workerTitle.SetText(Worker.GetWorkerTitle(_stats.profession, _stats.skills[(int)_stats.profession].value) + " - <color=#646464>" + (wageInteger).ToString() + "¢</color>" + secondaryTitle);
        }
        else
        {
            workerTitle.SetText(Worker.GetWorkerTitle(_stats.profession, _stats.skills[(int)_stats.profession].value));
        }

        foreach (WorkerTrait trait in _stats.traits)
        {
            LedgerWorkerTraitElement element = Instantiate(traitElementPrefab, traitsPanel).GetComponent<LedgerWorkerTraitElement>();
            element.Initialize(this, trait);
        }
    }

    private void OnPanelHide()
    {
        _panel.OnHide -= OnPanelHide;

        // The stats popup is released here so it doesn't remain after the panel hides while the
        // pointer is still over the row.
        if(_hoverPopup != null)
        {
            Addressables.ReleaseInstance(_hoverPopup);
            _hoverPopup = null;
        }
    }

    public void OnClick()
    {
        // The hover popup is closed before the selection callback runs.
        if(_hoverPopup != null)
        {
            Addressables.ReleaseInstance(_hoverPopup);
            _hoverPopup = null;
        }

        OnSelected?.Invoke(this);
    }

    public void ShowHoverTrait(WorkerTrait trait, Vector3 position)
    {
        // Any earlier tooltip is removed first, so at most one trait tooltip exists at a time.
        HideHoverTrait();

        _traitPopup = Instantiate(traitPopupPrefab, GameManager.UIManager.popupCanvas);

        HoverPopupText popup = _traitPopup.GetComponent<HoverPopupText>();
        if(popup != null)
        {
            EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            NativeHashMap<int, WorkerTraitData> traitData = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;

            WorkerTraitData traitData_ = WorkerTraits.GetData(trait, in traitData);
            string name_ = Localize.GetText("Trait/" + trait.ToString() + "/Name");
            // Localization keys are built from the trait's enum name. Value1 and Value2 from the
            // trait data fill the tooltip text.
            string value_ = Localize.FormatText("Trait/" + trait.ToString() + "/Tooltip", traitData_.Value1, traitData_.Value2);

            position.x += 30;
            popup.Show(position, name_, value_);
        }
    }

    public void HideHoverTrait()
    {
        if(_traitPopup != null)
        {
            Destroy(_traitPopup);
            _traitPopup = null;
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        // This guard skips the "none" row and stops a second popup from loading while one is still
        // open.
        if(_stats == null || _hoverPopup != null)
        {
            return;
        }

        // WaitForCompletion blocks until the instance exists so it can be used at once. Passing
        // false to SetParent keeps the prefab's local layout under the popup canvas.
        _hoverPopup = Addressables.InstantiateAsync("UI/WorkerSelectionListPopup").WaitForCompletion();
        _hoverPopup.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _hoverPopup.GetComponent<LedgerWorkersListPopup>().Initialize(this._stats);

        RectTransform rectTransform = (RectTransform)_hoverPopup.transform;
        // The popup is positioned by UIHelpers relative to this row's rect.
        rectTransform.anchoredPosition = UIHelpers.CalculateTooltipPosition((RectTransform)transform, rectTransform, false);
    }

    public void OnPointerExit(PointerEventData data)
    {
        if(_hoverPopup != null)
        {
            Addressables.ReleaseInstance(_hoverPopup);
            _hoverPopup = null;
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
