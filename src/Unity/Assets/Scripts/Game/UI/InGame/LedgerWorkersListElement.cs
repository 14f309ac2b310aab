/*
 * Drives one row of the ledger's worker list. Initialize fills the row from a LedgerWorkerStats
 * snapshot and a list type (current, hire or assign): it picks the visible sub-panel, rebuilds the
 * trait children and the promote button, and sets up tooltips. Pointer events and CheckPopup send
 * hover state to the owning panel, while trait hovers create a popup that this row owns. Button
 * handlers pass the stored worker to panel and manager services, except boosting, which edits the
 * worker's ECS components directly. Initialize must run before any handler, because the handlers
 * read _worker and _promoteButton.
 */
using Zallelia.Dbtool.Client;

using PixelCrushers;

using TMPro;

using Unity.Collections;
using Unity.Transforms;
using Unity.Entities;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

using static Unity.Entities.SystemAPI;
using static Worker;

public class LedgerWorkersListElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IHoverTraitOwner
{
  /// <summary>
  /// Set by Initialize. While it is null, pointer enter and exit do nothing, and hover and hire
  /// calls are not forwarded.
  /// </summary>
  LedgerWorkersPanel ownerPanel;

  public GameObject parent;
  public GameObject content;
  public GameObject highlight;
  public Image workerPortrait;
  public Image workerUniform;
  public TextMeshProUGUI workerName;
  public TextMeshProUGUI workerTitle;

  public GameObject customizeImage;
  public Button customizeButton;

  public GameObject currentPanel;
  public GameObject dismissButton;
  public GameObject openAssignmentsButton;
  public WorkerBoostButton boostButton;

  public GameObject hirePanel;
  public RectTransform hireButton;

  public GameObject assignPanel;
  public Button assignButton;
  public GameObject assignSelected;

  /// <summary>
  /// Snapshot given to Initialize. Every handler works on its entity, so the row acts on whichever
  /// worker it was last initialized with.
  /// </summary>
  LedgerWorkerStats _worker;
  public LedgerWorkerStats CurrentWorker => _worker;

  public Image background;
  public Sprite backgroundOdd;
  public Sprite backgroundEven;

  public Transform traitsPanel;
  public GameObject traitElementPrefab;
  public GameObject promoteButtonPrefab;
  private Button _promoteButton;

  /// <summary>
  /// True while the pointer is inside the row, so CheckPopup can re-sync the panel popup after
  /// outside changes.
  /// </summary>
  bool _hasFocus;
  public GameObject hoverPopupPrefab;
  /// <summary>
  /// At most one trait popup exists at a time, because ShowHoverTrait destroys the previous one
  /// before creating another.
  /// </summary>
  GameObject _traitHoverPopup;

  public GameObject workerAssignmentPrefab;

  bool _addedGraphicRect = false;

