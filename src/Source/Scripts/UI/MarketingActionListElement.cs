/*
 * One selectable entry in the marketing action list. Initialize fills in the name, icon, skill,
 * tycoon point cost and workload. It greys the entry out when a campaign for the action is under
 * way, when the player has too few points, or when every customer profile has reached its cap for
 * the action's price segment. Hovering spawns a details popup beside the entry with a success
 * chance breakdown, and the popup is released on exit, click or panel hide. Clicking either
 * reports the selection through OnSelected or first opens a department chooser.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AddressableAssets;
using Unity.Entities;

public class MarketingActionListElement :
  MonoBehaviour, ISelectionElement, IPointerEnterHandler, IPointerExitHandler {
  public Image icon;
  public Image skillIcon;
  public TextMeshProUGUI title;
  public TextMeshProUGUI subtitle;
  public TextMeshProUGUI skillLevel;
  public TextMeshProUGUI workload;
  public TextMeshProUGUI rightColumn;
  public bool Initialized { get; set; }
  public Action<ISelectionElement> OnSelected { get; set; }

  public Sprite[] skillIcons;

  SelectionPanel _panel;
  Database.MarketingAction _action;
  MarketingActionDetailsPopup _popup;
  ChooseDepartmentPopup _departmentPopup;
  /// <summary>
  /// Set in Initialize. It disables the entry and also adds a warning line to the success chance
  /// summary.
  /// </summary>
  bool _maxSegmentSizeReached;

  public void Initialize(SelectionPanel panel, object data) {
    _panel = panel;
    // Subscribed in Initialize so that any open popups are released if the panel closes while they
    // are showing.
    _panel.OnHide += OnPanelHide;

    _action = (Database.MarketingAction)data;
    title.text = _action.LocalizedName;
    icon.sprite = _action.GetIcon();
    subtitle.text = _action.LocalizedSubtitle;

    // The integer value of RequiredSkill indexes skillIcons, so the array order must follow the
    // enum order.
    skillIcon.sprite = skillIcons[(int)_action.RequiredSkill];
    skillLevel.text = _action.SkillLevel.ToString();
    if (_action.TPCost > 0) {
      if (GameManager.Instance.GetGameState().TycoonPoints < _action.TPCost) {
        // The cost is shown in a warning color when the player has fewer tycoon points than it.
        rightColumn.text
          = $"<color=#7a2b24>{_action.TPCost}</color> <sprite name=\"TycoonPoint\">";
      }
      else {
        rightColumn.text = $"{_action.TPCost} <sprite name=\"TycoonPoint\">";
      }
    }
    else {
      rightColumn.text = "";
    }
    // Shows one block sprite per base workload unit, followed by the phase count. For example,
    // workload 3 with 2 phases gives three blocks then "x2".
    string w = String.Join("", Enumerable.Repeat("<sprite name=\"BlockActiveUndone\">", _action.BaseWorkload));
    workload.text = $"{w}x{_action.NumPhases}";

    float t;
    if (_action.CheckMaxSegmentSize) {
      HouseSceneSettings scene = GameManager.HouseSceneManager.Scene;
      // PriceRange comes from the action's Lua parameter table and is matched to PriceSegment
      // case-insensitively. If it doesn't parse, the flag keeps its earlier value.
      if (Enum.TryParse(_action.GetParameterTable().GetValue("PriceRange").ToString(),
                        true, out PriceSegment segment)) {
        // Starts by assuming the cap is reached, then clears the flag as soon as one customer
        // profile still has room below its maximum chance for this segment.
        _maxSegmentSizeReached = true;
        foreach (var profile in GameManager.Config.scenario.customerProfiles) {
          float size = MarketingCampaign.GetSegmentSize(segment, profile.Key);
          CustomerSpawnData spawnData = profile.Value;
          if ((segment == PriceSegment.Premium && size < spawnData.MaxPremiumCustomerChance) ||
              (segment == PriceSegment.Regular && size < spawnData.MaxRegularCustomerChance) ||
              (segment == PriceSegment.Bulk && size < spawnData.MaxBulkCustomerChance)) {
            _maxSegmentSizeReached = false;
            break;
          }
        }
      }
    }

    // Any campaign state other than None, too few tycoon points, or a full segment disables the
    // button.
    if (MarketingCampaign.GetCampaignState(_action, out t) != Database.MarketingAction.State.None
        || GameManager.Instance.GetGameState().TycoonPoints < _action.TPCost
        || _maxSegmentSizeReached) {
      SetEnabled(false);
    }
  }

  public void OnClick() {
    // Releases the hover popup so it doesn't stay on screen behind the chooser or after a
    // selection.
    if (_popup != null) {
      Addressables.ReleaseInstance(_popup.gameObject);
      _popup = null;
    }

    if (_action.NeedsTargetDepartment) {
      // A second click while the chooser is open does nothing. While it is open, the panel can't
      // hide on outside clicks, the dimmer is shown and save/load is blocked. OnDepartmentChosen
      // or OnPanelHide undoes all three.
      if (_departmentPopup == null) {
        _panel.GetComponent<HideOnOutsideClick>().enabled = false;
        GameManager.UIManager.ShowModalDimmer(true);
        GameManager.SaveManager.EnableSaveLoad = false;
        _departmentPopup = Addressables.InstantiateAsync("UI/ChooseDepartmentPopup").
          WaitForCompletion().GetComponent<ChooseDepartmentPopup>();
        PlacePopup(_departmentPopup.transform as RectTransform, GameManager.UIManager.modalDialogCanvas);
        _departmentPopup.OnComplete = OnDepartmentChosen;
      }
    }
    else {
      OnSelected?.Invoke(this);
    }

    GameManager.Tutorial.SetBarkGraphicState("TB_11B.2", 3);
  }

  private void OnDepartmentChosen(PotionCategory department) {
    Addressables.ReleaseInstance(_departmentPopup.gameObject);
    _departmentPopup = null;
    GameManager.UIManager.ShowModalDimmer(false);
    GameManager.SaveManager.EnableSaveLoad = true;
    _panel.GetComponent<HideOnOutsideClick>().enabled = true;
    // None means the chooser was cancelled, so nothing is selected. Otherwise the department is
    // written into the panel's selection data before OnSelected runs, so listeners can read it.
    if (department != PotionCategory.None) {
      (_panel.UserData as MarketingDesk.SelectionData).TargetCategory = department;
      OnSelected?.Invoke(this);
    }
  }

  private void OnPanelHide() {
    if (_departmentPopup != null) {
      Addressables.ReleaseInstance(_departmentPopup.gameObject);
      _departmentPopup = null;
      GameManager.UIManager.ShowModalDimmer(false);
      GameManager.SaveManager.EnableSaveLoad = true;
      _panel.GetComponent<HideOnOutsideClick>().enabled = true;
    }
    if (_popup != null) {
      Addressables.ReleaseInstance(_popup.gameObject);
      _popup = null;
    }
  }

  public void OnPointerEnter(PointerEventData data) {
    float t;
    Database.MarketingAction.State state = MarketingCampaign.GetCampaignState(_action, out t);
    if (_popup == null) {
      GameObject o = Addressables.InstantiateAsync("UI/MarketingActionDetailsPopup").
        WaitForCompletion();
      _popup = o.GetComponent<MarketingActionDetailsPopup>();
      PlacePopup(_popup.transform as RectTransform, GameManager.UIManager.popupCanvas);
      if (state == Database.MarketingAction.State.None) {
        // Reapplies the button's current interactable state, which also refreshes the title and
        // icon colors to match.
        SetEnabled(GetComponentInChildren<Button>().interactable);
        _popup.Initialize(_action, BuildSuccessChanceSummary(), state, 0f);
      }
      else {
        SetEnabled(false);
        // No success chance text is shown for a running campaign; the popup uses t for the
        // remaining time instead.
        _popup.Initialize(_action, null, state, t);
      }
    }
  }

  private void PlacePopup(RectTransform rt, Transform parent) {
    RectTransform parentRT = parent as RectTransform;
    rt.SetParent(parentRT, false);
    Vector2 point = UIHelpers.TransformOffsetPoint(transform as RectTransform,
                                                   new Vector2(1f, 0.5f), parentRT);
    // Anchors the popup at the entry's right edge, vertically centered, then moves it 16 units
    // further right.
    point.x += 16;
    rt.anchoredPosition = point;
  }

  private void SetEnabled(bool enabled) {
    GetComponentInChildren<Button>().interactable = enabled;
    title.color = enabled ? StockColors.CharcoalBlack : new Color(0.5725490f, 0.5254902f, 0.5254902f, 1);
    icon.color = enabled ? Color.white : new Color(1f, 1f, 1f, 0.5f);
  }

  public void OnPointerExit(PointerEventData data) {
    if (_popup != null) {
      Addressables.ReleaseInstance(_popup.gameObject);
      _popup = null;
    }
  }

  private string BuildSuccessChanceSummary() {
    float chance = _action.BaseSuccessChance;
    var em = World.DefaultGameObjectInjectionWorld.EntityManager;
    var userData = _panel.UserData as MarketingDesk.SelectionData;
    Entity room = em.GetComponentData<RoomContent>(userData.DeskEntity).Room;
    StringBuilder sb = new StringBuilder();
    string pp = Localize.GetPercentSign();
    string baseChanceText = Localize.GetText("UI/BaseChance");
    sb.Append($"{chance}{pp} {baseChanceText}\n");
    // sub collects the repeat bonus and room modifiers, while worker trait values go straight into
    // chance. Both end up in the same total.
    float sub = 0;

    if (MarketingCampaign.GetBrandingRepeatBonus(_action, out float b)) {
      sub += b;
      b = Mathf.RoundToInt(b);
      string repeatModText = Localize.GetText("Marketing/RepeatedAction");
      sb.Append($"+{b}{pp} {repeatModText}\n");
    }

    DynamicBuffer<RoomContentEntry> content = em.GetBuffer<RoomContentEntry>(room);
    foreach (var entry in content) {
      if (em.HasComponent<RoomContent.StatModifier>(entry.Value)) {
        DynamicBuffer<RoomContent.StatModifier> modifiers =
          em.GetBuffer<RoomContent.StatModifier>(entry.Value);
        float value = 0f;
        // DeskType is a flag set, so an action that matches both desk kinds adds both stat
        // modifiers from each room item. Only positive totals are listed and counted.
        if ((_action.DeskType & OfficeDeskType.Marketing) != 0) {
          value += Stats.GetModifier(modifiers, StatType.Marketing);
        }
        if ((_action.DeskType & OfficeDeskType.Sales) != 0) {
          value += Stats.GetModifier(modifiers, StatType.Sales);
        }
        if (value > 0) {
          sub += value;
          var prototype = em.GetComponentData<EntityPrefab>(entry.Value);
          var title = Localize.GetText(prototype.PrefabName + "/Name");
          sb.Append($"+{value}{pp} {title}\n");
        }
      }
      // Each marketing desk in the room that has an operator adds that worker's Seer trait value,
      // listed under the worker's name.
      if (em.HasComponent<MarketingDesk>(entry.Value)) {
        Entity worker = Entity.Null;
        if (em.HasComponent<Equipment.HasOperator>(entry.Value)) {
          worker = em.GetComponentData<Equipment.HasOperator>(entry.Value).Worker;
        }
        if (worker != Entity.Null) {
          var traits = em.GetBuffer<WorkerTraitEntry>(worker);
          WorkerTraits.GetValues(traits, WorkerTrait.Seer, out float corruption, out float excess);
          chance += corruption;
          sb.Append($"+{corruption}{pp} {GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(worker)}\n");
        }
      }
    }
    if (GameManager.Instance.GetGameState().TycoonPoints < _action.TPCost) {
      string notEnoughTyTPText = Localize.GetText("UI/NotEnoughTP");
      sb.Append($"\n<color=#7a2b24>{notEnoughTyTPText}</color>\n");
    }
    if (_maxSegmentSizeReached) {
      sb.AppendFormat("\n<color=#7a2b24>{0}</color>\n", Localize.GetText("Marketing/SegmentTooLarge"));
    }
    chance += sub;
    // For example, base 40, repeat bonus 5, modifiers 10 and a worker trait of 60 give 115, which
    // is shown as 100.
    chance = Mathf.Clamp(chance, 0f, 100f);
    return Localize.FormatText("Marketing/SuccessChance", chance) + "\n\n" + sb.ToString();
  }

  public GameObject GetGameObject() {
    return gameObject;
  }
}
