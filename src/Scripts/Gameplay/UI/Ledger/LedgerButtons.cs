/*
 * Forwards button clicks to the ledger panel, to reopen the previous page or open a given page.
 */
using UnityEngine;
using UnityEngine.UI;

public class LedgerButtons : MonoBehaviour
{
    public void ShowLedger()
    {
        GameManager.UIManager.ledgerPanel.OpenPreviousLedgerPage();
    }
    
    public void OpenLedger(int value)
    {
        GameManager.UIManager.ledgerPanel.OpenLedgerPage(value);
    }
}
