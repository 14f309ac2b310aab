/*
 * Every 31st frame, refreshes the delivery status of each active quest and expires quests whose
 * EndTime has passed. Active and ReturnToNPC quests are read from the Dialogue System's Lua Item
 * table. For ordinary active quests, GetConditions turns the quest fields into a QuestConditions
 * value. UpdateDeliveryStatus then counts matching stock across all warehouse inventory entities
 * and writes ProductInStock and CanDeliver back into the quest. Expired active quests are
 * abandoned and expired ReturnToNPC quests restart their delayed conversation, but at most one
 * such action happens per check; the others are postponed by a tenth of a game hour.
 */
using System;
using System.Collections.Generic;
using static Database;
using static Inventory;
using BovineLabs.Event.Systems;
using PixelCrushers.DialogueSystem;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using Random = Unity.Mathematics.Random;

[UpdateInGroup(typeof(UIUpdateGroup))]
public partial class UpdateQuestsSystem : SystemBase
{
    /// <summary>
    /// Requirements of one quest. GetConditions fills only one kind: ingredient, artifact, product,
    /// credits, or the potion criteria. The rest stay at defaults, where Guid.Empty, zero and None
    /// mean no requirement.
    /// </summary>
    public struct QuestConditions
    {
        public int          Amount;
        public Guid         Ingredient;
        /// <summary>
        /// Process bits that, together with Ingredient, describe the required ingredient unit. They
        /// are read from the IngredientProcessValue quest field.
        /// </summary>
        public BitField32   IngredientProcesses;
        public Guid         ProductId;
        public Guid         ArtifactId;
        public Guid         BaseRecipeId;
        public PotionCategory Category;
        public float           MinGrade;
        public float           MinPotency;
        /// <summary>
        /// Every listed tag must be present on a potion, and an empty array means no tag
        /// requirement. This is only set when GetConditions reaches the potion criteria.
        /// </summary>
        public PotionTag[]     PotionTags;
        public PotionFilterType PotionFilter;
        public int             Credits;
    }

    /// <summary>
    /// Counts frames between checks; OnUpdate does its work only when this reaches 30.
    /// </summary>
    private int             _frameCount = 0;
    public EntityQuery      storageQuery;

    /// <summary>
    /// Running count of matching units per potion entity across all pallets. It is cleared at the
    /// start of each UpdateDeliveryStatus call.
    /// </summary>
    private Dictionary<Entity, int> _matchingProducts = new Dictionary<Entity, int>();
    /// <summary>
    /// Reused buffer for the quest names that GetActiveQuests fills on each check.
    /// </summary>
    private List<string>    _activeQuests = new List<string>();

