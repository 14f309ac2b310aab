/*
 * Runs the ledger's segments page. GenerateSegments reads every potion entity not marked Removed
 * into row data, groups the rows by category into LedgerSegmentsData, works out each category's
 * superior owners and the player's fallback potions, and then fills the list elements and the
 * leaderboard. Status cells call ShowPopup on hover; the pinned popup's callback calls
 * UpdatePopup, which rebuilds the data no more often than every 5 seconds after the ledger's last
 * update and refreshes only the hovered category.
 */
using System.Collections.Generic;
using Unity;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// Inspector pairing of a potion category with the icon shown for its row.
/// </summary>
[System.Serializable]
public class SegmentSprites
{
    public PotionCategory category;
    public Sprite sprite;
}

public class LedgerSegmentsPanel : MonoBehaviour, ILedgerPanel
{
    public bool Initialized { get; private set; }
    public bool IsVisible => gameObject.activeSelf;
    public LedgerElementManager ElementManager { get; private set; }
    public int PageCount { get; private set; }

    public Transform layoutContent;
    public AssetReference segmentsHoverPrefab;
    public GameObject segmentsElement;
    public List<LedgerSegmentsElement> listElements = new List<LedgerSegmentsElement>();
    public List<SegmentSprites> segmentSprites = new List<SegmentSprites>();
    public List<Sprite> prestigeSprites = new List<Sprite>();
    public List<Sprite> iconsNormal = new List<Sprite>();
    public List<Sprite> iconsHighlight = new List<Sprite>();
    public LeaderboardList leaderboard;
    public ScrollRect scrollRect;
    
    private List<LedgerProductsData> _potionsData = new List<LedgerProductsData>();
    private List<LedgerSegmentsData> _segmentsData = new List<LedgerSegmentsData>();

    /// <summary>
    /// The element manager is set up only on the first call, but the segment data is rebuilt on
    /// every call.
    /// </summary>
    public void Initialize()
    {
        Debug.Log("Initialize ledger: segments");
        if(!Initialized)
        {
            InitializeManager();
            Initialized = true;
        }

        GenerateSegments();
        ChangeManager();
        GameManager.Tutorial.SetBarkGraphicState("TB_14B.1", 1, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_14B.2", 0, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_14B.3", 0, -1, -1);
    }