  public void Initialize(LedgerWorkersPanel ownerPanel_, LedgerWorkerStats worker_, WorkerListElementType type, GameObject parent_, bool odd)
  {
    _worker = worker_;
    content.SetActive(true);
    background.sprite = (odd) ? backgroundOdd : backgroundEven;

    ownerPanel = ownerPanel_;
    parent = parent_;

    // clear any existing traits
    foreach(Transform child in traitsPanel)
    {
      Destroy(child.gameObject);
    }

    // if there's no entity
    if (_worker.entity == Entity.Null && type != WorkerListElementType.hire)
    {
      // display "None" for a name
      workerName.text = Localize.GetText("CabinetPanel/None");
      workerTitle.text = null;
      // and hide everything else
      workerPortrait.gameObject.SetActive(false);
      workerUniform.gameObject.SetActive(false);

      currentPanel.SetActive(false);
      hirePanel.SetActive(false);

      // unless we're assigned a room, in which case only hide the portrait panel
      assignPanel.SetActive(true);
      return;
    }

    workerPortrait.gameObject.SetActive(true);

    workerPortrait.sprite = _worker.portrait;
    workerUniform.gameObject.SetActive(_worker.uniform != null);
    workerUniform.sprite = _worker.uniform;
    workerName.SetText(_worker.name);
    // Example: 3 tycoon points gives ", 3 <sprite name="TycoonPoint">". That suffix only appears
    // in the wage form of the title.
    string boostText = "";
    if (_worker.values.tycoonPoints > 0)
    {
      boostText = ", " + _worker.values.tycoonPoints + " <sprite name=\"TycoonPoint\">";
    }

    // Worker titles show a wage if they have one
    workerTitle.SetText(_worker.values.wage > 0f
      ? $"{Worker.GetWorkerTitle(_worker.profession, _worker.skills[(int) _worker.profession].value)} - <color=#646464>{Mathf.RoundToInt(_worker.values.wage)}¢</color>{boostText}"
      : $"{Worker.GetWorkerTitle(_worker.profession, _worker.skills[(int) _worker.profession].value)}");

    boostButton.Worker = _worker.entity;

    // Both tooltips call the same ShowButtonPopup, which picks its text by comparing the tooltip's
    // GameObject to each button.
    openAssignmentsButton.GetComponent<Tooltip>().OnHover += ShowButtonPopup;
    boostButton.GetComponent<Tooltip>().OnHover += ShowButtonPopup;

    // Clones never get the name tooltip or the name's first child object. Other workers get both
    // only in the current list.
    if (_worker.isClone)
    {
      workerName.GetComponent<Tooltip>().enabled = false;
      workerName.transform.GetChild(0).gameObject.SetActive(false);
    }
    else
    {
      workerName.GetComponent<Tooltip>().enabled = type == WorkerListElementType.current;
      workerName.transform.GetChild(0).gameObject.SetActive(type == WorkerListElementType.current);
    }
    
    // Each list type turns on exactly one of the three sub-panels.
    currentPanel.SetActive(type == WorkerListElementType.current);
    hirePanel.SetActive(type == WorkerListElementType.hire);
    assignPanel.SetActive(type == WorkerListElementType.assign);

    customizeImage.SetActive(type == WorkerListElementType.current);

    // Adds one element per trait. A prefab instance without LedgerWorkerTraitElement stays in the
    // panel uninitialized.
    for (int i = 0; i < worker_.traits.Count; i++)
    {
      GameObject gameObject = Instantiate(traitElementPrefab, traitsPanel);
      var traitElem = gameObject.GetComponent<LedgerWorkerTraitElement>();
      if (traitElem != null)
      {
        traitElem.Initialize(this, worker_.traits[i]);
      }
    }

    // The promote button is a child of traitsPanel, so the clearing loop above also removes it the
    // next time Initialize runs.
    var promoteButton = Instantiate(promoteButtonPrefab, traitsPanel).GetComponent<Button>();
    if(promoteButton != null) 
    {
      _promoteButton = promoteButton;
      _promoteButton.onClick.AddListener(OnPromoteWorker);
    }

    // Sets the promote button's visibility from the snapshot's experience values and the entity's
    // current level.
    TogglePromoteButton(_worker.values.experienceCurrent, _worker.values.experienceFull);

    var tt = dismissButton.GetComponent<Tooltip>();
    if (tt != null)
    {
      tt.SetText(Localize.FormatText("Ledger/DismissWorker", _worker.name));
    }

    // TB_01.5 - Require clerk highlight
    var clerk = GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(_worker.skills);
    if (clerk.type == Worker.SkillType.Sales && !GameManager.Tutorial.Graphics.GraphicsRectExists("TB_01.5", "clerk"))
    {
      GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.5", "clerk", hireButton, true);
    }
    
  }
  
  void OnDisable()
  {
    HideHoverTrait();
  }

  public void Clear()
  {
    // Hiding content also makes OnPointerEnter ignore this row until Initialize shows it again.
    content.SetActive(false);

    workerPortrait.sprite = null;
    workerName.SetText("");
    workerTitle.SetText("");
    currentPanel.SetActive(true);

    hirePanel.SetActive(false);
    HideHoverTrait();
  }

  public void OnCustomizeButton()
  {
    GameManager.UIManager.ledgerPanel.workersPanel.CustomizeWorker(_worker, OnCustomizeFinished);
  }

