/*
 * A reminder shows either a quest or a delayed event conversation: a set Quest makes it a quest
 * reminder whose timer bar is refreshed every frame, an empty one a delayed event with the bar
 * hidden. A click restarts the event's or the put-off quest's conversation, or hands the quest in
 * for delivery, but never while a conversation runs. OnClick and UpdateTimer both decide by Quest
 * alone, so a reminder with a non-empty Quest acts as a quest.
 */
using PixelCrushers.DialogueSystem;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class QuestReminder : MonoBehaviour
{
    public TextMeshProUGUI description;
    public Image timerFill;
    public Button[] buttons;

    public string Quest { get; private set; }
    public DelayedEventConversation DelayedEvent { get; private set; }

    public void SetQuest(string quest)
    {
        Quest = quest;

        // Set description.
        description.text = GameManager.QuestManager.GetShortDescription(quest);
        // Fills the bar at once, not only from the next Update.
        UpdateTimer();
    }

    public void SetDelayedEvent(DelayedEventConversation e)
    {
        DelayedEvent = e;

        // Set description.
        Database.RandomEvent randomEvent = Database.GetItem<Database.RandomEvent>(e.EventName);
        description.text = randomEvent.LocalizedName;
        if (timerFill != null)
        {
            // A delayed event has no end time to show; UpdateTimer also skips it while Quest is
            // empty.
            timerFill.gameObject.SetActive(false);
        }
    }

    public void EnableButtons(bool enable)
    {
        foreach (var button in buttons)
        {
            button.interactable = enable;
        }
    }

    public void OnClick()
    {
        // A click while a conversation is running is ignored, so no second conversation starts
        // over it.
        if (DialogueManager.IsConversationActive) return;

        // A delayed event conversation asks again.
        if (string.IsNullOrEmpty(Quest))
        {
            GameManager.QuestManager.RestartDelayedEventConversation(DelayedEvent);
        }
        // A quest the player put off asks again.
        else if (QuestLog.GetQuestState(Quest) == QuestState.ReturnToNPC)
        {
            GameManager.QuestManager.RestartDelayedQuestConversation(Quest);
        }
        // An active quest takes its delivery.
        else
        {
            GameManager.QuestManager.HandleQuestDelivery(Quest);
        }
    }

    private void Update()
    {
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        if (string.IsNullOrEmpty(Quest) || timerFill == null)
        {
            return;
        }

        // Fill shows the time left until the quest's end time.
        float start = DialogueLua.GetQuestField(Quest, "StartTime").AsFloat;
        float end = DialogueLua.GetQuestField(Quest, "EndTime").AsFloat;
        float now = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        // Share of the time left: start 100, end 200, now 150 gives 0.5; past the end the value
        // drops below 0, which the Image's fillAmount clamps to 0; an end not after the start
        // gives 0.
        timerFill.fillAmount = end > start ? (end - now) / (end - start) : 0f;
    }
}
