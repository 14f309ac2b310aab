/*
 * Drives the ingredient-processing screen: Show binds an ingredient and its database record,
 * UpdateView rebuilds button states, the title, the applied-process list and the tooltips from the
 * ingredient's process bits, and OnClick toggles bits and plays that process's animation. Clicks
 * edit the Ingredient object in place, and OnProcessingUpdated passes it on after every rebuild. A
 * running animation calls UpdateView once its progress passes a switch time, so the shown result
 * changes partway through. Revert clears all bits and rotations, and Finish, Back and Cancel hide
 * the page and report through OnComplete, with only Cancel passing false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using DG.Tweening;
using BrunoMikoski.AnimationSequencer;
using PixelCrushers.DialogueSystem;

public class IngredientProcessingPage : MonoBehaviour
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI processText;
    public IngredientIcon ingredientIcon;

    public Button revertButton;
    public Button finishButton;

    public IngredientProcessButton splitLeftButton;
    public IngredientProcessButton splitRightButton;
    public IngredientProcessButton splitTopButton;
    public IngredientProcessButton splitBottomButton;
    public IngredientProcessButton rotateButton;
    public IngredientProcessButton fermentButton;
    public IngredientProcessButton infuseButton;
    public IngredientProcessButton refineButton;
    public IngredientProcessButton extractButton;

    [Serializable]
    public class ProcessAnimationSwitchTime
    {
        public string processName;
        public float switchTime;
    }
    public ProcessAnimationSwitchTime[] animationSwitchTimes;

    private bool _isInitialized;
    private Ingredient _ingredient;
    private RectTransform _ingredientLayout;
    private Vector2 _ingredientLayoutPos;
    private AnimationSequencerController _animationController;
    private float _animationSwitchTime;
    private Vector2 _iconPosition;
    /// <summary>
    /// Maps each process result to its button, with ferment mapped to ImpuritiesToStimulants and
    /// extract to StimulantsToCatalysts; it is filled once and drives state, visibility and click
    /// routing.
    /// </summary>
    private Dictionary<IngredientProcessResult, IngredientProcessButton> _buttons = new Dictionary<IngredientProcessResult, IngredientProcessButton>();

    private Database.Ingredient _ingredientData;

    public Ingredient Ingredient { get { return _ingredient; } }

    public Action<Ingredient> OnProcessingUpdated;
    public Action<bool> OnComplete;

    public void Show(Ingredient ingredient)
    {
        gameObject.SetActive(true);
        AudioManager.PlayAudio("ui_menu_option_open", gameObject);

        // Store start position of ingredient layout
        _ingredientLayout = ingredientIcon.transform.Find("Layout") as RectTransform;
        // Recaptured on every Show so that OnAnimationFinished can put the layout back after a
        // process animation.
        _ingredientLayoutPos = _ingredientLayout.anchoredPosition;

        _iconPosition = ingredientIcon.transform.GetComponent<RectTransform>().anchoredPosition;

        _ingredient = ingredient;
        _ingredientData = Database.GetItem<Database.Ingredient>(_ingredient.Id);

        // Listeners are added only on the first Show; repeating this would attach duplicate
        // handlers and apply a process twice per click.
        if (_isInitialized == false)
        {
            _isInitialized = true;

            // Setup button array
            _buttons[IngredientProcessResult.SplitTop] = splitTopButton;
            _buttons[IngredientProcessResult.SplitBottom] = splitBottomButton;
            _buttons[IngredientProcessResult.SplitLeft] = splitLeftButton;
            _buttons[IngredientProcessResult.SplitRight] = splitRightButton;
            _buttons[IngredientProcessResult.Rotate] = rotateButton;
            _buttons[IngredientProcessResult.Infuse] = infuseButton;
            _buttons[IngredientProcessResult.ImpuritiesToStimulants] = fermentButton;
            _buttons[IngredientProcessResult.StimulantsToCatalysts] = extractButton;
            _buttons[IngredientProcessResult.Refine] = refineButton;

            foreach (KeyValuePair<IngredientProcessResult, IngredientProcessButton> kv in _buttons)
            {
                // Each lambda captures its own kv, so a click passes that button's process result
                // to OnClick.
                kv.Value.GetComponent<Button>().onClick.AddListener(() => { OnClick(kv.Key); });
            }
        }

        ingredientIcon.EnableIngredientTooltips(true);

        UpdateView();
        UpdateDragData();
        CheckFinishButton(0);

    }

    public void Hide()
    {
        gameObject.SetActive(false);
        AudioManager.PlayAudio("ui_menu_option_close", gameObject);

        // Bark TB_02.6 gets graphic state 2 on hide, while OnClick sets 1 and revert sets 0.
        GameManager.Tutorial.SetBarkGraphicState("TB_02.6", 2);
    }

    public void Cancel()
    {
        Hide();
        OnComplete?.Invoke(false);
    }

    private void HideLockedProcesses()
    {
        // A process is hidden only when it needs a research unlock, that unlock is missing, and
        // IndustrialTech is not unlocked either; unlocking IndustrialTech keeps all of them
        // visible.
        var industrialResearchId = Database.GetItem<Database.ResearchItem>("IndustrialTech").Id;

        foreach (var kv in _buttons)
        {
            var processData = Database.FindProcess(_ingredientData.GroupId, kv.Key);

            if(processData.ResearchUnlockId != Guid.Empty && !GameManager.Research.IsItemUnlocked(processData.ResearchUnlockId) && !GameManager.Research.IsItemUnlocked(industrialResearchId))
                kv.Value.gameObject.SetActive(false);
        }
    }

    public void UpdateDragData()
    {
        // This is refreshed after each click, so a drag from the icon carries the current
        // ingredient and the icon position captured in Show.
        ingredientIcon.GetComponent<DragStarter>().UserData = new AlchemyView.DragData()
        {
            ingredient = _ingredient,
            icon = ingredientIcon.gameObject,
            position = _iconPosition
        };
    }

    public void UpdateView()
    {
        var colon = Localize.GetColon();
        title.text = Localize.GetText("UI/IngredientProcessing") + colon + "\n" + _ingredientData.LocalizedName;

        ingredientIcon.SetIngredient(_ingredient);

        // Revert is only offered when at least one process bit is set.
        revertButton.interactable = _ingredient.Processes.Value != 0;

        // All buttons are reactivated first, then the group check and the research locks hide some
        // again; the activeSelf read below depends on this order.
        foreach (IngredientProcessButton b in _buttons.Values)
        {
            b.gameObject.SetActive(true);
        }

        if (Database.GetItem<Database.IngredientGroup>(_ingredientData.GroupId).GroupName == "Scavenges")
        {
            rotateButton.gameObject.SetActive(true);
            infuseButton.gameObject.SetActive(false);
            refineButton.gameObject.SetActive(false);
        }
        else
        {
            rotateButton.gameObject.SetActive(false);
            infuseButton.gameObject.SetActive(true);
            refineButton.gameObject.SetActive(true);
        }

        HideLockedProcesses();

        var effects = _ingredient.GetEffects(false);

        // Ferment needs an Impurity effect, and extract needs a Stimulant effect, among the
        // ingredient's current effects.
        bool canFerment = Array.IndexOf(effects, PotionEffect.Impurity) != -1;
        bool canExtract = Array.IndexOf(effects, PotionEffect.Stimulant) != -1;

        // The configured priority order decides which buttons get states and the order of names in
        // processText; every entry other than None must be a key of _buttons.
        var processPriority = GameManager.Config.alchemy.ingredientProcessPriority;

        var processingResult = new List<string>();

        for (int i = 0; i < processPriority.Length; i++)
        {
            var processResult = processPriority[i];

            if (processResult == IngredientProcessResult.None)
                continue;

            // Buttons hidden by group or research are skipped, so their processes never appear in
            // the applied list even if their bits are set.
            bool isActive = _buttons[processResult].gameObject.activeSelf;

            if (isActive)
            {
                // By default a set bit means Active and an unset one means Enabled; the branches
                // below override this for ferment, extract and refine.
                var buttonState = (_ingredient.Processes.IsSet((int)processResult)) ? IngredientProcessButton.ButtonState.Active : IngredientProcessButton.ButtonState.Enabled;

                if (processResult == IngredientProcessResult.ImpuritiesToStimulants)
                {
                    if (_ingredient.Processes.IsSet((int)processResult))
                    {
                        buttonState = IngredientProcessButton.ButtonState.Active;
                    }
                    else
                    {
                        buttonState = (canFerment) ? IngredientProcessButton.ButtonState.Enabled : IngredientProcessButton.ButtonState.Disabled;
                    }

                }
                else if (processResult == IngredientProcessResult.StimulantsToCatalysts && canExtract == false)
                {
                    if (_ingredient.Processes.IsSet((int)processResult))
                    {
                        buttonState = IngredientProcessButton.ButtonState.Active;
                    }
                    else
                    {
                        buttonState = (canExtract) ? IngredientProcessButton.ButtonState.Enabled : IngredientProcessButton.ButtonState.Disabled;
                    }
                }
                else if (processResult == IngredientProcessResult.Refine)
                {
                    // Refine is Disabled unless the DuplicateLeftTop bit is set or the ingredient
                    // has a split.
                    if (_ingredient.Processes.IsSet((int)IngredientProcessResult.DuplicateLeftTop) == false && _ingredient.GetSplit() == IngredientSplit.None)
                    {
                        buttonState = IngredientProcessButton.ButtonState.Disabled;
                    }
                }

                _buttons[processResult].SetState(buttonState);

                if (_ingredient.Processes.IsSet((int)processResult) == true)
                {
                    var processData = Database.FindProcess(_ingredientData.GroupId, processResult);

                    // Repeated rotations change the localization key: with NumRotations 2,
                    // Purified in the key becomes DoublePurified, and with 3 it becomes
                    // TriplePurified; a single rotation uses the process's own localized name.
                    if (processResult == IngredientProcessResult.Rotate && _ingredient.NumRotations > 1)
                    {
                        var rotName = "Process_" + processData.Name + "/Name";

                        if (_ingredient.NumRotations == 2)
                        {
                            rotName = rotName.Replace("Purified", "DoublePurified");
                        }
                        if (_ingredient.NumRotations == 3)
                        {
                            rotName = rotName.Replace("Purified", "TriplePurified");
                        }

                        processingResult.Add(Localize.GetText(rotName));
                    }
                    else
                    {
                        processingResult.Add(processData.LocalizedName);
                    }
                }
            }
        }

        processText.text = string.Join(", ", processingResult);

        UpdateTooltips();

        OnProcessingUpdated?.Invoke(_ingredient);

        // During the two tutorial barks checked there, Finish needs at least one listed process;
        // otherwise it is always enabled.
        finishButton.interactable = CheckFinishButton(processingResult.Count);
    }

    private void UpdateTooltips()
    {
        SetTooltip(splitLeftButton, IngredientProcessResult.SplitLeft);
        SetTooltip(splitRightButton, IngredientProcessResult.SplitRight);
        SetTooltip(splitTopButton, IngredientProcessResult.SplitTop);
        SetTooltip(splitBottomButton, IngredientProcessResult.SplitBottom);
        SetTooltip(rotateButton, IngredientProcessResult.Rotate);
        SetTooltip(fermentButton, IngredientProcessResult.ImpuritiesToStimulants);
        SetTooltip(infuseButton, IngredientProcessResult.Infuse);
        SetTooltip(refineButton, IngredientProcessResult.Refine);
        SetTooltip(extractButton, IngredientProcessResult.StimulantsToCatalysts);
    }

    private void SetTooltip(IngredientProcessButton button, IngredientProcessResult process)
    {
        var processData = Database.FindProcess(_ingredientData.GroupId, process);

        // A process with no database entry for this ingredient group gets an empty tooltip.
        if (processData.Id == Guid.Empty)
        {
            button.GetComponent<Tooltip>().SetText(null, null, TextAlignmentOptions.Center);
            return;
        }

        var result = "";

        // Refine, Infuse and Rotate use fixed result keys, and other processes use their enum
        // name; for example, SplitLeft reads ProcessResult/SplitLeft.
        if (process == IngredientProcessResult.Refine)
        {
            result = Localize.GetText("ProcessResult/DuplicateLeftTop");
        }
        else if (process == IngredientProcessResult.Infuse)
        {
            result = Localize.GetText("ProcessResult/ElementsToStimulants");
        }
        else if (process == IngredientProcessResult.Rotate)
        {
            result = Localize.GetText("ProcessResult/RotateClockwise");
        }
        else
        {
            result = Localize.GetText($"ProcessResult/{process}");
        }

        button.GetComponent<Tooltip>().SetText($"<i>{processData.LocalizedName}</i>\n{result}", null, TextAlignmentOptions.Center);
    }

    public void OnClick(IngredientProcessResult process)
    {
        // A click during a running animation ends that animation at once and refreshes the view,
        // so the previous change is shown before the next one is applied.
        if (StopAnimation() == true)
        {
            UpdateView();
        }

        if (process == IngredientProcessResult.Rotate)
        {
            // Rotate cycles through 1, 2 and 3 rotations with its bit set; a fourth click wraps
            // the count to 0 and clears the bit.
            _ingredient.NumRotations++;

            if (_ingredient.NumRotations > 3)
            {
                _ingredient.Processes.SetBits((int)process, false);
                _ingredient.NumRotations = 0;
            }
            else
            {
                _ingredient.Processes.SetBits((int)process, true);
            }
        }
        else
        {
            // Choosing an unset split first clears all four split bits, so this path leaves at
            // most one of them set; clicking the split that is already set just toggles it off.
            if (process.ToSplit() != IngredientSplit.None && _ingredient.Processes.IsSet((int)process) == false)
            {
                _ingredient.Processes.SetBits((int)IngredientProcessResult.SplitLeft, false);
                _ingredient.Processes.SetBits((int)IngredientProcessResult.SplitRight, false);
                _ingredient.Processes.SetBits((int)IngredientProcessResult.SplitTop, false);
                _ingredient.Processes.SetBits((int)IngredientProcessResult.SplitBottom, false);
            }

            _ingredient.Processes.SetBits((int)process, !_ingredient.Processes.IsSet((int)process));
        }


        // OnClick itself does not call UpdateView after changing bits; the refresh comes from
        // OnAnimationUpdate once the animation passes its switch time.
        var ingredientGroup = Database.GetIngredientGroup(_ingredient.Id);
        var processData = Database.FindProcess(ingredientGroup, process);

        if (processData.Id != Guid.Empty)
        {
            StartAnimation(processData);

            if(processData.AudioID != String.Empty)
            {
                AudioManager.PlayAudio(processData.AudioID);
            }
        }

        UpdateDragData();
        GameManager.Tutorial.SetBarkGraphicState("TB_02.6", 1);
    }

    private void StartAnimation(Database.IngredientProcess process)
    {
        // The animation is a child of the icon named after the process; if there is none, nothing
        // plays.
        Transform animation = ingredientIcon.transform.Find(process.ProcessName);

        if (animation != null)
        {
            _animationController = animation.GetComponent<AnimationSequencerController>();

            _animationSwitchTime = 0.85f;

            if (animationSwitchTimes != null)
            {
                foreach (var item in animationSwitchTimes)
                {
                    if (item.processName == process.ProcessName)
                    {
                        _animationSwitchTime = item.switchTime;
                        break;
                    }
                }
            }

            _animationController.Play();
            // Listeners are attached after Play, and OnAnimationUpdate and OnAnimationFinished
            // remove them again.
            _animationController.OnProgressEvent.AddListener(OnAnimationUpdate);
            _animationController.OnFinishedEvent.AddListener(OnAnimationFinished);
        }
    }

    private void OnAnimationUpdate()
    {
        // With the default 0.85, the view updates once progress passes 85 percent; removing the
        // progress listener makes this happen only once per animation.
        if (_animationController.PlayingSequence.ElapsedDirectionalPercentage() > _animationSwitchTime)
        {
            _animationController.OnProgressEvent.RemoveAllListeners();
            UpdateView();
        }
    }

    private void OnAnimationFinished()
    {
        _animationController.OnFinishedEvent.RemoveAllListeners();

        // Reset position of ingredient layout
        _ingredientLayout.anchoredPosition = _ingredientLayoutPos;

        // Clearing the reference makes StopAnimation report that no animation is running.
        _animationController = null;
    }

    private bool StopAnimation()
    {
        if (_animationController != null)
        {
            // Kill is called with true and the reference is cleared; the return value tells
            // OnClick whether a refresh is needed.
            _animationController.Kill(true);
            _animationController = null;
            return true;
        }

        return false;
    }

    public void OnRevertButton()
    {
        StopAnimation();

        AudioManager.PlayAudio("ui_ing_proc_revert");

        // Setting Value to 0 drops every process bit at once, and the rotation counter is reset
        // with it so the next Rotate click starts from 1.
        _ingredient.Processes.Value = 0;
        _ingredient.NumRotations = 0;
        UpdateView();

        GameManager.Tutorial.SetBarkGraphicState("TB_02.6", 0);
    }

    public void OnBackButton()
    {
        // Back reports true through OnComplete, the same as Finish; only Cancel reports false.
        Hide();
        OnComplete?.Invoke(true);
    }

    public void OnFinishButton()
    {
        Hide();
        OnComplete?.Invoke(true);
        AudioManager.PlayAudio("ui_ing_proc_finish");
    }

    private bool CheckFinishButton(int processes)
    {
        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            if (GameManager.Tutorial.CurrentBark.bark.id == "TB_02.5" || 
                GameManager.Tutorial.CurrentBark.bark.id == "TB_02.6")
            {
                // processes is the count of applied names from UpdateView; Show passes 0 and
                // discards the result.
                return processes > 0;
            }
        }
        return true;
    }
}