  void OnCustomizeFinished(LedgerWorkerStats worker)
  {
    // Compares entities, so a callback that finishes after the row was reused for another worker
    // leaves the new name alone.
    if(worker != null && worker.entity == _worker.entity)
    {
      workerName.SetText(worker.name);
    }
  }

  /// <summary>
  /// WaitForCompletion loads and creates the dialog synchronously. Info mode and the ledger's
  /// outside-click hiding are switched off so clicks inside the dialog don't close the ledger.
  /// OnRenameComplete reverses each of these steps.
  /// </summary>
  public void OnRenameButton()
  {
    GameManager.UIManager.SetModalDialogMode(true);
    GameObject dialog = Addressables.InstantiateAsync("UI/WorkerNameDialog").WaitForCompletion();
    RenameDialog renameDialog = dialog.GetComponent<RenameDialog>();
    renameDialog.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
    renameDialog.OnComplete = OnRenameComplete;
    renameDialog.nameInput.text = _worker.name;
    renameDialog.nameInput.ActivateInputField();

    GameManager.InfoMode.BlockInfoMode(true);
    var hideOnOutsideClick = GameManager.UIManager.ledgerPanel.GetComponent<HideOnOutsideClick>();
    hideOnOutsideClick.enabled = false;
  }

  /// <summary>
  /// The name is written to the NPC entity first, and then to this row's label.
  /// </summary>
  void OnRenameComplete(RenameDialog dialog, string newName)
  {
    NPC.SetName(_worker.entity, newName);
    workerName.SetText(newName);

    GameManager.InfoMode.BlockInfoMode(false);
    // The dialog was created through Addressables, so it is released through Addressables rather
    // than destroyed directly.
    Addressables.ReleaseInstance(dialog.gameObject);
    GameManager.UIManager.SetModalDialogMode(false);
    // Notification lines are refreshed after the rename so they pick up the new name.
    GameManager.UIManager.notificationPanel.RefreshLines();
    var hideOnOutsideClick = GameManager.UIManager.ledgerPanel.GetComponent<HideOnOutsideClick>();
    hideOnOutsideClick.enabled = true;
  }

  public void OnPointerEnter(PointerEventData eventData)
  {
    // Ignores rows that are unowned or cleared, so empty rows never highlight or open the panel
    // popup.
    if (ownerPanel == null || !content.activeSelf) return;
    _hasFocus = true;
    ShowHoverPopup();
  }

  public void OnPointerExit(PointerEventData eventData)
  {
    if (ownerPanel == null) return;
    _hasFocus = false;
    HideHoverPopup();
  }

  public void OnPointerClick(PointerEventData data)
  {
    // Rows in the hire list do not move the camera.
    if (hirePanel.activeSelf)
      return;

    // Passing the current orthographic size keeps the zoom level while the camera moves to the
    // worker.
    GameManager.UIManager.targetCamera.MoveToEntity(_worker.entity, Camera.main.orthographicSize);
  }

  /// <summary>
  /// Re-applies the popup state from _hasFocus, so a row still under the pointer shows its popup
  /// again.
  /// </summary>
  public void CheckPopup()
  {
    if (_hasFocus)
    {
      ShowHoverPopup();
    }
    else
    {
      HideHoverPopup();
    }
  }

  void ShowHoverPopup()
  {
    highlight.SetActive(true);
    if (ownerPanel != null)
    {
      ownerPanel.ShowHoverPopup(_worker, this);
    }
  }

  void HideHoverPopup()
  {
    highlight.SetActive(false);
    if (ownerPanel != null)
    {
      ownerPanel.HideHoverPopup();
    }
  }

