using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

using Unity.Entities;

using TMPro;

using Spine;
using Spine.Unity;
using static Database;
using Unity.Mathematics;

/// <summary>
/// UI Panel for the customization of worker uniforms.
/// </summary>
public class WorkerCustomizationPanel : MonoBehaviour
{
	public SkeletonGraphic skeletonGraphic;
	private SkeletonData _skeletonData;

	public List<Toggle> skills = new List<Toggle>();
	public List<Toggle> colors = new List<Toggle>();
	public TMP_InputField inputField;
	public TextMeshProUGUI workerTitle;

	public List<Selectable> disableOptions = new List<Selectable>();

	private LedgerWorkerStats _currentWorker;

	private int _textLength = 0;

	private bool _pendingChanges = false;
	private string _newName = "";

	private AnimationSkin _currentSkin;
	private AnimationSkin _changedSkin;

	private string _skinHead = "";
	private string _skinSkill = "";
	private string _skinColor = "";

	private bool _isSpecialUse = false;

	private bool _isInitialized = false;

	private int _headIndex = 0;
	private int _currentDirection = 0;
	private int _affectTo = 0;

	public Action<LedgerWorkerStats> OnCustomizationFinished;

	private bool _isLoading = false;
	private Coroutine _changeRoutine;

	/// <summary>
	/// Shows the panel and sets up all stats for the worker received
	/// </summary>
	public void Show(LedgerWorkerStats newWorker)
	{
		// Raised first so OnSkill and OnColor ignore the toggle callbacks fired while this method
		// resets and restores isOn below.
		_isLoading = true;

		GameManager.InfoMode.BlockInfoMode(true);

		if (!_isInitialized)
		{
			AudioManager.PlayAudio("ui_event_window_appeared", gameObject);
			_isInitialized = true;
		}

		_pendingChanges = false;
		// Clear every toggle before CheckSkills and CheckColors run, otherwise the previous
		// worker's selection would stay lit next to the new one.
		for (int i = 0; i < skills.Count; ++i)
		{
			skills[i].isOn = false;
		}
		for (int i = 0; i < colors.Count; ++i)
		{
			colors[i].isOn = false;
		}

		_newName = "";
		_skinHead = "";
		_skinSkill = "";
		_skinColor = "";
		_currentSkin = new AnimationSkin();
		_changedSkin = new AnimationSkin();

		_currentWorker = newWorker;

		// SetTextWithoutNotify keeps OnWorkerNameChanged from firing, so loading a worker neither
		// plays a typing sound nor marks pending changes.
		inputField.SetTextWithoutNotify(_currentWorker.name);
		// Baseline length that OnWorkerNameChanged compares against to choose the type or delete
		// sound.
		_textLength = inputField.text.Length;
		inputField.ActivateInputField();

		workerTitle.SetText(Worker.GetWorkerTitle(newWorker.profession, newWorker.skills[(int)newWorker.profession].value));

		// Must run before the Check methods and UpdateSkin, which all read _currentSkin.
		GetCurrentSkin();

		// Order matters: CheckSpecialCase sets _isSpecialUse, which AllowChanges, CheckSkills,
		// OnHead and UpdateSkin all read.
		CheckSpecialCase();
		AllowChanges();
		CheckSkills();
		CheckColors();
		CheckHead();
		// Called with changed = false, so the preview starts in the idle animation instead of a
		// reaction.
		UpdateSkin();

		_isLoading = false;

		GameManager.Input.OverrideEsc(true);

		// Removing before adding keeps exactly one handler per action, because browsing calls Show
		// again without closing the panel.
		GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
		GameManager.Input.Actions.MainView.Submit.performed 	-= OnSubmitKey;
		GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
		GameManager.Input.Actions.MainView.Submit.performed 	+= OnSubmitKey;
	}

	/// <summary>
	/// Gets the animation skin currently assigned to the worker based on its entity
	/// </summary>
	private void GetCurrentSkin()
    {
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		// The worker's entity must carry an AnimationSkin component; the copy is edited locally
		// and only written back in ApplyChanges.
		_currentSkin = entityManager.GetComponentData<AnimationSkin>(_currentWorker.entity);
    }

