/*
 * Shows a clickable icon for one pending letter and opens it on click. Initialize picks sprites
 * from the actor behind the letter, sets the button's sprite states, registers the icon's rect
 * with the tutorial and starts an intro animation. OnClick either starts the letter's conversation
 * or shows a notification, then removes the letter from the quest manager's list and releases this
 * instance.
 */
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using DialogueDatabase = PixelCrushers.DialogueSystem.DialogueDatabase;

public class GenericLetterIcon : LetterIcon
{
	public NotificationDialogue.Letter Letter { get; set; }

	private Sprite _letterIcon;
	private Sprite _hoverIcon;
	

	public void Initialize(NotificationDialogue.Letter letter)
	{
		Letter = letter;
		
		var database = DialogueManager.DatabaseManager.DefaultDatabase;

		// A conversation name takes precedence over ActorName, and the icon then comes from that
		// conversation's conversant actor.
		if (!string.IsNullOrEmpty(letter.Conversation))
		{
			var conversation = database.GetConversation(Letter.Conversation);
			var npc = database.GetActor(conversation.ConversantID);
			_letterIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(npc, false);
			if (_letterIcon != null)
			{
				// The hover sprite is fetched only when a base sprite exists; without one, the
				// prefab's own sprites stay in place.
				_hoverIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(npc, true);
			}
		}
		else if (!string.IsNullOrEmpty(letter.ActorName))
		{
			var character = database.GetActor(letter.ActorName);
			_letterIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(character, false);
			if (_letterIcon != null)
			{
				_hoverIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(character, true);
			}
		}
		

		if (_letterIcon != null)
		{
			var image = GetComponent<Image>();
			image.sprite = _letterIcon;
			var button = GetComponent<Button>();
			var state = button.spriteState;
			// Highlight and press show the hover sprite, while a selected button shows the base
			// sprite.
			state.highlightedSprite = _hoverIcon;
			state.pressedSprite = _hoverIcon;
			state.selectedSprite = _letterIcon;
			button.spriteState = state;
		}

		var rt = (RectTransform) transform;
		if (rt != null)
		{
			GameManager.Tutorial.Graphics.AddGraphicRect("CTB_01", "genericletter", rt);
			GameManager.Tutorial.ActivateModule("CM_01", false);
		}

		GameManager.Tutorial.Graphics.AddGraphicRect("CB_04", "genericletter", rt);
		
		// Scale and fade run together for 0.75 s, from double size and full transparency to the
		// current values; the 1 s shake follows.
		_tween = DOTween.Sequence();
		_tween.Append(rt
			.DOScale(2, 0.75f)
			.From()
			.SetEase(Ease.InQuint)
		);
		
		_tween.Insert(0f, GetComponent<Image>()
			.DOFade(0f, 0.75f)
			.From()
			.SetEase(Ease.InQuint)
		);
		_tween.Append( rt.DOShakeAnchorPos(1, 5, 15));
	}

	private void OnDestroy()
	{
		if (_letterIcon != null)
		{
			Destroy(_letterIcon);
		}

		if (_hoverIcon != null)
		{
			Destroy(_hoverIcon);
		}
	}

	public void OnClick()
	{
		if (DialogueManager.IsConversationActive) return;
		AudioManager.PlayAudio("ui_event_message_open", gameObject);
		// Without a conversation, the actor's portrait and localized text, with Letter.Values
		// expanded, go to the notification dialogue.
		if (!string.IsNullOrEmpty(Letter.Conversation))
		{
			DialogueManager.StartConversation(Letter.Conversation);
		}
		else
		{
			var character = DialogueManager.MasterDatabase.GetActor(Letter.ActorName);
			var icon = character.GetPortraitSprite();
			var label = Localize.GetText(Letter.TextKey);
			label = Utils.ExpandVariables(label, Letter.Values);
			GameManager.UIManager.notificationDialogue.ShowDialogue(icon, Letter.NPCName, Letter.NPCTitle, label, Letter.ButtonText, false, Letter.ActorName);
		}
		GameManager.Tutorial.SetBarkGraphicState("CB_01", BarkState.Active);
		// Remove the letter we clicked from the list
		GameManager.QuestManager.GenericLetters.Remove(Letter);
		// We own release our instance of this icon, since we have created it
		// with a call to Instantiate.
		Addressables.ReleaseInstance(gameObject);
	}
}