  public void ShowHoverTrait(WorkerTrait trait, Vector3 position)
  {
    // Removes any earlier trait popup so only the newest trait is shown.
    HideHoverTrait();

    _traitHoverPopup = Instantiate(hoverPopupPrefab, GameManager.UIManager.popupCanvas);
    var popupText = _traitHoverPopup.GetComponent<HoverPopupText>();

    if (popupText != null)
    {
      var entityMgr = World.DefaultGameObjectInjectionWorld.EntityManager;
      var databaseSys = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Database.DatabaseSystem>();
      var traitLookup = databaseSys.workerTraitLookup;
      // Reads the trait's two values from the database system's lookup. They fill the placeholders
      // in the localized tooltip.
      var data = WorkerTraits.GetData(trait, in traitLookup);

      // The localization keys are built from the trait's string form, for example
      // "Trait/<trait>/Name" and "Trait/<trait>/Tooltip".
      string header = Localize.GetText("Trait/" + trait + "/Name");
      string body = Localize.FormatText("Trait/" + trait + "/Tooltip", data.Value1, data.Value2);
      // Shifts the popup 30 units to the right of the given position.
      position.x += 30.0f;
      popupText.Show(position, header, body);
    }
  }

  public void HideHoverTrait()
  {
    if (_traitHoverPopup != null)
      Destroy(_traitHoverPopup);
  }

  public void OnHireWorker()
  {
    if (ownerPanel != null)
    {
      ownerPanel.HireWorker(_worker, this);
    }
  }

  public void OnDismissWorker()
  {
    GameManager.UIManager.ledgerPanel.workersPanel.DismissWorker(_worker);
  }

  public void OnAssignmentButton()
  {
    if (parent != null)
    {
      WorkerPopupPanel popupPanel = parent.GetComponent<WorkerPopupPanel>();
      if (popupPanel != null)
      {
        popupPanel.Hide();
      }
    }

    GameManager.WorkerAssignmentManager.Show(_worker.entity);
  }

  public void OnBoostButton()
  {
    var system = World.DefaultGameObjectInjectionWorld;
    var entityManager = system.EntityManager;

    // Charge the Tycoon Points
    GameState gameState = GameManager.Instance.GetGameState();
    // Game state is read, changed and written back whole, so the cost only takes effect after
    // SetGameState.
    gameState.ChangeTycoonPoints((int) -GameManager.Config.workers.workerBoostTPCost);
    GameManager.Instance.SetGameState(gameState);

    var state = entityManager.GetComponentData<State>(_worker.entity);
    // The duration is converted from hours to seconds. For example, 2 hours at 60 seconds per game
    // hour gives 120.
    state.BoostTimeRemaining = GameManager.Config.workers.workerBoostDurationHours * GameManager.Config.time.secondsPerGameHour;
    state.NumBoostsUsedAfterRest++;
    // boost mood
    state.Mood += GameManager.Config.workers.workerBoostMoodRecovery;

    // update any status icons
    var currentIcon = entityManager.GetComponentData<NPCStatusIcon>(_worker.entity);
    currentIcon.HeadIcon = NPCStatusIcon.IconType.Boosted;
    entityManager.SetComponentData(_worker.entity, currentIcon);

    // boost stamina
    var stamina = entityManager.GetComponentData<NPC.Stamina>(_worker.entity);
    // Adds a share of maximum stamina. For example, a maximum of 80 with a 25 percent bonus adds
    // 20.
    stamina.CurrentStamina +=
      (stamina.MaxStamina * (GameManager.Config.workers.workerBoostStaminaBonusPercentage / 100));
    // State and stamina are written before the task check. The check then uses the boosted stamina
    // value from the local copy.
    entityManager.SetComponentData(_worker.entity, state);
    entityManager.SetComponentData(_worker.entity, stamina);

    // Interrupt Mood Breaks and Resting
    if (entityManager.HasComponent<NPC.CurrentTask>(_worker.entity))
    {
      var task = entityManager.GetComponentData<NPC.CurrentTask>(_worker.entity).Task;

      // A mood break is always cancelled. A rest is cancelled only if stamina is positive after
      // the boost.
      if (entityManager.HasComponent<WorkerTaskMoodBreak>(task) ||
          (entityManager.HasComponent<WorkerTaskRest>(task) && stamina.CurrentStamina > 0))
      {
        NPCTask.CancelTask(task, _worker.entity);
      }
    }

    AudioManager.PlayAudio("ui_worker_boosting");
  }

