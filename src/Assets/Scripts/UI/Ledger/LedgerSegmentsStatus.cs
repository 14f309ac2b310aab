/*
 * SegmentSuperior pairs a player index with the ids of that player's superior potions in a
 * category. LedgerSegmentsStatus is the hoverable cell of a segment row. It picks the player's
 * standing icon from the sorted superior list, swaps to the highlighted icon and opens the panel's
 * popup on pointer enter, and reverses both on exit. Pointer events do nothing once Clear has
 * unset the owner, so cleared rows don't open popups.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SegmentSuperior
{
    public int playerIndex;
    public List<System.Guid> potionIds;

    public SegmentSuperior(int index, System.Guid id)
    {
        playerIndex = index;
        potionIds = new List<System.Guid>();
        potionIds.Add(id);
    }

    /// <summary>
    /// Stores the given list itself rather than a copy.
    /// </summary>
    public SegmentSuperior(int index, List<System.Guid> ids)
    {
        playerIndex = index;
        potionIds = ids;
    }
}

public class LedgerSegmentsStatus : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private LedgerSegmentsPanel owner;

    [HideInInspector]
    public PotionCategory category;
    [HideInInspector]
    public string title = "";
    [HideInInspector]
    public SegmentSuperior player;
    [HideInInspector]
    public List<SegmentSuperior> sortedSuperiorData = new List<SegmentSuperior>();
    public GameObject highlight;
    public Image icon;

    private LedgerSegmentsData _data;
    private bool _hasFocus;
    private int _iconIndex;

    public void Initialize(LedgerSegmentsPanel owner_, LedgerSegmentsData data, string title_)
    {
        owner = owner_;
        _data = data;
        category = data.category;
        player = data.player;

        // The icon index is the player's position in the sorted list, clamped to 0–3. For example,
        // a player ranked third gets index 2. A player not in the list gets 3, and so does a
        // player entry with no potion ids.
        int playerFound = 0;
        int playerIndex = -1;
        sortedSuperiorData.Clear();
        data.GetSortedSuperiorList(sortedSuperiorData);
        for(int i = 0; i < sortedSuperiorData.Count; i++)
        {
            if(sortedSuperiorData[i].playerIndex == 0)
            {
                playerFound++;
                playerIndex = i;
            }
        }

        if(playerFound == 0)
        {
            // player can't win
            _iconIndex = 3;
        }
        else
        {
            bool playerLost = false;
            for(int i = 0; i < sortedSuperiorData.Count; i++)
            {
                if(sortedSuperiorData[i].playerIndex == 0)
                {
                    if(sortedSuperiorData[i].potionIds.Count == 0)
                    {
                        playerLost = true;
                        break;
                    }
                }
            }

            if(playerLost)
            {
                _iconIndex = 3;
            }
            else
            {
                if(playerIndex < 0)
                    playerIndex = playerFound;

                _iconIndex = playerIndex;
                _iconIndex = Mathf.Clamp(_iconIndex, 0, 3);
            }
        }

        icon.sprite = owner.GetIconSprite(_iconIndex, false);
    }

    public void Clear()
    {
        owner = null;
        title = "";
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(owner != null)
        {
            _hasFocus = true;
            ShowHoverPopup();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if(owner != null)
        {
            _hasFocus = false;
            HideHoverPopup();
        }
    }

    /// <summary>
    /// Re-applies the shown or hidden state from the last pointer event.
    /// </summary>
    public void CheckPopup()
    {
        if(_hasFocus)
        {
            ShowHoverPopup();
        }
        else
        {
            HideHoverPopup();
        }
    }

    private void ShowHoverPopup()
    {
        // The hover sound plays each time the popup is shown.
        AudioManager.PlayAudio("ui_hover_text_button_generic", this.gameObject);
        icon.sprite = owner.GetIconSprite(_iconIndex, true);
        highlight.SetActive(true);
        owner.ShowPopup(this, _data);
    }

    private void HideHoverPopup()
    {
        icon.sprite = owner.GetIconSprite(_iconIndex, false);
        highlight.SetActive(false);
        owner.HidePopup();
    }

    /// <summary>
    /// Ranks houses by superior potion count, most first. On a tie, the house with more of those
    /// potions stocked in the shop cabinets goes first. Next, appeals are compared pair by pair,
    /// and the shorter list repeats its last id. The final tie-break is the lower player index. For
    /// example, with 2 ids each, one house with both potions stocked beats a house with only one
    /// stocked.
    /// </summary>
    public int Compare(SegmentSuperior a, SegmentSuperior b)
    {
        if(a.potionIds.Count == b.potionIds.Count)
        {
            int forSaleA = 0;
            for(int i = 0; i < a.potionIds.Count; i++)
            {
                if(Inventory.GetNumUnitsInShopCabinets(InventoryUnit.MakeItem(a.potionIds[i], 1, InventoryItemType.Potion)) > 0)
                {
                    forSaleA++;
                }
            }

            int forSaleB = 0;
            for(int i = 0; i < b.potionIds.Count; i++)
            {
                if(Inventory.GetNumUnitsInShopCabinets(InventoryUnit.MakeItem(b.potionIds[i], 1, InventoryItemType.Potion)) > 0)
                {
                    forSaleB++;
                }
            }

            if(forSaleA == forSaleB)
            {
                // When both lists are empty, control falls through to the final count comparison,
                // which returns 0.
                if(a.potionIds.Count > 0 && b.potionIds.Count > 0)
                {
                    for(int i = 0; i < a.potionIds.Count || i < b.potionIds.Count; i++)
                    {
                        int n = i > a.potionIds.Count - 1 ? a.potionIds.Count - 1 : i;
                        int t = i > b.potionIds.Count - 1 ? b.potionIds.Count - 1 : i;

                        float aScore = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(a.potionIds[n]).entity, Unity.Entities.Entity.Null);
                        float bScore = Potion.CalculateTotalAppeal(Inventory.Database.GetUnit(b.potionIds[t]).entity, Unity.Entities.Entity.Null);

                        if(aScore != bScore)
                        {
                            return bScore.CompareTo(aScore);
                        }
                    }

                    return a.playerIndex.CompareTo(b.playerIndex);
                }
            }
            else
            {
                return forSaleB.CompareTo(forSaleA);
            }
        }

        return b.potionIds.Count.CompareTo(a.potionIds.Count);
    }
}
