/*
 * Lets the player choose potions from warehouse stock to deliver for a quest. Show reads the
 * quest's filter fields, scans every warehouse pallet for potion stacks that pass them, totals the
 * count per unit and opens a selection panel. The panel's callback removes the chosen potions from
 * the pallets, records them in the ledger and hands them to the quest manager. Show allocates
 * persistent native containers that Hide disposes, so each Show needs exactly one Hide.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;

public class QuestDeliveryPicker
{
    public RectTransform    layout;
    public float            heightMinusLayout;
    public GameObject       buttonPrefab;
    
    private string                          _quest;
    private int                             _amount;
    private NativeArray<Entity>             _pallets;
    private NativeHashMap<InventoryUnit, int> _options;
    private VIPPotionSelectionPanel         _panel;
    /// <summary>
    /// Records whether the modal canvas was already active, so Hide only undoes the dimming and the
    /// save lock when Show applied them.
    /// </summary>
    private bool                            _modalDimmerActive;
    public bool ForcePick { get; set; }
    
    public void Show(string quest)
    {
        Debug.Log("*** PICKER SHOW " + quest);
        
        _quest = quest;
        
        // Scan inventory (all pallets).
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = entityManager.CreateEntityQuery(ComponentType.ReadOnly<Inventory.WarehouseInventory>());
        // Kept until Hide, because OnPotionsSelected removes items from these same pallets.
        _pallets = query.ToEntityArray(Allocator.Persistent);
        query.Dispose();

        _amount = DialogueLua.GetQuestField(quest, "Amount").AsInt;

        // Check filters.
        Guid filterItemId = Guid.Empty;
        string potionId = DialogueLua.GetQuestField(quest, "ProductId").AsString;
        if (!string.IsNullOrEmpty(potionId)) {
            // new Guid throws on a malformed string; an empty field leaves this filter off.
            filterItemId = new Guid(potionId);
        }
        
        // Check recipe ID.
        Guid recipeId = Guid.Empty;
        string potionRecipe = DialogueLua.GetQuestField(quest, "PotionRecipe").AsString;
        if (!string.IsNullOrEmpty(potionRecipe)) {
            recipeId = new Guid(potionRecipe);
        }

        // Check potion quality.
        PotionCategory potionCategory = PotionCategory.None;
        string category = DialogueLua.GetQuestField(quest, "PotionCategory").AsString;
        if (!string.IsNullOrEmpty(category)) {
            // Parsed case-insensitively; unlike the tags below, an unknown name throws.
            potionCategory = (PotionCategory) Enum.Parse(typeof(PotionCategory), category, true);
        }
        
        // Check grade.
        float grade = DialogueLua.GetQuestField(quest, "Grade").AsFloat;
        float potency = DialogueLua.GetQuestField(quest, "Potency").AsFloat;

        // Check tags.
        var potionTags = new List<PotionTag>();
        string tags = DialogueLua.GetQuestField(quest, "PotionTag").AsString;
        if (!string.IsNullOrEmpty(tags)) {
            // We use comma separated, but also accept space.
            string[] split = tags.Split(new [] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string str in split) {
                if (Enum.TryParse(str, true, out PotionTag tag)) {
                    potionTags.Add(tag);
                }
            }
        }
        
        // Check custom filters.
        PotionFilterType filterType = PotionFilterType.None;
        string potionFilter = DialogueLua.GetQuestField(quest, "PotionFilter").AsString;
        if (!string.IsNullOrEmpty(potionFilter)) {
            // When parsing fails, filterType is left at the enum's default value.
            Enum.TryParse(potionFilter, true, out filterType);
        }
        
        // Figure out what pallets contains those potions.
        _options = new NativeHashMap<InventoryUnit, int>(256, Allocator.Persistent);
        foreach (Entity palletEntity in _pallets) {
            var buffer = entityManager.GetBuffer<InventoryUnit>(palletEntity);
            foreach (InventoryUnit unit in buffer) {
                // Must be a potion.
                if (unit.Type != InventoryUnitType.Item) {
                    continue;
                }
                // Skips anything whose database entity has no Potion component, so the later
                // GetComponentData call always finds one.
                if (!entityManager.HasComponent<Potion>(Inventory.Database.GetUnit(unit.ItemId).entity)) {
                    continue;
                }

                // Must be in the right category (if request item id contains no category).
                if (filterItemId != Guid.Empty && unit.ItemId != filterItemId) {
                    continue;
                }

                // Check recipe and quality filter.
                Potion potion = entityManager.GetComponentData<Potion>(Inventory.Database.GetUnit(unit.ItemId).entity);
                bool tagsOk = true;

                // Check tags.
                if (potionTags.Count > 0) {
                    var tags2 = entityManager.GetBuffer<PotionAttribute>(Inventory.Database.GetUnit(unit.ItemId).entity);
                    foreach (PotionTag tag in potionTags) {
                        bool ok = false;
                        foreach (PotionAttribute tag2 in tags2) {
                            if (tag2.Tag == tag) {
                                ok = true;
                                break;
                            }
                        }

                        if (!ok) {
                            tagsOk = false;
                            break;
                        }
                    }
                }

                if (!tagsOk) {
                    continue;
                }
                
                // Check filter.
                bool filterOk = false;
                
                // Custom filter type.
                if (filterType != PotionFilterType.None) {
                    filterOk = QuestPotionFilters.CheckFilter(filterType, Inventory.Database.GetUnit(unit.ItemId).entity);
                }
                
                // Basic filter.
                else {
                    bool recipeOk = true;
                    bool gradeOk = true;
                        
                    // Recipe.
                    if (recipeId != Guid.Empty) {
                        recipeOk = potion.BaseRecipeId == recipeId;
                    }
                    else if (potionCategory != PotionCategory.None) {
                        recipeOk = potion.Category == potionCategory;
                    }

                    // Grade.
                    if (grade > 0) {
                        gradeOk = potion.Grade >= grade;
                    }
                    else if (potency > 0) {
                        gradeOk = potion.Potency >= potency;
                    }

                    filterOk = recipeOk && gradeOk;
                }

                if (filterOk) {
                    // Add option.
                    if (_options.ContainsKey(unit))
                    {
                        _options[unit] += unit.StackCount;
                    }
                    else
                    {
                        _options.Add(unit, unit.StackCount);
                    }
                }
            }
        }
        
        // Convert to list and adjust count with number available.
        var potions = new List<InventoryUnit>();
        foreach (KeyValue<InventoryUnit, int> option in _options) {
            InventoryUnit unit = option.Key;
            // The list entries carry the summed total as StackCount rather than any single
            // pallet's count.
            unit.StackCount = option.Value;
            potions.Add(unit);
        }

        _modalDimmerActive = GameManager.UIManager.modalDialogCanvas.gameObject.activeSelf;
        if (!_modalDimmerActive) {
            GameManager.UIManager.ShowModalDimmer(true);
            GameManager.SaveManager.EnableSaveLoad = false;
        }

        // Loaded synchronously and parented to the modal canvas. Initialize gets the list, the
        // required Amount, ForcePick and the selection callback.
        _panel = Addressables.InstantiateAsync("UI/VIPPotionSelectionPanel").WaitForCompletion().GetComponent<VIPPotionSelectionPanel>();
        _panel.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        _panel.Show();
        _panel.Initialize(potions, _amount, ForcePick, OnPotionsSelected);
    }
    
    /// <summary>
    /// Must follow a Show: it disposes the containers Show allocated and releases the panel Show
    /// created.
    /// </summary>
    public void Hide()
    {
        Debug.Log("*** PICKER HIDE");
        _pallets.Dispose();
        _options.Dispose();

        Addressables.ReleaseInstance(_panel.gameObject);

        if (!_modalDimmerActive) {
            GameManager.UIManager.ShowModalDimmer(false);
            GameManager.SaveManager.EnableSaveLoad = true;
        }
    }

    private void OnPotionsSelected(List<InventoryUnit> potions)
    {
        // Player closed without choosing anything.
        if (potions == null) {
            Hide();
            return;
        }
        
        // Scan and remove potions from inventory.
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        foreach (InventoryUnit unit in potions) {
            // Each chosen stack is taken pallet by pallet in query order, subtracting what
            // RemoveItems returns until the count is covered. Example: choosing 5, with 3 on the
            // first pallet and 4 on the second, removes 3 then 2.
            int toRemove = unit.StackCount;
            foreach (Entity palletEntity in _pallets) {
                toRemove -= Inventory.RemoveItems(palletEntity, unit, toRemove);
                if (toRemove <= 0) {
                    break;
                }
            }

            // Send to book keeping.
            Ledger.CreateTransaction(new Ledger.TransactionEvent {
                Category = Ledger.TransactionCategory.Items,
                Type = Ledger.TransactionType.ItemsUsed,
                ItemType = InventoryUnitType.Item,
                DatabaseId = unit.ItemId,
                Amount = unit.StackCount,
            });
        }

        // Remove quest item.
        // Complete quest.
        GameManager.QuestManager.DeliverQuestItems(_quest, potions);
        
        // Hide runs last because it disposes _pallets, which the removal loop above needs.
        Hide();
    }
}
