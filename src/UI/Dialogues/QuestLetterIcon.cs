/*
 * Initialize sets the quest, the NPC's letter and hover sprites and an entrance tween; OnClick
 * hands the quest to the quest manager and destroys the icon, whose OnDestroy then destroys both
 * sprites.
 */
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.UI;

public class QuestLetterIcon : LetterIcon
{
	public string Quest { get; private set; }

	private Sprite _letterIcon;
	private Sprite _hoverIcon;

	public void Initialize(string quest)
	{
		Quest = quest;

		// The letter shows the NPC who starts the quest's conversation.
		var database = DialogueManager.DatabaseManager.DefaultDatabase;
		var startConversation = DialogueLua.GetQuestField(quest, "StartConversation").AsString;
		if (string.IsNullOrEmpty(startConversation))
		{
			// With no StartConversation field the title follows the quest name: quest Harbor gives
			// Harbor/Start.
			startConversation = $"{quest}/Start";
		}
		var conversation = database.GetConversation(startConversation);
		if (conversation != null)
		{
			var npc = database.GetActor(conversation.ConversantID);
			_letterIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(npc, false);
			// With no letter sprite, no hover sprite is fetched and the Image and Button keep
			// their sprites.
			if (_letterIcon != null)
			{
				_hoverIcon = GameManager.UIManager.IconRegistry.GetLetterIcon(npc, true);
			}
		}

		if (_letterIcon != null)
		{
			var image = GetComponent<Image>();
			image.sprite = _letterIcon;
			var button = GetComponent<Button>();
			var state = button.spriteState;
			state.highlightedSprite = _hoverIcon;
			state.pressedSprite = _hoverIcon;
			state.selectedSprite = _letterIcon;
			button.spriteState = state;
		}

		var rt = (RectTransform) transform;
		_tween = DOTween.Sequence();
		// Shrinks from a scale of 2 to its current scale while fading in from transparent, in
		// parallel over 0.75 s, then shakes its anchored position for 1 s.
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
		_tween.Append(rt.DOShakeAnchorPos(1, 5, 15));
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
		// A click during a conversation is ignored and the letter stays.
		if (DialogueManager.IsConversationActive) return;
		AudioManager.PlayAudio("ui_event_message_open", gameObject);
		GameManager.QuestManager.InitializeQuest(Quest);
		// The letter is read: the quest goes on in its conversation.
		Destroy(gameObject);
	}
}
