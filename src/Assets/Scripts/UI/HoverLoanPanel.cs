/*
 * Shows the tooltip for the loan buttons. With pay true it shows the payback amount from the bank
 * module. Otherwise it shows the loan terms when a loan is available, or a localized limit
 * message. Hide only deactivates the object.
 */
using UnityEngine;
using TMPro;

public class HoverLoanPanel : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI contentText;
    
    public void Show(bool pay)
    {
        if (pay)
        {
            titleText.SetText(Localize.GetText("Ledger/Loans/PayLoan"));
            contentText.SetText(Localize.GetText("Ledger/Loans/Payback") + ": <color=#7a2b24>" + GameManager.UIManager.bankModule.PayAmount() + " ¢</color>");
        }
        else
        {
            titleText.SetText(Localize.GetText("Ledger/TakeLoan"));
            if (GameManager.UIManager.bankModule.IsLoanAvailable())
            {
                int days = GameManager.Config.economy.bankLoans.dailyInstallmentsCount;
                int installment = GameManager.UIManager.bankModule.AvailableLoan();
                // The total is the installment times the number of daily installments; for
                // example, 10 installments of 25 give 250.
                int total = days * installment;
                
                contentText.SetText(Localize.GetText("Ledger/LoanDetails", 
                    GameManager.Config.economy.bankLoans.loanAmount, days, installment, total));
            }
            else
            {
                contentText.SetText(Localize.GetText("Ledger/MaxLoans"));
            }
        }
        
        gameObject.SetActive(true);
    }
    
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
