/*
 * Modal choice shown when a loan payment deadline arrives: the player either pays, by cash or by a
 * new loan, or accepts bankruptcy. OnComplete reports the choice as true or false. Show reads the
 * quest's Amount and decides which pay option to offer. The click handlers act on that choice,
 * invoke the callback, then fade the panel out and destroy it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;

public class LoanPaymentDeadlineChoice : MonoUIPanel
{
    public Button   payButton;
    public Button   bankruptButton;
    public TextMeshProUGUI payText;
    public TextMeshProUGUI acceptText;
    public Action<bool>   OnComplete;
    
    private string  _quest;
    private bool    _hasEnoughMoney;
    
    public void Show(string quest)
    {
        base.Show();

        _quest = quest;
        GetComponent<PanelFader>().Show(true);

        GameState gameState = GameManager.Instance.GetGameState();
        int moneyRequired = DialogueLua.GetQuestField(quest, "Amount").AsInt;
        // Example: with Amount 300 and 500 credits this branch applies. With 100 credits and 250
        // available loan credits the next branch applies (350 ≥ 300). With less than that, the pay
        // button is hidden and only bankruptcy remains.
        if (gameState.Credits >= moneyRequired) {
            // Player has money to pay.
            _hasEnoughMoney = true;
            payText.text = Localize.FormatText("Request/PayLoan", moneyRequired);
        }
        else if ((GameManager.UIManager.bankModule.TotalAvailableLoanCredits() + gameState.Credits) >= moneyRequired) {
            // Player has a loan bank account to cover payment.
            payText.text = Localize.FormatText("Request/LoanMore", moneyRequired);
        } else {
            // Hide pay button.
            payButton.gameObject.SetActive(false);
        }
        
        string setback = Localize.GetText("Request/AcceptBankruptcy");
        acceptText.text = "<color=#7a2b24>" + setback + "</color>";
    }

    /// <summary>
    /// Relies on _quest and _hasEnoughMoney set by Show. When cash was short, the button can only
    /// be visible because loan credits covered the amount, so a loan is taken instead.
    /// </summary>
    public void OnPayLoansClick()
    {
        if (_hasEnoughMoney) {
            int moneyRequired = DialogueLua.GetQuestField(_quest, "Amount").AsInt;

            // Subtract credits for deadline failure.
            Ledger.CreateTransaction(new Ledger.TransactionEvent {
                Type = Ledger.TransactionType.Loans,
                Amount = 1,
                Credits = -moneyRequired,
            });

            // Subtract credits for payment.
            GameManager.UIManager.bankModule.DailyInstallmentsPaid();
            
            // Inform UI.
            GameEvent.Create<NotificationEvent>(new NotificationEvent
            {
                TextKey = "Ledger/LoanPaidDaily",
                Value1 = moneyRequired,
            });

            // Reset count.
            DialogueLua.SetVariable("LoanPaymentsMissed", 0);
            QuestLog.SetQuestState("Banker/LoanWarning", QuestState.Unassigned);
        }
        else {
            // Take a loan to cover outstanding loans and next day installment.
            GameManager.UIManager.bankModule.TakeLoanToCoverInstallments();
        }
        
        // The callback fires before the fade starts; the object is destroyed only once the
        // fade-out completes.
        OnComplete?.Invoke(true);
        GetComponent<PanelFader>().Show(false, () => {
            Destroy(gameObject);
        });
    }

    public void OnBankruptClick()
    {
        OnComplete?.Invoke(false);
        GetComponent<PanelFader>().Show(false, () => {
            Destroy(gameObject);
        });
    }
}