	/// <summary>
	/// Checks if the current trailer is the special witch trailer to know if we enable customization options
	/// </summary>
	private void CheckSpecialCase()
    {
		IList<WorkerSkin> workerSkins = Database.GetItems<WorkerSkin>();

		// Every trailer is allowed by default
		_isSpecialUse = false;

        string specialSkin = "";

        // Any skin name containing "witch" in any case is looked up as the "Special Trailer Witch"
        // entry. If several entries match, the last one wins; if none match, the flag stays false.
        foreach (WorkerSkin skin in workerSkins) 
        {
            specialSkin = _currentWorker.skinName;
            if (_currentWorker.skinName.ToLower().Contains("witch"))
            {
                specialSkin = "Special Trailer Witch";
            }

            if (skin.Name == specialSkin) 
            {
				_isSpecialUse = skin.SpecialUse;
			}
		}
	}

	/// <summary>
	/// Checks if customization options must be enabled or disabled
	/// </summary>
	private void AllowChanges()
    {
		bool canChange = true;

		if (_isSpecialUse || _currentWorker.isClone)
		{
			canChange = false;
		}

		// Disable head cycling for specific trailers
		for (int i = 0; i < disableOptions.Count; ++i) 
		{ 
			disableOptions[i].interactable = canChange; 
		}

        // Only toggle 7 follows canChange. The other colors are disabled just for clones, so
        // special-use workers can still pick them.
        for (int i = 0; i < colors.Count; ++i)
        {
			bool isClone = _currentWorker.isClone;
			// 7 is the Xmas outfit (the last one)
			if (i == 7) { colors[i].interactable = canChange; }
			else { colors[i].interactable = !isClone; }
		}
	}

	/// <summary>
	/// Moves to next order. If there are changes in the current worker, displays a confirmation dialog first.
	/// </summary>
	public void OnBrowse(int direction)
	{
		AudioManager.PlayAudio("ui_page_turn", gameObject);

		if (_pendingChanges)
		{
			// Fall back to the stored name when the field was never edited.
			string confirmName = string.IsNullOrEmpty(_newName) ? _currentWorker.name : _newName;

			GameManager.UIManager.ShowConfirmDialog(confirmName,
											   Localize.GetText("UI/UnsavedChanges"),
											   Localize.GetText("UI/Ok"),
											   Localize.GetText("UI/Cancel"),
											   (result) => OnConfirmDialog(result, direction),
											   false);
			return;
		}

		BrowseWorkers(direction);
	}

	private void OnConfirmDialog(ConfirmDialogResult result, int direction)
	{
		// Cancel browses on and discards the edits, because Show resets all pending state. Ok
		// saves first. Any other result keeps the current worker open.
		if (result == ConfirmDialogResult.Cancel) 
		{
			BrowseWorkers(direction);
		}
		else if (result == ConfirmDialogResult.Ok)
		{
			ApplyChanges();
			BrowseWorkers(direction);
		}
	}

	private void BrowseWorkers(int direction)
    {
		LedgerWorkerStats workerToShow = GameManager.UIManager.ledgerPanel.workersPanel.BrowseWorkers(_currentWorker, direction);
		if (workerToShow != null)
		{
			Show(workerToShow);
		}
	}

	/// <summary>
	/// Changes the name of the current worker based on the text field content.
	/// Also detects if the player changes their name and sets a pending changes flag
	/// </summary>
	public void OnWorkerNameChanged(string name)
	{
		// Only the length change is compared, so replacing a selection with text of the same
		// length plays no sound.
		if (inputField.text.Length > _textLength) 
		{
			AudioManager.PlayAudio("ui_type_letter", gameObject);
		}
		else if (inputField.text.Length < _textLength)
		{
			AudioManager.PlayAudio("ui_delete_letter", gameObject);
		}
		_textLength = inputField.text.Length;

		_newName = name;
		// Reverting to the original name does not clear the flag; only Show resets it.
		if (_currentWorker.name != name)
		{
			_pendingChanges = true;
		}
	}

