/*
 * Builds the tooltip that lists a category's houses and their potions. SetData resets every house
 * slot and fills them in ranked order from the sorted superior list. It then appends each potion
 * under its owner's slot, sets the market-leader subtitle from the ECS leader buffer, adds the
 * player's slot when the player has no superior potion, and finally places empty-text notices and
 * sigils. Initialize fills the data before positioning the tooltip, so its placement uses the new
 * size.
 */
using System.Collections.Generic;
using Unity;
using Unity.Collections;
using Unity.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class LedgerSegmentsHover : MonoBehaviour, IHideable
{
    public bool IsVisible { get; set; }

    public List<LedgerSegmentsHouse> segmentHouses = new List<LedgerSegmentsHouse>();
    public TextMeshProUGUI segmentSubtitle;
    private class FameGroup
    {
        public FameType Type;
        public float Fame;
        public string DescriptionKey;
    }

    public void Initialize(LedgerSegmentsData data, RectTransform anchorRT)
    {
        IsVisible = true;

        SetData(data);

        RectTransform rectTransform = (RectTransform)transform;
        // The layout is rebuilt now so the tooltip's size matches the new text before its position
        // is worked out.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
        // Placed next to the anchor and moved 4 units to the left.
        Vector2 anchoredPosition = UIHelpers.CalculateTooltipPosition(anchorRT, rectTransform, false) + new Vector2(-4.0f, 0.0f);
        rectTransform.anchoredPosition = anchoredPosition;
    }

    public void SetData(LedgerSegmentsData data)
    {
        // Every slot is reset first, because AddPotions appends to existing text and stale Ids
        // would draw in old potions.
        for(int i = 0; i < segmentHouses.Count; i++)
        {
            segmentHouses[i].Hide();
        }

        List<SegmentSuperior> sortedList = new List<SegmentSuperior>();
        data.GetSortedSuperiorList(sortedList);

        // Only as many houses as there are slots get shown; any extra ranked houses are dropped.
        // The slot number is the rank, counting from 1.
        for(int i = 0; i < sortedList.Count; i++)
        {
            int num = i + 1;
            if(i < segmentHouses.Count)
            {
                segmentHouses[i].Id = sortedList[i].playerIndex;
                // Player index 0 uses the player's own house name; other indices use the localized
                // rival name.
                if(segmentHouses[i].Id == 0)
                {
                    segmentHouses[i].SetTitle(num.ToString(), GameManager.Instance.GetHouseName());
                }
                else
                {
                    segmentHouses[i].SetTitle(num.ToString(), Localize.GetHouseName(segmentHouses[i].Id));
                }
            }
        }

        // Each potion is added to the first slot whose Id matches its owner. Owners without a
        // ranked slot are skipped, since cleared slots hold Id -1.
        for(int i = 0; i < data.potions.Count; i++)
        {
            for(int j = 0; j < segmentHouses.Count; j++)
            {
                if(data.potions[i].ownerIndex == segmentHouses[j].Id)
                {
                    string superior = "";
                    for(int k = 0; k < sortedList.Count; k++)
                    {
                        // A potion gets the Superior sprite tag when any ranked house lists its
                        // id.
                        if(sortedList[k].potionIds.Contains(data.potions[i].id))
                        {
                            superior = "<sprite name=\"Superior\">";
                            break;
                        }
                    }
                    segmentHouses[j].AddPotions("\n<b>" + data.potions[i].title + "</b>" + superior + "\n");

                    string outOfStock = "";
                    // Only the player's potions are checked for stock: a potion with zero units in
                    // the shop cabinets is marked out of stock.
                    if(data.potions[i].ownerIndex == 0 && Inventory.GetNumUnitsInShopCabinets(InventoryUnit.MakeItem(data.potions[i].id, 1, InventoryItemType.Potion)) == 0)
                    {
                        outOfStock = " - " + Localize.GetText("Ledger/Segments/OutOfStock");
                    }

                    segmentHouses[j].AddPotions("<color=#646464>" + data.potions[i].description + "\n");
                    segmentHouses[j].AddPotions(data.potions[i].appeal.ToString() + "% " + Localize.GetText("Ledger/Products/Appeal") + outOfStock + "</color>\n");
                    break;
                }
            }
        }

        var leaderBuffer = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateMarketSegmentLeaders>().GetLeaderBuffer();
        // If several leader entries match the category, the last one sets the subtitle.
        // PlayerIndex -1 means no house leads the segment.
        foreach(var leader in leaderBuffer)
        {
            if(leader.Segment.Category != data.category)
                continue;

            if(leader.PlayerIndex == -1)
            {
                segmentSubtitle.SetText(Localize.GetText("Rivals/NoClearMarketLeader"));
            }
            else
            {
                segmentSubtitle.SetText(Localize.GetText("Rivals/MarketLeader", Localize.GetHouseName(leader.PlayerIndex), data.category.GetLocalizedNameWithIcon(), leader.NumSuperiorPotions));
            }
        }

        // The player's slot is the first free slot among 0 to 2, checked by empty title. If slots
        // 0 and 1 are both filled, slot 2 is used whether or not it already holds a house, so at
        // least three slots must exist.
        if(data.player != null)
        {
            int nextHouse = 2;
            if(segmentHouses[1].GetTitle() == "")
                nextHouse = 1;
            if(segmentHouses[0].GetTitle() == "")
                nextHouse = 0;

            segmentHouses[nextHouse].Id = 0;
            segmentHouses[nextHouse].SetTitle((nextHouse + 1).ToString(), GameManager.Instance.GetHouseName());
            // Only the potions chosen for data.player are listed, each with its appeal rounded to
            // a whole number.
            for(int i = 0; i < data.potions.Count; i++)
            {
                for(int j = 0; j < data.player.potionIds.Count; j++)
                {
                    if(data.potions[i].id == data.player.potionIds[j])
                    {
                        segmentHouses[nextHouse].AddPotions("\n<b>" + data.potions[i].title + "</b>\n");

                        string outOfStock = "";
                        if(data.potions[i].ownerIndex == 0 && Inventory.GetNumUnitsInShopCabinets(InventoryUnit.MakeItem(data.potions[i].id, 1, InventoryItemType.Potion)) == 0)
                        {
                            outOfStock = " - " + Localize.GetText("Ledger/Segments/OutOfStock");
                        }

                        segmentHouses[nextHouse].AddPotions("<color=#646464>" + data.potions[i].description + "\n");
                        segmentHouses[nextHouse].AddPotions(data.potions[i].appeal.ToString("F0") + "% " + Localize.GetText("Ledger/Products/Appeal") + outOfStock + "</color>\n");
                        break;
                    }
                }
            }
        }

        for(int i = 0; i < segmentHouses.Count; i++)
        {
            // Slots with no title and no potions get the localized "nothing" line.
            if(segmentHouses[i].IsEmpty())
            {
                segmentHouses[i].AddPotions("\n" + Localize.GetText("Ledger/Nothing"));
            }

            Sprite sigil = null;
            Color color = Color.white;
            if(segmentHouses[i].Id == 0)
            {
                sigil = GameManager.Instance.GetHouseSigil();
                color = GameManager.Instance.GetHouseColor();
                if(sigil == null)
                {
                    sigil = GameManager.Config.sigils.defaultSprite;
                    color = GameManager.Config.sigils.defaultColor;
                }
            }
            else
            {
                // A rival's sigil is found by a case-insensitive search for each configured rival
                // name inside the slot title. The last match wins, and the color stays white.
                for(int j = 0; j < GameManager.Config.sigils.rivals.Count; j++)
                {
                    if(segmentHouses[i].GetTitle().ToLower().Contains(GameManager.Config.sigils.rivals[j].name.ToLower()))
                    {
                        sigil = GameManager.Config.sigils.rivals[j].sprite;
                    }
                }
            }
            segmentHouses[i].SetSigil(sigil, color);
        }
    }

    /// <summary>
    /// Frees the Addressables instance of the tooltip instead of just deactivating it.
    /// </summary>
    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);
    }
}
