/*
 * Modal choice shown at a quest deadline, offering deliver, postpone or fail. Show configures the
 * buttons from the quest's Lua fields and the tycoon-point cost in config. OnClick reports the
 * quest and response through OnComplete, then fades out and destroys the panel.
 */
using System;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestDeadlineChoice : MonoUIPanel
{
    public enum ResponseType
    {
        Fail     = 0,
        Postpone = 1,
        Deliver  = 2,
    }

    public Button   deliverButton;
    public Button   postponeButton;
    public TextMeshProUGUI postponeText;
    public TextMeshProUGUI deliverText;
    public Action<string, ResponseType> OnComplete;
    
    private string  _quest;
    
    public void Show(string quest)
    {
        base.Show();

        _quest = quest;
        GetComponent<PanelFader>().Show(true);

        if (!DialogueLua.GetQuestField(quest, "CanDeliver").AsBool) {
            deliverButton.interactable = false;
        }
        
        if(DialogueLua.GetQuestField(quest, "NoExtension").AsBool)
            postponeButton.gameObject.SetActive(false);
        
        int reqAmount = DialogueLua.GetQuestField(quest, "Amount").AsInt;
        int stockAmount = DialogueLua.GetQuestField(quest, "ProductInStock").AsInt;
        deliverText.text = Localize.FormatText("QuestDeadline/DeliverNow", reqAmount, stockAmount);
        postponeText.text = Localize.FormatText("QuestDeadline/Postpone", GameManager.Config.quests.tycoonPointsToPostponeDelivery);
        
        GameState gameState = GameManager.Instance.GetGameState();
        // Postponing stays visible but is disabled when the player has fewer tycoon points than
        // the configured cost.
        if (gameState.GetTycoonPoints() < GameManager.Config.quests.tycoonPointsToPostponeDelivery) {
            postponeButton.interactable = false;
        }
    }
    
    /// <summary>
    /// response is cast directly, so 0, 1 and 2 map to Fail, Postpone and Deliver.
    /// </summary>
    public void OnClick(int response)
    {
        OnComplete?.Invoke(_quest, (ResponseType) response);
        GetComponent<PanelFader>().Show(false, () => {
            Destroy(gameObject);
        });
    }
}
