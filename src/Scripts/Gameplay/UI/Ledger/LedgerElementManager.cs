/*
 * Tracks which page the ILedgerPanel on the same GameObject shows and tells that panel to rebuild
 * its elements on every page change. Initialize must run before ChangePage or MoveDirection, since
 * it is what looks up that panel.
 */
using UnityEngine;

public class LedgerElementManager : MonoBehaviour
{
    public ILedgerPanel owner;
    
    public Transform contentLayout;

    private int currentPage;
    public int CurrentPage => currentPage;
    
    public void Initialize(int pageCount_, int defaultPage = 0)
    {
        owner = GetComponent<ILedgerPanel>();
        
        if (GameManager.UIManager.ledgerPanel.IsVisible)
        {
            ChangePage(defaultPage);
        }
    }
    
    public void ChangePage(int value)
    {
        currentPage = value;
        owner.UpdateElements(true);
    }
    
    public void MoveDirection(int direction)
    {
        owner.MoveDirection(direction);
    }
    
}