    public void InitializeManager()
    {
        PageCount = 1;
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount);
    }

    public void ChangeManager()
    {
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    public void UpdateRoutine()
    {
        GenerateSegments();
    }

    /// <summary>
    /// The odd/even flag flips only on filled rows, so backgrounds alternate across visible
    /// categories; any rows beyond the category count are cleared.
    /// </summary>
    public void UpdateElements(bool recreate = true)
    {
        bool odd = true;
        for (int i = 0; i < listElements.Count; i++)
        {
            if (_segmentsData.Count > i)
            {
                listElements[i].Initialize(this, _segmentsData[i], odd);
                odd = !odd;
            }
            else
            {
                listElements[i].Clear();
            }
        }
    }

    public void MoveDirection(int direction)
    {
        // Shifts the scroll position by the direction in normalized units, so a step of 1 covers
        // the whole scroll range.
        scrollRect.verticalNormalizedPosition += direction;
    }

    private void GenerateSegments()
    {
        // The order matters: segment data is grouped from the potion rows that GetPotions has just
        // rebuilt.
        GetPotions();
        GetSegmentsData();
        UpdateElements();

        leaderboard.UpdateText();
    }

    private void GetPotions()
    {
        _potionsData.Clear();

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potionQuery = entityManager.CreateEntityQuery(new EntityQueryDesc[1]
        {
            new EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<Potion>(),
                },
                None = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>(),
                }
            }
        });

        // TempJob memory is freed below, together with the query.
        var entities = potionQuery.ToEntityArray(Allocator.TempJob);
        foreach(var entity in entities)
        {
            LedgerProductsData data = new LedgerProductsData();
            Potion potion = entityManager.GetComponentData<Potion>(entity);
            Database.PotionRecipe recipeItem = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);

            data.id = potion.Id;
            data.ownerIndex = entityManager.GetComponentData<Owner>(entity).PlayerIndex;
            data.bottle = GameManager.UIManager.bottleIconManager.GetBottleSprite(entity);
            data.title = potion.Name.ToString();
            data.department = potion.Category;
            data.priceRange = potion.GetLocalizedPriceRange();
            data.priceSegment = potion.PriceRange;
            data.description = recipeItem.LocalizedName;
            data.grade = potion.Grade;
            data.potency = potion.Potency;
            // Appeal is computed with Entity.Null as the second argument; the same call is used
            // when ranking houses.
            data.appeal = Potion.CalculateTotalAppeal(entity, Entity.Null);
            data.toxicity = potion.Toxicity;
            data.attributes = GameManager.UIManager.ledgerPanel.productsPanel.GetPotionAttributes(entityManager, entity);

            _potionsData.Add(data);
        }

        entities.Dispose();
        potionQuery.Dispose();
    }

    private void GetSegmentsData()
    {
        _segmentsData.Clear();

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Department sizes come from player 0's department buffer.
        DynamicBuffer<Department> playerDepartments = entityManager.GetBuffer<Department>(GameState.GetPlayerEntity(0));

        // Enum values are cast from indices 0 to count-1, which assumes PotionCategory runs
        // contiguously from zero.
        for(int i = 0; i < System.Enum.GetValues(typeof(PotionCategory)).Length; i++)
        {
            PotionCategory category = (PotionCategory)i;
            switch(category)
            {
                case PotionCategory.None:
                case PotionCategory.Exquisites:
                case PotionCategory.HomeSupplies:
                    //Disabled categories: None, Exquisites, HomeSupplies, Novelties
                    continue;
                default:
                    // Novelties is skipped here as well.
                    switch(category)
                    {
                        case PotionCategory.HomeSupplies:
                        case PotionCategory.Novelties:
                            continue;
                    }
                    break;
            }
            
            LedgerSegmentsData data = new LedgerSegmentsData(category);

            for(int j = 0; j < _potionsData.Count; j++)
            {
                if(_potionsData[j].department == category)
                {
                    data.potions.Add(_potionsData[j]);
                }
            }

            // If several sprite entries share the category, the last one wins.
            for (int j = 0; j < segmentSprites.Count; j++)
            {
                if(segmentSprites[j].category == category)
                {
                    data.icon = segmentSprites[j].sprite;
                }
            }

            if(data.icon == null)
                Debug.LogWarning("Sprite not found for found for category " + category);

            int size = 0;
            // A category without a player department uses size 0, so prestigeSprites needs one
            // entry for each size from 0 up.
            int index = Departments.FindDepartmentIndex(category, playerDepartments);
            if(index != -1)
            {
                size = playerDepartments[index].Size;
            }

            data.prestige = prestigeSprites[size];
            data.superior = SuperiorPotions(category);
            bool found = false;
            for(int j = 0; j < data.superior.Count; j ++)
            {
                if(data.superior[j].playerIndex == 0)
                {
                    found = true;
                    break;
                }
            }
            // The player gets a fallback entry only when they own no superior potion in the
            // category.
            if(!found)
            {
                data.player = new SegmentSuperior(0, GetPlayerPotions(category));
            }

            _segmentsData.Add(data);
        }
    }

    /// <summary>
    /// Groups the category's superior potion entities by owner, keeping owners in the order in
    /// which their first potion appears.
    /// </summary>
    private List<SegmentSuperior> SuperiorPotions(PotionCategory category)
    {
        MarketSegment segment = new MarketSegment(category);
        // Freed once the owners have been read.
        NativeList<Entity> marketList = new NativeList<Entity>(Allocator.TempJob);
        segment.GetSuperiorPotions(marketList, Entity.Null);

        List<SegmentSuperior> result = new List<SegmentSuperior>();
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        for(int i = 0; i < marketList.Length; i++)
        {
            Owner owner = entityManager.GetComponentData<Owner>(marketList[i]);
            Potion potion = entityManager.GetComponentData<Potion>(marketList[i]);

            bool found = false;
            for(int j = 0; j < result.Count; j++)
            {
                if(result[j].playerIndex == owner.PlayerIndex)
                {
                    result[j].potionIds.Add(potion.Id);
                    found = true;
                    break;
                }
            }

            if(!found)
            {
                result.Add(new SegmentSuperior(owner.PlayerIndex, potion.Id));
            }
        }
        marketList.Dispose();
        return result;
    }

    /// <summary>
    /// Keeps one potion per recipe description among the player's potions in the category, namely
    /// the one with the highest appeal. For example, two potions of one recipe with appeal 40 and
    /// 55 leave only the 55 one. On equal appeal the first one found stays.
    /// </summary>
    private List<System.Guid> GetPlayerPotions(PotionCategory category)
    {
        List<LedgerProductsData> bestForSegment = new List<LedgerProductsData>();

        for(int i = 0; i < _potionsData.Count; i++)
        {
            if(_potionsData[i].ownerIndex == 0 && _potionsData[i].department == category)
            {
                bool check = false;
                for(int j = 0; j < bestForSegment.Count; j++)
                {
                    if(bestForSegment[j].description == _potionsData[i].description)
                    {
                        if(bestForSegment[j].appeal < _potionsData[i].appeal)
                            bestForSegment[j] = _potionsData[i];
                        check = true;
                    }
                }

                if(!check)
                {
                    bestForSegment.Add(_potionsData[i]);
                }
            }
        }

        List<System.Guid> result = new List<System.Guid>();
        for(int i = 0; i < bestForSegment.Count; i++)
        {
            result.Add(bestForSegment[i].id);
        }

        return result;
    }

    private void SuperiorPotionsPlayer(int playerNumber)
    {
        Entity playerEntity = GameState.GetPlayerEntity(playerNumber);
        MarketSegment segment = new MarketSegment(PotionCategory.Sorcery);
        NativeList<Entity> marketList = new NativeList<Entity>(Allocator.TempJob);
        segment.GetSuperiorPotions(marketList, playerEntity);

    }

    public void ShowPopup(LedgerSegmentsStatus status, LedgerSegmentsData data)
    {
        // The popup manager may return null, and then nothing is set up.
        GameObject popup = GameManager.UIManager.ledgerPanel.popupManager.ShowPopup(segmentsHoverPrefab, (RectTransform)status.transform);
        if(popup != null)
        {
            popup.GetComponentInChildren<LedgerSegmentsHover>().Initialize(data, (RectTransform)status.transform);
            // The callback captures only the category; UpdatePopup looks up fresh data for it on
            // each call.
            popup.GetComponent<PinnablePopup>().UpdateCallback = (PinnablePopup p) =>
            {
                UpdatePopup(p, data.category);
            };
        }
    }

    public void HidePopup()
    {
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
    }

    public void UpdatePopup(PinnablePopup popup, PotionCategory category)
    {
        // Rebuilds are throttled to at most one every 5 seconds after the ledger's last update
        // time.
        if(Time.time < GameManager.UIManager.ledgerPanel.LastUpdateTime + 5.0f) // frequency timer
            return;

        GetPotions();
        GetSegmentsData();
        int index = _segmentsData.FindIndex((LedgerSegmentsData data) =>
        {
            return data.category == category;
        });

        if(index == -1)
            return;

        // Gives up when the category is no longer among the generated segments.
        popup.GetComponent<LedgerSegmentsHover>().SetData(_segmentsData[index]);
    }

    /// <summary>
    /// The index matches the status icon index, 0 to 3, so both sprite lists need four entries.
    /// </summary>
    public Sprite GetIconSprite(int index, bool highlight)
    {
        if(highlight)
        {
            return iconsHighlight[index];
        }
        return iconsNormal[index];
    }
}
