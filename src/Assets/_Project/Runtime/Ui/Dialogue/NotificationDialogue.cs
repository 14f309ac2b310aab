/*
 * Shows a modal notification panel with an optional portrait, text and one or two generated
 * buttons, and queues letters as icons in the quest UI. Show pauses game time, blocks time
 * controls, captures Esc and subscribes to the pause-menu action. Hide undoes each of these and
 * fires OnHide, and only if the panel was visible it destroys the generated buttons and clears the
 * callback. The ShowDialogue overloads call Show first and then clone the button template, so the
 * clean-up loop in Show only deactivates buttons left over from earlier calls.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class NotificationDialogue : MonoBehaviour
{
	public bool IsVisible { get; set; }

	public GameObject dialoguePanel;
	public Sprite portraitBackground;
	public Sprite noPortraitBackground;
	public float normalVerticalPosition;
	public float noPortraitVerticalPosition;
	public GameObject background;
	public Image backgroundImage;
	public RectTransform textAreaRT;
	public GameObject buttonTemplate;
	public Image portrait;
	public TextMeshProUGUI textArea;
	public TextMeshProUGUI portraitName;
	public TextMeshProUGUI portraitTitle;

	public Action OnHide;

	GameObject _button;
	GameObject _button2;
	Action _buttonCallback;

	/// <summary>
	/// Records the letter in the quest manager and spawns its icon synchronously, since
	/// WaitForCompletion blocks until the addressable is instantiated; the mail sound is skipped
	/// while a save is loading.
	/// </summary>
	public void AddLetter(Letter letter)
	{
		GameManager.QuestManager.KillLetterIconTweens();
		GameManager.QuestManager.GenericLetters.Add(letter);

		GameObject letterIcon = Addressables.InstantiateAsync("UI/GenericLetterIcon").WaitForCompletion();
		GenericLetterIcon icon = letterIcon.GetComponent<GenericLetterIcon>();

		icon.transform.SetParent(GameManager.QuestManager.letterIconContainer, false);
		icon.Initialize(letter);

		if (!GameManager.SaveManager.IsLoading)
		{
			AudioManager.PlayAudio("ui_new_mail_received");
		}
	}

	[Serializable]
	public class Letter
	{
		public string Conversation;
		public string ActorName;
		public string NPCName;
		public string NPCTitle;
		public string TextKey;
		public Dictionary<string, string> Values;
		public string ButtonText;
	}

	/// <summary>
	/// Forwards the line-preparation event to the active dialogue UI; the cast throws unless that
	/// UI is an EventDialogueUI.
	/// </summary>
	void OnPrepareConversationLine(PixelCrushers.DialogueSystem.DialogueEntry entry)
	{
		EventDialogueUI ui = (EventDialogueUI)PixelCrushers.DialogueSystem.DialogueManager.DialogueUI;

		ui.OnPrepareConversationLine(entry);
	}

	/// <summary>
	/// Two-button variant with a fixed text height of 350, a vertical position of 110 and the
	/// no-portrait background. The first button runs the callback and then hides; the second only
	/// hides.
	/// </summary>
	public void ShowDialogue(Sprite portraitIcon, string npcName, string npcTitle, string text, string button1Text, string button2Text, int creditLimit, Action button1callback)
	{
		Show(portraitIcon, npcName, npcTitle, text, true, null, 350f, 110f);

		_button = Instantiate(buttonTemplate);
		_button.transform.SetParent(buttonTemplate.transform.parent, false);
		_button.GetComponent<Button>().onClick.AddListener(OnButton1Click);
		_button.GetComponentInChildren<TextMeshProUGUI>().text = button1Text;
		_button.SetActive(true);

		// A positive credit limit greys out the first button when funds are short, e.g. a limit of
		// 500 with 300 credits; a limit of 0 or below skips the check.
		if (creditLimit > 0 && GameManager.Instance.GetGameState().Credits < creditLimit)
		{
			_button.GetComponent<Button>().interactable = false;
		}

		_button2 = Instantiate(buttonTemplate);
		_button2.transform.SetParent(buttonTemplate.transform.parent, false);
		_button2.GetComponent<Button>().onClick.AddListener(Hide);
		_button2.GetComponentInChildren<TextMeshProUGUI>().text = button2Text;
		_button2.SetActive(true);

		_buttonCallback = button1callback;
	}

	public void ShowDialogue(Sprite portraitIcon, string npcName, string npcTitle, string text, string buttonText, bool disablePortrait, string actorName = null)
	{
		Show(portraitIcon, npcName, npcTitle, text, disablePortrait, actorName);

		_button = Instantiate(buttonTemplate);
		_button.transform.SetParent(buttonTemplate.transform.parent, false);
		_button.GetComponent<Button>().onClick.AddListener(Hide);
		_button.GetComponentInChildren<TextMeshProUGUI>().text = buttonText;
		_button.SetActive(true);
	}

	/// <summary>
	/// A textSize or verticalPos of 0 means use the defaults, so zero cannot be requested
	/// explicitly. The text height then falls back to 450 without a portrait and 260 with one, and
	/// the position falls back to the matching serialized field.
	/// </summary>
	public void Show(Sprite portraitIcon, string npcName, string npcTitle, string text, bool disablePortrait, string actorName = null, float textSize = 0f, float verticalPos = 0f)
	{
		IsVisible = true;

		AudioManager.PlayAudio("ui_event_message_open", gameObject);

		GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();

		if (!timeSystem.IsPaused)
		{
			timeSystem.PauseGame(true);
		}

		GameManager.UIManager.BlockTimeControl = true;

		GameManager.Input.OverrideEsc(true);
		GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;

		dialoguePanel.SetActive(true);
		dialoguePanel.GetComponent<Animator>().enabled = false;
		dialoguePanel.GetComponent<CanvasGroup>().DOFade(1, 0.3f);

		background.SetActive(true);
		if (disablePortrait)
		{
			backgroundImage.sprite = noPortraitBackground;
		}
		else
		{
			Sprite sprite = null;

			// With a portrait, a known actor's VIP letter background is used. It falls back to
			// portraitBackground when the actor name is null, the actor is not in the dialogue
			// database or no sprite is registered.
			if (actorName != null)
			{
				PixelCrushers.DialogueSystem.Actor actor = PixelCrushers.DialogueSystem.DialogueManager.MasterDatabase.GetActor(actorName);
				if (actor != null)
				{
					sprite = GameManager.UIManager.IconRegistry.GetVIPLetterBackground(actor.id);
				}
			}

			backgroundImage.sprite = sprite != null ? sprite : portraitBackground;
		}

		if (textSize != 0f)
		{
			textAreaRT.sizeDelta = new(textAreaRT.sizeDelta.x, textSize);
		}
		else
		{
			float size = disablePortrait ? 450f : 260f;
			textAreaRT.sizeDelta = new(textAreaRT.sizeDelta.x, size);
		}

		if (verticalPos != 0f)
		{
			textAreaRT.anchoredPosition = new(0, verticalPos);
		}
		else
		{
			textAreaRT.anchoredPosition = new(0, disablePortrait ? noPortraitVerticalPosition : normalVerticalPosition);
		}

		portrait.gameObject.SetActive(portraitIcon != null);
		portrait.GetComponent<Image>().sprite = portraitIcon;
		portraitName.text = npcName;
		portraitTitle.text = npcTitle;
		textArea.text = Utils.ExpandLocalizedText(text);
		textArea.gameObject.SetActive(true);

		// Deactivates every sibling of the template left from a previous dialogue; the template
		// itself is never touched.
		foreach (Transform child in buttonTemplate.transform.parent)
		{
			if (child != buttonTemplate.transform)
			{
				child.gameObject.SetActive(false);
			}
		}
	}

	public void OnCancelKey(InputAction.CallbackContext ctx)
	{
		Hide();
	}

	void OnButton1Click()
	{
		_buttonCallback?.Invoke();
		Hide();
	}

	public void Hide()
	{
		World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
		GameManager.UIManager.BlockTimeControl = false;

		GameManager.Input.OverrideEsc(false);
		GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;

		OnHide?.Invoke();

		// The height is reset to the portrait default even when the panel was already hidden.
		textAreaRT.sizeDelta = new(textAreaRT.sizeDelta.x, 260);

		if (IsVisible)
		{
			IsVisible = false;
			textArea.gameObject.SetActive(false);
			portrait.gameObject.SetActive(true);
			dialoguePanel.GetComponent<Animator>().enabled = true;
			dialoguePanel.SetActive(false);
			Destroy(_button);

			if (_button2 != null)
			{
				Destroy(_button2);
			}

			_button = null;
			_button2 = null;
			_buttonCallback = null;
		}
	}
}