	/// <summary>
	/// Checks which skill the current worker has and sets is selected in the Skill section
	/// </summary>
	private void CheckSkills()
    {
		if (_isSpecialUse) { return; }

		for (int i = 0; i < skills.Count; ++i) 
		{
			// Each toggle is enabled according to WorkerSkillDisplayOrder, so skills must not have
			// more entries than that order has.
			int skillValue = (int)GameConfiguration.WorkerSkillDisplayOrder[i];

			// No display for skills the worker doesn't have
			skills[i].interactable = _currentWorker.skills[skillValue].value > 0;
		}

		// The toggle indices 0 to 5 below assume the skills list is in Alchemist, Operator, Clerk,
		// Gardener, Greaser, Manager order. The first match wins. With no match _skinSkill stays
		// empty, and UpdateSkin then keeps the current uniform.
		if (_currentSkin.UniformSkinName.ToString().Contains("Alchemist"))
		{
			skills[0].isOn = true;
			_skinSkill = "Alchemist";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Operator"))
		{
			skills[1].isOn = true;
			_skinSkill = "Operator";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Clerk"))
		{
			skills[2].isOn = true;
			_skinSkill = "Clerk";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Gardener"))
		{
			skills[3].isOn = true;
			_skinSkill = "Gardener";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Greaser"))
		{
			skills[4].isOn = true;
			_skinSkill = "Greaser";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Manager"))
		{
			skills[5].isOn = true;
			_skinSkill = "Manager";
		}
	}

	/// <summary>
	/// Detects the change in the selected skill. Applies to the UI, activates changes flags and updates to the current worker
	/// </summary>
	public void OnSkill(string value)
	{
		// Toggles fire this callback when Show sets isOn, which must not count as a player edit.
		if (_isLoading) { return; }

		AudioManager.PlayAudio("ui_ledger_common_button", gameObject);

		_pendingChanges = true;
		_skinSkill = value;
		UpdateSkin(true);
	}

	/// <summary>
	/// Checks the selected color of the current worker and applies it to the UI.
	/// </summary>
	private void CheckColors()
    {
		// Clones keep _skinColor empty and show no selected color.
		if (_currentWorker.isClone) { return; }

		if (_currentSkin.UniformSkinName.ToString().Contains("Lavender"))
		{
			colors[0].isOn = true;
			_skinColor = "Lavender";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Rose"))
		{
			colors[1].isOn = true;
			_skinColor = "Rose";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Magnolia"))
		{
			colors[2].isOn = true;
			_skinColor = "Magnolia";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Charcoal"))
		{
			colors[3].isOn = true;
			_skinColor = "Charcoal";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Moss"))
		{
			colors[4].isOn = true;
			_skinColor = "Moss";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Flamingo"))
		{
			colors[5].isOn = true;
			_skinColor = "Flamingo";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Sand"))
		{
			colors[6].isOn = true;
			_skinColor = "Sand";
		}
		else if (_currentSkin.UniformSkinName.ToString().Contains("Xmas"))
		{
			colors[7].isOn = true;
			_skinColor = "Xmas";
		}
	}

	/// <summary>
	/// Detects the change in the selected color. Applies to the UI, activates changes flags and updates to the current worker
	/// </summary>
	public void OnColor(string value)
    {
		if (_isLoading) { return; }

		if (value != _skinColor)
		{
			AudioManager.PlayAudio("ui_click_option_button_generic", gameObject);
		}

		_pendingChanges = true;
		_skinColor = value;

		// UpdateHead must run before UpdateSkin, because picking or leaving Xmas adds or drops the
		// " xmas" suffix on the head skin.
		UpdateHead();
		UpdateSkin(true);
	}

	/// <summary>
	/// Modifies the animation direction where the skeleton is looking at based on an inner variable that cycles the values incrementally.
	/// </summary>
	public void OnRotate()
    {
		// Cycles 0 right, 1 forward, 2 left, 3 back, then wraps to 0; the same values are used in
		// ResetAnimation and ChangeAnimation.
		_currentDirection++;
		if (_currentDirection > 3) { _currentDirection = 0; }

		UpdateSkin();
    }

	/// <summary>
	/// Checks which head has the current worker to set the head shown in the UI and apply it to the skeleton as the default.
	/// </summary>
	private void CheckHead()
    {
		Skin skin = skeletonGraphic.SkeletonData.FindSkin(_currentWorker.skinName);

		// Keeps every digit of the skin name, e.g. "Template3" gives "3" and "Template3 xmas"
		// gives "3".
		string onlyNumbers = Regex.Replace(_currentWorker.skinName, "[^0-9]", "");
		_headIndex = 1;
		// TryParse overwrites the preset 1 with 0 when no digits are found or the number
		// overflows; UpdateHead treats 0 like 1.
		int.TryParse(onlyNumbers, out _headIndex);
	}

	/// <summary>
	/// Cycles the list of heads available, applies it to the UI, activates changes flags and updates to the current worker
	/// </summary>
	public void OnHead(int direction)
    {
		if (_isSpecialUse) { return; }

		AudioManager.PlayAudio("ui_page_turn", gameObject);

		_pendingChanges = true;

		// Heads are the non-special skins that need no DLC (RequiredDLC == -1) or an enabled one,
		// counted from 1.
		List<int> dlcs = GameManager.DLCManager.GetEnabledDLCs();
		List<string> workerSkins = Database.GetItems<WorkerSkin>()
										   .Where(s => !s.SpecialUse && 
													   (s.RequiredDLC == -1 ||
														dlcs.Contains(s.RequiredDLC)))
								           .Select(s => s.SkinName).ToList();

		// Wraps within 1..Count, e.g. with 5 heads, 1 going back becomes 5 and 5 going forward
		// becomes 1. Any other direction leaves the index unchanged.
		if (direction == -1)
		{
			_headIndex--;
			if (_headIndex < 1) { _headIndex = workerSkins.Count; }
		}
		else if (direction == 1)
		{
			_headIndex++;
			if (_headIndex > workerSkins.Count) { _headIndex = 1; }
		}

		UpdateHead();
		UpdateSkin(true, true);
	}

	/// <summary>
	/// Changes the current head with the colored version of the head depending on the color template in use. 
	/// </summary>
	private void UpdateHead()
    {
		// Witch skins keep their own head and ignore head cycling.
		if (_currentWorker.skinName.ToLower().Contains("witch")) { return; }

		_skinHead = "";
		// Index 0 or 1 maps to "Template", and 3 maps to "Template3". With Xmas the result becomes
		// "Template3 xmas".
		if (_headIndex == 0 || _headIndex == 1)
		{
			_skinHead = "Template";
		}
		else
		{
			_skinHead = "Template" + _headIndex;
		}

		if (_skinColor == "Xmas") { _skinHead += " xmas"; }
	}

	/// <summary>
	/// Detects the change in the selected Affect Radio option.
	/// </summary>
	public void OnAffect(int value)
	{
		if (_affectTo != value) 
		{
			AudioManager.PlayAudio("ui_click_option_button_generic", gameObject);
		}

		_affectTo = value;
	}

	/// <summary>
	/// Updates the animated graphics with the new templates or palette applied through customization. Also flips it horizontally if applicable.
	/// </summary>
	private void UpdateSkin(bool changed = false, bool headAnimation = false)
	{
		// A fresh skin is built on every call: the head or base skin first, then the uniform
		// layered on top.
		Skin skin = new Skin("Default");
		Skin defaultSkin = skeletonGraphic.SkeletonData.FindSkin(_skinHead != "" ? _skinHead : _currentWorker.skinName);

		// Clones always show the Bubble Buddy look, whatever head was chosen.
		if (_currentWorker.isClone)
		{
			defaultSkin = skeletonGraphic.SkeletonData.FindSkin("Bubble Buddy");
		}

		// Writes the Rose variant into the worker's skinName, so later lookups and
		// CheckSpecialCase see that name.
		if (defaultSkin == null && _currentWorker.skinName == "Special Trailer Witch")
        {
			_currentWorker.skinName = "Special Trailer Witch Rose";
			defaultSkin = skeletonGraphic.SkeletonData.FindSkin("Special Trailer Witch Rose");
        }

		if (defaultSkin != null)
		{
			skin.CopySkin(defaultSkin);
		}

        if (_currentWorker.isClone)
        {
            Skin uniformBubbleBuddy = skeletonGraphic.SkeletonData.FindSkin("Bubble Buddy");
            if (uniformBubbleBuddy != null)
            {
                skin.AddSkin(uniformBubbleBuddy);
            }
        }
		else if (_isSpecialUse)
		{
			// The witch uniform needs a color, so Rose is used when none is selected.
			if (_skinColor == "")
			{
				_skinColor = "Rose";
			}

			_changedSkin.DefaultSkinName = "Special Trailer Witch " + _skinColor;

			// A non-witch uniform is replaced outright; an existing witch uniform only has its
			// color swapped.
			if (!_currentSkin.UniformSkinName.ToString().ToLower().Contains("witch"))
			{
				_currentSkin.UniformSkinName = "Special Trailer Witch " + _skinColor;
			}
			else
			{
				_currentSkin.UniformSkinName = ReplaceColor(_currentSkin.UniformSkinName.ToString());
			}
			
			Skin uniform = skeletonGraphic.SkeletonData.FindSkin(_currentSkin.UniformSkinName.ToString());

			_changedSkin.UniformSkinName = _currentSkin.UniformSkinName.ToString();

			if (uniform != null)
			{
				skin.AddSkin(uniform);
			}
		}
		else
        {
			_changedSkin.DefaultSkinName = _skinHead != "" ? _skinHead : _currentWorker.skinName;

			Skin uniform = skeletonGraphic.SkeletonData.FindSkin(_currentSkin.UniformSkinName.ToString());
			_changedSkin.UniformSkinName = _currentSkin.UniformSkinName.ToString();

			// Both a skill and a color are needed to name a uniform, e.g. "Gardener Moss".
			// Otherwise the current uniform is kept.
			if (_skinSkill != "" && _skinColor != "")
			{
				string newSkin = _skinSkill + " " + _skinColor;
				uniform = skeletonGraphic.SkeletonData.FindSkin(newSkin);

				_changedSkin.UniformSkinName = newSkin;
			}

			if (uniform != null)
			{
				skin.AddSkin(uniform);
			}
		}

		skeletonGraphic.Skeleton.SetSkin(skin);

		if (changed)
        {
			ChangeAnimation(headAnimation);
        }
		else
        {
			ResetAnimation();
        }

		// Runs after the skin and animation are set, so every slot shows the attachment from the
		// new skin.
		skeletonGraphic.Skeleton.SetSlotsToSetupPose();

		// Force a redraw so changes are immediate
		skeletonGraphic.LateUpdate();
	}

	/// <summary>
	/// Resets the animation to go back to the idle stance after applying changes
	/// </summary>
	private void ResetAnimation()
    {
		// Range with ints excludes the upper bound, so this picks "Idle 1" to "Idle 3".
		int randomAnimation = UnityEngine.Random.Range(1, 4);
		Animation animationName = null;

		// Select the idle animation to go on based on the direction
		switch (_currentDirection)
        {
			case 0: // Look right
            {
				animationName = skeletonGraphic.SkeletonData.FindAnimation("Idle " + randomAnimation);
				break;
            }
			case 1: // Look forward
			{
				animationName = skeletonGraphic.SkeletonData.FindAnimation("Front Idle" );
				break;
			}
			case 2: // Look left
			{
				animationName = skeletonGraphic.SkeletonData.FindAnimation("Idle " + randomAnimation);
				break;
			}
            case 3: // Look back
            {
                animationName = skeletonGraphic.SkeletonData.FindAnimation("Back Idle");
                break;
            }
        }

		// Needed because the idle animation doesn't have separate left and right
		skeletonGraphic.Skeleton.ScaleX = _currentDirection == 2 ? -1 : 1;

		// Set idle animation
		if (animationName != null)
		{
			skeletonGraphic.AnimationState.SetAnimation(0, animationName, true);
			skeletonGraphic.AnimationState.Apply(skeletonGraphic.Skeleton);
		}
	}

	/// <summary>
	/// Play the animation for uniform change or head change with delay
	/// </summary>
	private void ChangeAnimation(bool headAnimation)
    {
		Animation animationName = null;

		// Select the change animation based on direction and type of change
		if (headAnimation)
        {
			// Picks "Face Side Reaction 1" to "4". Facing forward or back plays no head reaction,
			// and no timer starts.
			int randomAnimation = UnityEngine.Random.Range(1, 5);
			switch (_currentDirection)
			{
				case 0: // Look right
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Face Side Reaction " + randomAnimation);
					break;
				}
				case 1: // Look forward
				{
					break;
				}
				case 2: // Look left
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Face Side Reaction " + randomAnimation);
					break;
				}
				case 3: // Look back
				{
					break;
				}
			}
		}
		else
        {
			// Picks uniform reactions 1 to 3.
			int randomAnimation = UnityEngine.Random.Range(1, 4);
			switch (_currentDirection)
			{
				case 0: // Look right
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Uniform Side Reaction " + randomAnimation);
					break;
				}
				case 1: // Look forward
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Uniform Front Reaction " + randomAnimation);
					break;
				}
				case 2: // Look left
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Uniform Side Reaction " + randomAnimation);
					break;
				}
				case 3: // Look back
				{
					animationName = skeletonGraphic.SkeletonData.FindAnimation("Back Idle");
					break;
				}
			}
		}

		// Needed because the idle animation doesn't have separate left and right
		skeletonGraphic.Skeleton.ScaleX = _currentDirection == 2 ? -1 : 1;

		// Set animation
		if (animationName != null)
		{
			// Kill an active delay coroutine if it exists
			if (_changeRoutine != null) { StopCoroutine(_changeRoutine); }
			// The stored handle lets the next change stop this timer, so an older timer cannot
			// reset to idle in the middle of a newer reaction.
			_changeRoutine = StartCoroutine(AnimationResetTimer(animationName));
		}
	}

	/// <summary>
	/// Uses a coroutine to apply the animation after a time has passed and reset to the default animation
	/// </summary>
	private IEnumerator AnimationResetTimer(Animation animation)
	{
		// Apply animation after a delay
		yield return new WaitForSeconds(0.5f);

		// Loops the reaction, but the timer below cuts it off after one Duration and returns to
		// idle.
		skeletonGraphic.AnimationState.SetAnimation(0, animation, true);
		skeletonGraphic.AnimationState.Apply(skeletonGraphic.Skeleton);
		
		// Delay the time the animation takes to play to go back to the idle animation
		yield return new WaitForSeconds(animation.Duration);

		// Apply idle animation
		ResetAnimation();
	}

	public void OnSubmitKey(InputAction.CallbackContext ctx)
	{
		OnAcceptButton();
	}

	/// <summary>
	/// Finishes the customization modifying the current worker and closes the panel
	/// </summary>
	public void OnAcceptButton()
    {
		AudioManager.PlayAudio("ui_green_big_confirmation_checkbox", gameObject);
		// Must run before FinalizeWorkerCustomization so the panel receives the renamed and
		// reskinned worker.
		ApplyChanges();

		GameManager.InfoMode.BlockInfoMode(false);
		GameManager.UIManager.ledgerPanel.workersPanel.FinalizeWorkerCustomization(_currentWorker);

		OnCustomizationFinished?.Invoke(_currentWorker);

		GameManager.Input.OverrideEsc(false);

		GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
		GameManager.Input.Actions.MainView.Submit.performed 	-= OnSubmitKey;
	}

	/// <summary>
	/// Applies the changes made to the character updating the needing UI panels too
	/// </summary>
	public void ApplyChanges()
    {
		if (_pendingChanges)
        {
			if (!string.IsNullOrEmpty(_newName))
			{
				NPC.SetName(_currentWorker.entity, _newName);
				_currentWorker.name = _newName;
			}

			// Clones never set DefaultSkinName in UpdateSkin, so for them only a name change is
			// applied.
			if (!_changedSkin.DefaultSkinName.IsEmpty)
            {
				List<LedgerWorkerStats> workersToChange = new List<LedgerWorkerStats>();
	
				// 0 means this worker only, 1 means workers whose uniform contains the selected
				// skill, 2 means every worker. An empty _skinSkill matches everyone in option 1.
				if (_affectTo == 0)
				{
					// Only apply to current worker
					workersToChange.Add(_currentWorker);
				}
				else if (_affectTo == 1)
				{
					// Apply to all displayed workers that have the skill in their uniform
					List<LedgerWorkerStats> allWorkers = GameManager.UIManager.ledgerPanel.workersPanel.GetWorkers("");
					for (int i = 0; i < allWorkers.Count; ++i)
					{
						if (HasUniform(allWorkers[i].entity)) 
						{ 
							workersToChange.Add(allWorkers[i]);
						}
					}
				}
				else if (_affectTo == 2)
				{
					// Apply equal to all workers
					workersToChange.AddRange(GameManager.UIManager.ledgerPanel.workersPanel.GetWorkers(""));
				}

				for (int i = 0; i < workersToChange.Count; ++i)
				{
					EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

					AnimationSkin animationSkin = entityManager.GetComponentData<AnimationSkin>(workersToChange[i].entity);
					// Only the edited worker gets the new head and full uniform; the others keep
					// their skill and head and only have the color swapped.
					if (workersToChange[i] == _currentWorker)
                    {
						animationSkin.DefaultSkinName = _changedSkin.DefaultSkinName;
						animationSkin.UniformSkinName = _changedSkin.UniformSkinName;

						// Reset the decor skin so outfits can be crossed
						animationSkin.DecorSkinName.Clear();
					}
					else
                    {
						string newUniformColor = animationSkin.UniformSkinName.ToString();

						newUniformColor = ReplaceColor(newUniformColor);

						animationSkin.UniformSkinName = newUniformColor;
					}

					entityManager.SetComponentData<AnimationSkin>(workersToChange[i].entity, animationSkin);

					// Force changes to happen
					AnimationUpdateFlags flags = AnimationUpdateFlags.Skin | AnimationUpdateFlags.RebuildSkin;
					// Setting the component alone does not redraw; these flags make the animation
					// system rebuild the skin.
					GameEvent.Create(new AnimationChange { Entity = workersToChange[i].entity, Flags = flags }, true);
				}

				GameManager.UIManager.ledgerPanel.workersPanel.RefreshCurrentWorkers(true);
			}
        }
    }

	/// <summary>
	/// Replacement runs in sequence, e.g. "Clerk Lavender" with Moss selected becomes "Clerk Moss".
	/// Xmas is not in the list, so an Xmas uniform keeps it.
	/// </summary>
	private string ReplaceColor(string colorText)
    {
		colorText = colorText.Replace("Lavender", _skinColor);
		colorText = colorText.Replace("Rose", _skinColor);
		colorText = colorText.Replace("Magnolia", _skinColor);
		colorText = colorText.Replace("Charcoal", _skinColor);
		colorText = colorText.Replace("Moss", _skinColor);
		colorText = colorText.Replace("Flamingo", _skinColor);
		colorText = colorText.Replace("Sand", _skinColor);

		return colorText;
	}

	/// <summary>
	/// Checks if the current uniform of a worker can be modified (the one of other workers for Change All choice in the popup) by the UI
	/// </summary>
	private bool HasUniform(Entity entity)
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

		AnimationSkin currentSkin = entityManager.GetComponentData<AnimationSkin>(entity);

		return currentSkin.UniformSkinName.ToString().Contains(_skinSkill);
	}

	public void OnCancelKey(InputAction.CallbackContext ctx)
	{
		OnCloseButton();
	}

	/// <summary>
	/// Closes the panel without modifying the worker
	/// </summary>
	public void OnCloseButton()
    {
		GameManager.InfoMode.BlockInfoMode(false);
		// A null argument tells listeners that the panel closed without accepting; no changes are
		// applied here.
		OnCustomizationFinished?.Invoke(null);
		GameManager.UIManager.ledgerPanel.workersPanel.RemoveCustomizeWorkerPanel();

		GameManager.Input.OverrideEsc(false);

		GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
		GameManager.Input.Actions.MainView.Submit.performed 	-= OnSubmitKey;
	}
}