  public void WorkerAssigned(bool success)
  {
    // Turns ledger bindings back on whatever the result. On success the panel popup is shown,
    // otherwise it is hidden.
    GameManager.UIManager.ledgerPanel.EnableBindings(true);
    if (success)
    {
      ShowHoverPopup();
    }
    else
    {
      HideHoverPopup();
    }
  }

  public void ShowButtonPopup(Tooltip tooltip)
  {
    string tooltipCaption = "";
    string tooltipText = "";

    if (tooltip.gameObject == openAssignmentsButton)
    {
      tooltipCaption = Localize.GetText("Worker/Assignments/Title");
      tooltipText = Localize.GetText("Worker/Assignments/Rooms");
    }
    else if (tooltip.gameObject == boostButton.gameObject)
    {
      // None and Normal share the purchase text, which shows the cost as an integer.
      switch (boostButton.State)
      {
        case WorkerBoostButton.BoostState.None:
        case WorkerBoostButton.BoostState.Normal:
          tooltipCaption = Localize.GetText("Worker/Boost");
          tooltipText = string.Format(
            Localize.GetText("Worker/Boost/Tooltip"), (int) GameManager.Config.workers.workerBoostTPCost);
          break;
        case WorkerBoostButton.BoostState.Boosted:
          tooltipCaption = Localize.GetText("Worker/Boosted");
          tooltipText = Localize.GetText("Worker/Boosted/Tooltip");
          break;
        case WorkerBoostButton.BoostState.Unavailable:
          tooltipCaption = Localize.GetText("Worker/BoostDisabled");
          // For an unavailable boost, the tooltip shows the not-enough-TP text when the balance is
          // below the cost, and a general disabled text otherwise.
          if (GameManager.Instance.GetGameState().TycoonPoints < GameManager.Config.workers.workerBoostTPCost)
          {
            tooltipText = Localize.GetText("UI/NotEnoughTP");
          }
          else
          {
            tooltipText = Localize.GetText("Worker/BoostDisabled/Tooltip");
          }
          break;
      }
    }

    tooltip.SetText(tooltipText, tooltipCaption, TextAlignmentOptions.TopLeft);
  }

  public void TogglePromoteButton(int XP, int neededXP)
  {
    // The level stays 0 when the entity has no State component, and that hides the button.
    int currentLevel = 0;
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

    if (entityManager.HasComponent<State>(_worker.entity))
    {
      currentLevel = entityManager.GetComponentData<State>(_worker.entity).Level;
    }

    // For example, level 2 with a maximum of 5 and XP 100 of 100 shows the button. Level 5, or
    // neededXP 0, hides it.
    if (currentLevel > 0 && currentLevel < GameManager.Config.workers.maxLevel && neededXP > 0)
      _promoteButton.gameObject.SetActive(XP >= neededXP);
    else
      _promoteButton.gameObject.SetActive(false);
  }

  public void OnPromoteWorker()
  {
    // Closes the worker popup first, if one exists, before opening the promotion view for this
    // worker.
    if (GameManager.UIManager.workerPopupPanel != null)
      GameManager.UIManager.workerPopupPanel.Hide();
    GameManager.UIManager.workerPromotion.Initialize(_worker);
  }

  public void AssignSelected(bool selected)
  {
    assignSelected.SetActive(selected);
  }

  public RectTransform GetPromotionButton()
  {
    // Returns null when Initialize never created a promote button or when it lacks a
    // RectTransform.
    if (_promoteButton != null)
    {
      RectTransform rt = _promoteButton.GetComponent<RectTransform>();
      if (rt != null) 
        return rt;
    }
    return null;
  }

  /// <summary>
  /// Recolors worker name to match the uniform if they were cloned 
  /// </summary>
  public void RecolorName(bool toggle)
  {
    // The colour tag wraps the current name. Passing false writes the plain name back.
    if (toggle)
      workerName.text = "<color=#89708e>" + CurrentWorker.name + "</color>";
    else
      workerName.text = CurrentWorker.name;
  }
}