    protected override void OnCreate()
    {
        // Each entity matched here is a pallet whose InventoryUnit buffer UpdateDeliveryStatus
        // scans.
        storageQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<WarehouseInventory>());
    }

    protected override void OnUpdate()
    {
        // Calls return while the pre-increment count is 0 to 29. The call that sees 30 proceeds
        // and resets the count, so the work runs once every 31 frames.
        if (_frameCount++ < 30) return;
        _frameCount = 0;

        var eventUi = (EventDialogueUI)PixelCrushers.DialogueSystem.DialogueManager.DialogueUI;

        bool isGamePaused = World.GetExistingSystem<GameTimeSystem>().IsPaused;
        float gameTime = GetSingleton<GameTime>().Time;

        // Postponement step for expired quests that can't be handled now: a tenth of
        // secondsPerGameHour.
        float timePerCheck = GameManager.Config.time.secondsPerGameHour * 0.1f;

        // This TempJob array is disposed at the end of this method.
        var pallets = storageQuery.ToEntityArray(Allocator.TempJob);
        GetActiveQuests(_activeQuests);
        // Once one quest has failed or restarted in this check, later expired quests are postponed
        // instead.
        bool questFailedThisCheck = false;
        foreach (string quest in _activeQuests)
        {
            float endTime = DialogueLua.GetQuestField(quest, "EndTime").AsFloat;

            // Quests awaiting turn-in skip the delivery checks; only their deadline is handled.
            if (QuestLog.GetQuestState(quest) == QuestState.ReturnToNPC)
            {
                if (gameTime > endTime)
                {
                    // The deadline moves forward by timePerCheck while a conversation runs, the
                    // event UI is minimized, the game is paused or another quest already acted.
                    // The quest is retried on a later check.
                    if (PixelCrushers.DialogueSystem.DialogueManager.IsConversationActive || eventUi.WasMinimized || isGamePaused || questFailedThisCheck)
                        DialogueLua.SetQuestField(quest, "EndTime", gameTime + timePerCheck);
                    else
                    {
                        GameManager.QuestManager.RestartDelayedQuestConversation(quest);
                        questFailedThisCheck = true;
                    }
                }
                continue;
            }

            // A fresh value per quest, so fields from the previous quest don't carry over.
            var conditions = new QuestConditions();

            GetConditions(quest, ref conditions);
            // Delivery status is refreshed before the expiry test, even for a quest that is about
            // to be abandoned.
            UpdateDeliveryStatus(quest, ref conditions, pallets);

            if (gameTime > endTime)
            {
                if (PixelCrushers.DialogueSystem.DialogueManager.IsConversationActive || eventUi.WasMinimized || isGamePaused || questFailedThisCheck)
                    DialogueLua.SetQuestField(quest, "EndTime", gameTime + timePerCheck);
                else
                {
                    // The deadline passed with nothing blocking, so the quest fails now.
                    QuestLog.SetQuestState(quest, QuestState.Abandoned);
                    questFailedThisCheck = true;
                }

            }
        }

        pallets.Dispose();
    }

    /// <summary>
    /// Rebuilds the list from the keys of the Lua Item table, keeping quests whose state is Active
    /// or ReturnToNPC.
    /// </summary>
    private void GetActiveQuests(List<string> quests)
    {
        quests.Clear();

        var keys = (PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Item") as Language.Lua.LuaTable).Keys;
        foreach (var key in keys)
        {
            var questName = (key as Language.Lua.LuaString)?.Text;
            var questState = QuestLog.GetQuestState(questName);
            if (questState == QuestState.Active || questState == QuestState.ReturnToNPC)
            {
                quests.Add(questName);
            }
        }
    }

    /// <summary>
    /// Counts how much of the required thing the player holds and stores it in ProductInStock.
    /// CanDeliver is set when that count is positive and at least Amount. The first requirement
    /// that is set decides what is counted: artifact, then product crates, then credits, otherwise
    /// a scan of pallet units for the ingredient or for matching potions. For example, Amount 5
    /// with 7 in stock gives CanDeliver true, and Amount 0 with 0 in stock gives false.
    /// </summary>
    public void UpdateDeliveryStatus(string quest, ref QuestConditions conditions, NativeArray<Entity> pallets)
    {
        // Loan payments use Amount as the credits owed, so the credits branch below applies unless
        // an artifact or product is also required.
        if (GameManager.QuestManager.GetRequestItemType(quest) == RequestItemType.LoanPayment)
        {
            conditions.Credits = DialogueLua.GetQuestField(quest, "Amount").AsInt;
        }
        _matchingProducts.Clear();
        int maxMatching = 0;
        int product = 0;
        if (conditions.ArtifactId != Guid.Empty)
        {
            product = Artifacts.GetNumAvailable(conditions.ArtifactId);
        }
        else if (conditions.ProductId != Guid.Empty)
        {
            // The product is counted as crates across the pallets.
            var item = InventoryUnit.MakeItem(conditions.ProductId, 1, InventoryItemType.Potion);
            item.IsCrate =  true;
            product = Inventory.GetNumUnitsInInventories(item, pallets);
        }
        else if (conditions.Credits > 0)
        {
            var gameState = GameManager.Instance.GetGameState();
            product = gameState.Credits;
        }
        else
        {
            var counter = 0;
            var ingredient = InventoryUnit.MakeIngredient(conditions.Ingredient, conditions.IngredientProcesses);
            foreach (var palletEntity in pallets)
            {
                var pallet = GetBuffer<InventoryUnit>(palletEntity);
                foreach (var unit in pallet)
                {
                    // With an ingredient requirement, only units equal to the one built from
                    // Ingredient and IngredientProcesses count. Otherwise each unit is tested as a
                    // potion.
                    if (conditions.Ingredient != Guid.Empty)
                    {
                        if (!unit.Equals(ingredient))
                            continue;

                        product += unit.StackCount;
                    }
                    else
                    {
                        if (unit.Type != InventoryUnitType.Item)
                            continue;

                        // The unit's item entity from the database holds the Potion data and tags,
                        // and items without Potion are skipped.
                        var entity = Inventory.Database.GetUnit(unit.ItemId).entity;
                        if (!HasComponent<Potion>(entity))
                            continue;

                        bool tagMatch = true;
                        // Every required tag must appear in the potion's attribute buffer, so one
                        // missing tag rejects the unit.
                        if (conditions.PotionTags.Length > 0)
                        {
                            var tags = GetBuffer<PotionAttribute>(entity);
                            foreach (var tag in conditions.PotionTags)
                            {
                                bool found = false;
                                foreach (var potionTag in tags)
                                {
                                    if (potionTag.Tag != tag)
                                        continue;

                                    found = true;
                                    break;
                                }
                                if (!found)
                                {
                                    tagMatch = false;
                                    break;
                                }
                            }
                        }

                        if (!tagMatch)
                            continue;
                        if (conditions.PotionFilter != PotionFilterType.None && !QuestPotionFilters.CheckFilter(conditions.PotionFilter, entity))
                            continue;
                        // counter starts from this entity's previous total, or 0 if it has none
                        // yet.
                        _matchingProducts.TryGetValue(entity, out counter);
                        var potion = GetComponent<Potion>(entity);

                        bool recipeMatch = true;
                        bool potencyMatch = true;
                        // A base recipe takes precedence over a category, and grade takes
                        // precedence over potency. Criteria that aren't set leave the match true.
                        if (conditions.BaseRecipeId != Guid.Empty)
                        {
                            recipeMatch = potion.BaseRecipeId == conditions.BaseRecipeId;
                        }
                        else if (conditions.Category != PotionCategory.None)
                        {
                            recipeMatch = potion.Category == conditions.Category;
                        }

                        if (conditions.MinGrade > 0f)
                        {
                            potencyMatch = potion.Grade >= conditions.MinGrade;
                        }
                        else if (conditions.MinPotency > 0f)
                        {
                            potencyMatch = potion.Potency >= conditions.MinPotency;
                        }

                        if (recipeMatch && potencyMatch)
                        {
                            counter += unit.StackCount;
                            product += unit.StackCount;
                        }

                        // The total is stored even when this unit didn't match, which keeps the
                        // entity's previous total.
                        _matchingProducts[entity] = counter;
                        maxMatching = Mathf.Max(maxMatching, counter);
                    }
                }
            }

        }

        DialogueLua.SetQuestField(quest, "ProductInStock", product);
        DialogueLua.SetQuestField(quest, "CanDeliver", product > 0 && product >= conditions.Amount);
    }

    /// <summary>
    /// Reads the quest's requirement fields in a fixed priority and returns after the first kind
    /// found: ingredient, artifact, product id, then credits. Only when none of these is set are
    /// the potion criteria read, and those can combine.
    /// </summary>
    public void GetConditions(string quest, ref QuestConditions conditions)
    {
        conditions.Amount = DialogueLua.GetQuestField(quest, "Amount").AsInt;

        var ingredientName = DialogueLua.GetQuestField(quest, "Ingredient").AsString;
        if (!string.IsNullOrEmpty(ingredientName))
        {
            var ingredient = Database.GetIngredient(ingredientName);
            conditions.Ingredient = ingredient.Id;
            // The integer field is reinterpreted as the process bit pattern.
            conditions.IngredientProcesses.Value = (uint)DialogueLua.GetQuestField(quest, "IngredientProcessValue").AsInt;
            return;
        }

        var artifactName = DialogueLua.GetQuestField(quest, "Artifact").AsString;
        if (!string.IsNullOrEmpty(artifactName))
        {
            artifactName = DialogueLua.GetQuestField(quest, "Artifact").AsString;
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var entity = EntityPrefabManager.GetPrefab(artifactName);
            // The artifact is found by prefab name, and its EntityPrefab Id becomes the required
            // artifact.
            conditions.ArtifactId = entityManager.GetComponentData<EntityPrefab>(entity).Id;
            return;
        }
        var idString = DialogueLua.GetQuestField(quest, "ProductId").AsString;
        if (!string.IsNullOrEmpty(idString))
        {
            idString        = DialogueLua.GetQuestField(quest, "ProductId").AsString;
            // new Guid throws if ProductId is not a valid GUID string.
            conditions.ProductId  = new Guid(idString);
            return;
        }

        if (DialogueLua.GetQuestField(quest, "Credits").AsInt > 0)
        {
            conditions.Credits = DialogueLua.GetQuestField(quest, "Credits").AsInt;
            return;
        }

        conditions.BaseRecipeId = Guid.Empty;
        var recipeType = DialogueLua.GetQuestField(quest, "PotionRecipe").AsString;
        if (!string.IsNullOrEmpty(recipeType))
        {
            conditions.BaseRecipeId = new Guid(recipeType);
        }

        conditions.Category = PotionCategory.None;
        var categoryType = DialogueLua.GetQuestField(quest, "PotionCategory").AsString;
        if (!string.IsNullOrEmpty(categoryType))
        {
            // Enum.Parse is case-insensitive here and throws on an unknown category, unlike the
            // tag and filter parsing below.
            conditions.Category = (PotionCategory)Enum.Parse(typeof(PotionCategory), categoryType, true);
        }

        conditions.MinGrade = DialogueLua.GetQuestField(quest, "Grade").AsFloat;
        conditions.MinPotency = DialogueLua.GetQuestField(quest, "Potency").AsFloat;
        
        var tags = new List<PotionTag>();
        var tagString = DialogueLua.GetQuestField(quest, "PotionTag").AsString;
        if (!string.IsNullOrEmpty(tagString))
        {
            // Tags may be separated by commas or spaces, and unknown tag names are dropped without
            // a log.
            var split = tagString.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in split)
            {
                if (Enum.TryParse(s, true, out PotionTag tag))
                {
                    tags.Add(tag);
                }
            }
        }
        conditions.PotionTags = tags.ToArray();

        var filterString = DialogueLua.GetQuestField(quest, "PotionFilter").AsString;
        // On a failed parse, TryParse leaves the filter at the enum's default value and an error
        // is logged.
        if (!string.IsNullOrEmpty(filterString) && !Enum.TryParse(filterString, true, out conditions.PotionFilter))
        {
            Debug.LogError("Potion filter type not found: " + filterString);
        }
    }
}
