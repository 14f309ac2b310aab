/*
 * Swaps the ledger's generic button for one showing the house sigil and color; Show and Hide keep
 * one of the two active, and a click hides the ledger or reopens its last page.
 */
using UnityEngine;
using UnityEngine.UI;

public class LedgerSigilButton : MonoBehaviour
{
    public Button button;
	public Image sigil;
	public GameObject genericButton;
		
	public void Show()
	{
		sigil.sprite = GameManager.Instance.GetHouseSigil();
		var col = button.colors;
		col.normalColor = GameManager.Instance.GetHouseColor();
		button.colors = col;
		gameObject.SetActive(true);
		genericButton.SetActive(false);
	}
			
	public void Hide()
	{
		gameObject.SetActive(false);
		genericButton.SetActive(true);
	}

	public void OnClick()
	{
		if(GameManager.UIManager.ledgerPanel.IsVisible)
			GameManager.UIManager.ledgerPanel.Hide();
		else GameManager.UIManager.ledgerPanel.OpenPreviousLedgerPage();
	}
}
