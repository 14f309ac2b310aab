/*
 * Bridges the Dialogue System's Lua quest tables with the game's ECS world and UI. It starts
 * quests by calling per-quest Lua init functions, turns deliveries of potions, ingredients,
 * artifacts and loan payments into Lua finish calls, and reacts to quest state changes by adding
 * or removing letter icons and reminders. CurrentQuest and CurrentEvent are mirrored into the Lua
 * Variable table so scripts can read them, and each entry point that runs a quest script sets them
 * first. Expired quests pause the game and block saving until a deadline popup calls back into
 * OnDeadlinePopupClicked or OnLoanPaymentDeadlinePopupClicked. After a save loads, OnAfterLoad
 * reruns reload scripts and rebuilds icons and reminders from quest states and ECS event data, and
 * two text expanders fill {placeholders} from Lua tables and localization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DG.Tweening;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using Random = System.Random;
using Unity.Entities;
using Language.Lua;

public class QuestManager : MonoBehaviour, ISaveDataOwner
{
    /// <summary>
    /// Scene references. Letter and newspaper icons are parented under letterIconContainer. Quest,
    /// delayed-event and event reminders, plus reminderDivider, live under reminderContainer.
    /// ShowDeadlinePopup picks one of the two deadline prefabs depending on whether the expired
    /// quest is a loan payment.
    /// </summary>
    public RectTransform letterIconContainer;
    public GameObject letterIconPrefab;
    public GameObject newspaperIconPrefab;
    public RectTransform reminderContainer;
    public GameObject reminderDivider;
    public GameObject deadlineChoicePrefab;
    public GameObject loanDeadlineChoicePrefab;

    /// <summary>
    /// Backing fields for CurrentQuest and CurrentEvent; assign through the properties so the Lua
    /// Variable table stays in step with them.
    /// </summary>
    private string _currentQuest = null;
    private string _currentEvent = null;
    /// <summary>
    /// Last world hour seen by Update. It starts at 0, so a first frame that is still at hour 0
    /// does not count as an hour change.
    /// </summary>
    private int _currentHour;

    /// <summary>
    /// Unread generic letters; written to and read from SaveData.UnreadMessages and turned back
    /// into icons by OnAfterLoad.
    /// </summary>
    public List<NotificationDialogue.Letter> GenericLetters;
    
    public string CurrentQuest {
        get => _currentQuest;
        set {
            _currentQuest = value;
            // Set a script variable so quest-specific Lua functions can use this without requiring the quest as a parameter
            // We could probably just use a variable in the dialogue database, but this way it doesn't get saved
            ((LuaTable)PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Variable")).SetNameValue("QuestName", new LuaString(_currentQuest));
        }
    }

    /// <summary>
    /// Same mirroring as CurrentQuest, stored under Variable.EventName; CallEventScript sets it
    /// only for the duration of one script call.
    /// </summary>
    public string CurrentEvent {
        get => _currentEvent;
        set {
            _currentEvent = value;
            ((LuaTable)PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Variable")).SetNameValue("EventName", new LuaString(_currentEvent));
        }
    }
    
    /// <summary>
    /// Delayed event being handled. RestartDelayedEventConversation sets it, and
    /// DelayEventConversation reads its Event entity and TriggerIndex, so the former has to run
    /// first; OnAfterLoad resets it to default.
    /// </summary>
    public DelayedEventConversation DelayedEvent { get; set; }

    /// <summary>
    /// Startup coroutine. It hooks quest state changes and the save/load callbacks, seeds the
    /// faction variables, then runs every TextAsset labelled LuaScript through the Lua interpreter
    /// as each one arrives. The load handle is released once the yield finishes and every script
    /// has run.
    /// </summary>
    public IEnumerator Initialize()
    {
        var dsEvents = DialogueManager.Instance.GetComponent<DialogueSystemEvents>();
        if (dsEvents != null) dsEvents.questEvents.onQuestStateChange.AddListener(OnQuestStateChanged);
        
        GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
        GameManager.SaveManager.AddSaveDataOwner(this);
        EnsureFactionVariables();
        
        AsyncOperationHandle<IList<TextAsset>> scriptOp = Addressables.LoadAssetsAsync<TextAsset>("LuaScript", obj =>
        {
            PixelCrushers.DialogueSystem.Lua.Run(obj.text);
        });
        yield return scriptOp;
        Debug.Log($"Loaded Lua scripts");
        Addressables.Release(scriptOp);
    }

    /// <summary>
    /// Starts a new quest: publishes it as CurrentQuest, runs its Lua init function, fills the
    /// ingredient process bits and opens its start conversation.
    /// </summary>
    public void InitializeQuest(string questName)
    {
        CurrentQuest = questName;
        CurrentEvent = null;
        
        // Table-index form of the quest name; used here only to build the default init function
        // name.
        var questId = DialogueLua.StringToTableIndex(questName);
        
        // The function name comes from the quest's InitFunction field; when that is empty it
        // defaults to the table-index name plus _Init.
        string initScriptName = DialogueLua.GetQuestField(questName, "InitFunction").AsString;
        if (String.IsNullOrEmpty(initScriptName))
        {
            initScriptName = $"{questId}_Init";
        }
        
        // Looked up among Lua globals; nil or any value that is not a function gives null.
        var initScript = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(initScriptName) as LuaFunction;
        if (initScript != null)
        {
            try
            {
                // Called with a null argument. The script reads the quest through
                // Variable.QuestName, which is why CurrentQuest must be assigned before this call.
                initScript.Invoke(null);
            }
            catch (Exception e)
            {
                // A throwing init script is only logged; the quest still continues to ingredient
                // setup and its start conversation.
                Debug.LogError($"Error in quest {questName} start script {initScriptName}: {e}");
            }
        }
        else
        {
            // With no init function, the method returns before any conversation starts, and
            // CurrentQuest is cleared so later Lua calls do not see it.
            Debug.LogError($"Quest init script {initScriptName} not found");
            CurrentQuest = null;
            return;
        }

        // Runs after the init script, so any quest fields that script writes are visible to the
        // ingredient setup.
        InitIngredientProcesses(questName);

        StartQuestConversation(questName);
    }

    /// <summary>
    /// Turns a quest's IngredientProcesses text into a process bitmask. It stores the result as
    /// IngredientProcessValue on the quest's Item table entry, where GetRequestIngredient,
    /// GetShortDescription and ExpandDialogueVariables read it back. Quests without an Ingredient
    /// field are left untouched.
    /// </summary>
    private void InitIngredientProcesses(string quest)
    {
        var itemId = DialogueLua.GetQuestField(quest, "Ingredient").AsString;
        if (!String.IsNullOrEmpty(itemId))
        {
            var ingredient = Database.GetIngredient(itemId);
            var questId = DialogueLua.StringToTableIndex(quest);
            // The quest's entry in the Item table, keyed by its table-index form; the numeric
            // field is set directly on that table.
            var item = ((LuaTable)PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Item")).GetValue(questId) as LuaTable;
            
            var bits = new BitField32();
            var processString = DialogueLua.GetQuestField(quest, "IngredientProcesses").AsString;
            // Ingredient.ParseProcesses produces the raw bits for this ingredient; the BitField32
            // only carries that value into a LuaNumber.
            bits.Value = Ingredient.ParseProcesses(ingredient, processString);
            item.SetNameValue("IngredientProcessValue", new LuaNumber(bits.Value));
        }
    }

    /// <summary>
    /// Clones a template quest's Item table entry into a fresh entry and returns the new key, or
    /// null when the template key has no table. The clone is flagged IsTemplate = false, records
    /// the template key in BaseQuest, and gets its own Name. Example: for template key X, if X_0
    /// and X_1 already exist, the loop settles on X_2.
    /// </summary>
    public string InstantiateTemplateQuest(string quest)
    {
        var itemTable = PixelCrushers.DialogueSystem.Lua.Run("return Item").AsTable;
        var baseQuestTableId = DialogueLua.StringToTableIndex(quest);
        var baseQuestTable = itemTable.luaTable.GetValue(baseQuestTableId) as LuaTable;
        if (baseQuestTable == null)
        {
            return null;
        }

        LuaTable questTable = new LuaTable(); 
        
        // Copy the template quest's values into a new quest table
        foreach (KeyValuePair<LuaValue, LuaValue> kvp in baseQuestTable.KeyValuePairs)
        {
            // Keys and values go through CopyValue, so only strings, numbers and booleans carry
            // over; a nested table or function value becomes nil in the clone.
            questTable.SetKeyValue(CopyValue(kvp.Key), CopyValue(kvp.Value));
        }
        
        questTable.SetNameValue("IsTemplate", LuaBoolean.False);
        questTable.SetNameValue("BaseQuest", new LuaString(baseQuestTableId));
        
        // Find unused quest name
        int numTries = 0;
        string questTableId = null;
        while (true)
        {
            // Suffixes are tried from 0 upward and the first key whose lookup returns LuaNil.Nil
            // is taken, so a gap in the numbering is filled before higher numbers.
            questTableId = $"{baseQuestTableId}_{numTries}";
            if (itemTable.luaTable.GetValue(questTableId) == LuaNil.Nil)
            {
                break;
            }
            numTries++;
        }
        
        questTable.SetNameValue("Name", new LuaString(questTableId));
        itemTable.luaTable.SetNameValue(questTableId, questTable);
        
        // Runs after the clone is stored, because InitIngredientProcesses looks the quest up in
        // the Item table by its new key.
        InitIngredientProcesses(questTableId);
        
        return questTableId;
    }

    /// <summary>
    /// Copies one Lua value by converting it to a CLR object. Strings become new LuaStrings,
    /// double, float or int become LuaNumbers, and bools map to LuaBoolean; any other type, tables
    /// included, yields LuaNil.Nil.
    /// </summary>
    private LuaValue CopyValue(LuaValue other)
    {
        LuaValue result = LuaNil.Nil;
        var obj = other.LuaValueToObject();
        if (obj is string s)
        {
            result = new LuaString(String.Copy(s));
        }
        else if (obj is double || obj is float || obj is int)
        {
            result = new LuaNumber(Convert.ToDouble(obj));
        }
        else if (obj is bool b)
        {
            result = LuaBoolean.From(b);
        }
        return result;
    }

    // Sometimes an NPC needs to ask the player for a quest delivery again even though the player hasn't
    // started a new quest.
    public void ShowQuestDialogue(string questName, bool noScripts = false)
    {
        // The reminder flag is set on the shared dialogue UI before the conversation below starts,
        // so it applies to that conversation.
        if (noScripts)
        {
            // Don't invoke Lua scripts for quests delivered via retrieval
            ((EventDialogueUI)DialogueManager.DialogueUI).IsReminderDialogue = true;
        }
        // Set CurrentQuest here because we're using CH_*_Request instead of StartFunction
        CurrentQuest = questName;
        // Clears any event name left in Variable.EventName, so the conversation sees only the
        // quest.
        CurrentEvent = null;
        
        // The conversation title comes from the StartConversation field, or else the raw quest
        // name plus /Start; StartQuestConversation follows the same rule.
        var startConversation = DialogueLua.GetQuestField(questName, "StartConversation").AsString;
        if (String.IsNullOrEmpty(startConversation))
        {
            startConversation = $"{questName}/Start";
        }
        DialogueManager.StartConversation(startConversation);
    }

    /// <summary>
    /// Creates a picker for the quest and shows it at once. forcePick is handed over before Show so
    /// it applies to this display, and the picker is returned to the caller.
    /// </summary>
    public QuestDeliveryPicker ShowDeliveryPicker(string questName, bool forcePick = false)
    {
        var picker = new QuestDeliveryPicker() { ForcePick = forcePick };
        picker.Show(questName);
        return picker;
    }

    /// <summary>
    /// Classifies a quest by which request field is filled, checked in a fixed order: Ingredient,
    /// Artifact, ArtifactFinish, then the LoanPayment flag, with Potion as the fallback. A quest
    /// that sets several fields takes the first match; for example, one with both Ingredient and
    /// Artifact counts as Ingredient.
    /// </summary>
    public RequestItemType GetRequestItemType(string questName)
    {
        var questId = DialogueLua.StringToTableIndex(questName);
        if (!String.IsNullOrEmpty(DialogueLua.GetQuestField(questId, "Ingredient").AsString))
        {
            return RequestItemType.Ingredient;
        }

        if (!String.IsNullOrEmpty(DialogueLua.GetQuestField(questId, "Artifact").AsString))
        {
            return RequestItemType.Artifact;
        }

        if (!String.IsNullOrEmpty(DialogueLua.GetQuestField(questId, "ArtifactFinish").AsString))
        {
            return RequestItemType.ArtifactFinish;
        }
        
        if (DialogueLua.GetQuestField(questId, "LoanPayment").AsBool)
        {
            return RequestItemType.LoanPayment;
        }

        return RequestItemType.Potion;
    }

    /// <summary>
    /// Builds the ingredient the quest asks for by combining the ingredient's database id with the
    /// process bits stored by InitIngredientProcesses. No amount is assigned here, so callers read
    /// Amount separately.
    /// </summary>
    public InventoryUnit GetRequestIngredient(string questName)
    {
        var questId = DialogueLua.StringToTableIndex(questName);
        var invItem = new InventoryUnit() { Type = InventoryUnitType.Ingredient };
        string itemId = DialogueLua.GetQuestField(questId, "Ingredient").AsString;
        invItem.ItemId = Database.GetIngredient(itemId).Id;
        // The Lua number is read as an int and reinterpreted as uint, matching how
        // InitIngredientProcesses stored the bits.
        invItem.Processes.Value = (uint) DialogueLua.GetQuestField(questId, "IngredientProcessValue").AsInt;
        return invItem;
    }

    /// <summary>
    /// Completes a delivery according to GetRequestItemType. Potions open the delivery picker,
    /// which takes over the rest of the flow, and forcePick is used only there. Every other type is
    /// resolved at once and ends in DeliverQuestItems or, for loan payments, in ledger and bank
    /// updates.
    /// </summary>
    public void HandleQuestDelivery(string questName, bool forcePick = false)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        var type = GetRequestItemType(questName);
        // Non-potion deliveries finish here, so the dimmer, time-control and save locks that
        // ShowDeadlinePopup sets are released now; for potions they stay in place while the picker
        // is open.
        if (type != RequestItemType.Potion)
        {
            GameManager.UIManager.ShowModalDimmer(false);
            GameManager.UIManager.BlockTimeControl = false;
            GameManager.SaveManager.EnableSaveLoad = true;
        }

        if (type == RequestItemType.LoanPayment)
        {
            // Loan payment: Amount is recorded as a negative credit change under Loans and shown
            // as a daily-payment notification. The LoanPaymentsMissed counter that Update checks
            // is reset to 0, and returning Banker/LoanWarning to unassigned lets Update raise that
            // warning again later.
            int amount = DialogueLua.GetQuestField(questName, "Amount").AsInt;
            Ledger.CreateTransaction(new Ledger.TransactionEvent()
            {
                Type = Ledger.TransactionType.Loans,
                Amount = 1,
                Credits = -amount,
            });
            GameEvent.Create(new NotificationEvent {
                TextKey = new FixedString128("Ledger/LoanPaidDaily"),
                Value1 = amount,
            });
            
            GameManager.UIManager.bankModule.DailyInstallmentsPaid();
            DialogueLua.SetVariable("LoanPaymentsMissed", 0);

            QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
        }
        else if (type == RequestItemType.ArtifactFinish)
        {
            // ArtifactFinish passes an empty item list to DeliverQuestItems, which marks Delivered
            // for non-potion quests. It then removes EndgameRequestCompleted from every entity
            // that has it and disposes the query right after.
            DeliverQuestItems(questName, new List<InventoryUnit>());
            
            // Mark as complete
            var query = manager.CreateEntityQuery(typeof(EndgameRequestCompleted));
            manager.RemoveComponent(query, typeof(EndgameRequestCompleted));
            query.Dispose();
        }
        else if(type == RequestItemType.Potion)
        {
            ShowDeliveryPicker(questName, forcePick);
        }
        else if (type == RequestItemType.Artifact)
        {
            // Artifact: the Artifact field names an entity prefab, and that prefab's EntityPrefab
            // id is used to remove Amount copies from the artifact inventory before the finish
            // script runs.
            var itemName = DialogueLua.GetQuestField(questName, "Artifact").AsString;
            Entity prefabEntity = EntityPrefabManager.GetPrefab(itemName);
            int amount = (int) DialogueLua.GetQuestField(questName, "Amount").AsInt;
            Artifacts.RemoveFromInventory(manager.GetComponentData<EntityPrefab>(prefabEntity).Id, amount);
            
            DeliverQuestItems(questName, new List<InventoryUnit>());
        }
        else if (type == RequestItemType.Ingredient)
        {
            // Ingredient: removes up to Amount matching units across the storage entities from
            // UpdateQuestsSystem.storageQuery, subtracting what each RemoveItems call reports.
            // Example: with Amount 5, if the first storage gives up 3 and the second 2, the loop
            // stops with remaining at 0.
            int amount = (int)DialogueLua.GetQuestField(questName, "Amount").AsInt;
            var invItem = GetRequestIngredient(questName);
            var invArray = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateQuestsSystem>().storageQuery.ToEntityArray(Allocator.Temp);
            var remaining = amount;
            foreach (Entity entity in invArray)
            {
                remaining -= Inventory.RemoveItems(entity, invItem, remaining);
                if (remaining <= 0) break;
            }

            // Logs the quest's Amount as ingredients used, under the processed item's database id.
            Ledger.CreateTransaction(new Ledger.TransactionEvent()
            {
                Category = Ledger.TransactionCategory.Items,
                Type = Ledger.TransactionType.ItemsUsed,
                ItemType = InventoryUnitType.Ingredient,
                DatabaseId = invItem.ItemId,
                Amount = amount,
            });
            
            // Finishes through DeliverQuestItems with an empty list, like the other non-potion
            // types.
            GameManager.QuestManager.DeliverQuestItems(questName, new List<InventoryUnit>());
        }
    }

    /// <summary>
    /// Packs a delivery into a Lua result table and passes it to the quest's finish function
    /// through CallFinishScript. The table holds Quest and Delivered, plus Product, RecipeName,
    /// PotionCategory and Potency for potion quests that have items. It also holds a Products list
    /// with one potion data table per item, and TimeLeft. A potion quest called with an empty list
    /// gets no Delivered field at all.
    /// </summary>
    public void DeliverQuestItems(string questName, List<InventoryUnit> items)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        LuaTable result = new LuaTable();
        result.SetNameValue("Quest", new LuaString(questName));
        if (GetRequestItemType(questName) != RequestItemType.Potion)
        {
            result.SetNameValue("Delivered", LuaBoolean.True);
        }
        else if(items.Count > 0)
        {
            // Convert the biggest stack of products into a string ID for use with lua (pickerResult only contains a single InventoryUnit)
            var potionItem = items[0];
            // Only items[0] is described: its potion unit leads to the Potion component, then the
            // Recipe entity, then the base PotionRecipe in the database for the name and category.
            Entity potionEntity = Inventory.Database.GetUnit(potionItem.ItemId).entity;
            var potion = manager.GetComponentData<Potion>(potionEntity);
            Entity recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
            var recipe = manager.GetComponentData<Recipe>(recipeEntity);
            var protoRecipe = Database.GetItem<Database.PotionRecipe>(recipe.BaseRecipeId);

            result.SetNameValue("Product", new LuaString(potionItem.ItemId.ToString()));
            result.SetNameValue("Delivered", LuaBoolean.True);
            result.SetNameValue("RecipeName", new LuaString(protoRecipe.Name));
            result.SetNameValue("PotionCategory", new LuaString(protoRecipe.Category.ToString()));
            result.SetNameValue("Potency", new LuaNumber(recipe.Potency));
        }
        LuaTable productTable = new LuaTable();
        foreach (var invItem in items)
        {
            // Each delivered unit becomes a potion data table built from its entity.
            LuaTable productItemTable = LuaCommands.GetPotionDataTable(Inventory.Database.GetUnit(invItem.ItemId).entity);
            // StackCount includes Num() arg multipliers so needs to be set after.
            productItemTable.SetNameValue("Amount", new LuaNumber(invItem.StackCount));
            // AddValue appends, so Products is a Lua array in the order the items were delivered.
            productTable.AddValue(productItemTable);
        }
        result.SetNameValue("Products", productTable);

        // TimeLeft is EndTime minus StartTime as stored on the quest. Example: StartTime 1000 and
        // EndTime 4600 give 3600.
        float start = DialogueLua.GetQuestField(questName, "StartTime").AsFloat;
        float end = DialogueLua.GetQuestField(questName, "EndTime").AsFloat;
        result.SetNameValue("TimeLeft", new LuaNumber(end - start));
        
        CallFinishScript(questName, result);
    }
    
    /// <summary>
    /// Runs a quest's finish function with the result table as its single argument. The name comes
    /// from FinishFunction, or defaults to the table-index name plus _Finish. CurrentQuest is set
    /// first so the script can read Variable.QuestName. A missing function logs an error and clears
    /// CurrentQuest; a throwing one only logs and leaves CurrentQuest set.
    /// </summary>
    public void CallFinishScript(string questName, LuaTable result)
    {
        CurrentQuest = questName;
        CurrentEvent = null;

        var questId = DialogueLua.StringToTableIndex(questName);
        var finishFunctionName = DialogueLua.GetQuestField(questName, "FinishFunction").AsString;
        if (String.IsNullOrEmpty(finishFunctionName))
        {
            finishFunctionName = $"{questId}_Finish";
        }
        
        var finishScript = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(finishFunctionName) as LuaFunction;
        if (finishScript != null)
        {
            try
            {
                finishScript.Invoke(result);
            }
            catch (Exception e)
            {
                Debug.LogError($"Error executing finish script {finishFunctionName} for quest {questName}: {e}");
            }
        }
        else
        {
            Debug.LogError($"Quest finish script {finishFunctionName} not found");
            CurrentQuest = null;
        }
    }

    /// <summary>
    /// Runs a named Lua function for an event, passing the event name as a LuaString. CurrentEvent
    /// is set only around the call and is cleared afterwards in every case, because a missing
    /// function or a thrown exception is logged rather than rethrown. CurrentQuest is left as it
    /// was.
    /// </summary>
    public void CallEventScript(string eventName, string functionName)
    {
        CurrentEvent = eventName;
        
        var script = PixelCrushers.DialogueSystem.Lua.Environment.GetValue(functionName) as LuaFunction;
        if (script != null)
        {
            try
            {
                script.Invoke(new LuaString(eventName));
            }
            catch (Exception e)
            {
                Debug.LogError($"Error executing script {functionName} for event {eventName}: {e}");
            }
        }
        else
        {
            Debug.LogError($"Event script {functionName} not found");
        }

        CurrentEvent = null;
    }

    /// <summary>
    /// Fails each active or grantable quest whose EventId field equals the event's Guid text.
    /// Guid.ToString() gives the lowercase hyphenated form, so the stored field has to use exactly
    /// that spelling to match.
    /// </summary>
    public void EndEventQuests(Guid eventId)
    {
        // Find all quests with the given event ID and fail them
        var quests = QuestLog.GetAllQuests(QuestState.Active | QuestState.Grantable);
        var eventIdString = eventId.ToString();
        foreach (var quest in quests)
        {
            var luaEventId = DialogueLua.GetQuestField(quest, "EventId").AsString;
            if (!String.IsNullOrEmpty(luaEventId) && luaEventId.Equals(eventIdString))
            {
                // Uses the normal QuestLog.SetQuestState path, unlike SetQuestStateQuiet.
                QuestLog.SetQuestState(quest, QuestState.Failure);
            }
        }
    }

    /// <summary>
    /// Changes a quest's state through SetQuestStateNoEvent instead of QuestLog's default handling.
    /// The override is installed for this one call only and cleared straight after, so other
    /// callers are unaffected.
    /// </summary>
    public void SetQuestStateQuiet(string quest, QuestState state)
    {
        QuestLog.SetQuestStateOverride = SetQuestStateNoEvent;
        QuestLog.SetQuestState(quest, state);
        QuestLog.SetQuestStateOverride = null;
    }

    /// <summary>
    /// Override target: writes the State field when the Quest table has the entry; otherwise it
    /// only warns, and only when Dialogue System warnings are enabled.
    /// </summary>
    private void SetQuestStateNoEvent(string quest, string state)
    {
        if (DialogueLua.DoesTableElementExist("Quest", quest))
        {
            DialogueLua.SetQuestField(quest, "State", state);
        }
        else
        {
            if (DialogueDebug.logWarnings) Debug.LogWarning($"Dialogue System: Quest '{quest}' doesn't exist. Can't set state to {state}");
        }
    }
    
    /// <summary>
    /// Reports where a random event stands by finding the ActiveRandomEvent entity with its
    /// database id. Checks run in order: an InCooldown component with a negative Cooldown means
    /// PermanentlyFinished, and any other cooldown means Cooldown. Before StartTime + HiddenTime
    /// the event is Hidden, past FinishTime it is Finished, and otherwise it is Active. An unknown
    /// name logs an error and returns None, as does an event with no active entity.
    /// </summary>
    public RandomEventState GetRandomEventState(string eventName)
    {
        var eventData = Database.GetItem<Database.RandomEvent>(eventName);
        if (eventData.Id == Guid.Empty)
        {
            Debug.LogError($"GetRandomEventState: Invalid event name {eventName}");
            return RandomEventState.None;
        }
        
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = manager.CreateEntityQuery(typeof(ActiveRandomEvent));
        var entities = query.ToEntityArray(Allocator.Temp);
        var events = query.ToComponentDataArray<ActiveRandomEvent>(Allocator.Temp);
        GameTime gameTime = GameManager.Singletons.Get<GameTime>();
        var state = RandomEventState.None;
        for (int i = 0; i < events.Length; i++) {
            // Only the first entity with a matching id is examined, since every branch breaks out
            // of the loop. Example: StartTime 100, HiddenTime 50 and game time 120 give Hidden,
            // because 120 < 150.
            if (events[i].Id == eventData.Id) {
                if (manager.HasComponent<ActiveRandomEvent.InCooldown>(entities[i])) {
                    if (events[i].Cooldown < 0) {
                        state = RandomEventState.PermanentlyFinished;
                        break;
                    } else {
                        state = RandomEventState.Cooldown;
                        break;
                    }
                }

                if (gameTime.Time < events[i].StartTime + events[i].HiddenTime) {
                    state = RandomEventState.Hidden;
                    break;
                }
                
                if (events[i].FinishTime < gameTime.Time)
                {
                    state = RandomEventState.Finished;
                    break;
                }

                state = RandomEventState.Active;
                break;
            }
        }
        // Both native arrays and the query were created by this method and are disposed before it
        // returns.
        events.Dispose();
        entities.Dispose();
        query.Dispose();
        return state;
    }

    /// <summary>
    /// Opens the quest's StartConversation, or the raw quest name plus /Start when that field is
    /// empty.
    /// </summary>
    public void StartQuestConversation(string quest)
    {
        var startConversation = DialogueLua.GetQuestField(quest, "StartConversation").AsString;
        if (string.IsNullOrEmpty(startConversation))
        {
            startConversation = $"{quest}/Start";
        }
        DialogueManager.StartConversation(startConversation);
    }
    
    /// <summary>
    /// Handles the ask-me-again delay. Only the first call sets StartTime to now, EndTime to now
    /// plus the configured askMeAgainDelayHours, RemainingDelayTime to that length, and WasDelayed;
    /// later calls keep the original window. Every call asks for a reminder, which AddQuestReminder
    /// skips when one already exists.
    /// </summary>
    public void DelayQuestStart(string quest)
    {
        if (!DialogueLua.GetQuestField(quest, "WasDelayed").AsBool)
        {
            // Start the timer
            float now = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
            DialogueLua.SetQuestField(quest, "StartTime", now);
            var delaySeconds = GameTime.WorldTimeToSeconds(new WorldTime() {Hour = GameManager.Config.quests.askMeAgainDelayHours});
            DialogueLua.SetQuestField(quest, "EndTime", now + delaySeconds);
            DialogueLua.SetQuestField(quest, "RemainingDelayTime", delaySeconds);

            DialogueLua.SetQuestField(quest, "WasDelayed", true);
        }
        
        AddQuestReminder(quest);
    }
    
    /// <summary>
    /// Postpones the delayed event's current trigger element. WasTriggered is reset so the element
    /// can fire again. On the first postponement it becomes a timer trigger firing delayInHours
    /// later, or after askMeAgainDelayHours when delayInHours is 0 or negative; later postponements
    /// keep that first trigger time.
    /// </summary>
    public void DelayEventConversation(float delayInHours)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var elements = manager.GetBuffer<ActiveEventElementTrigger>(DelayedEvent.Event);
        // The buffer element is a struct copy; changes take effect only once it is written back
        // into the buffer further down.
        var element = elements[DelayedEvent.TriggerIndex];
        element.WasTriggered = false;
        
        if (!element.WasDelayed)
        {
            // Start the timer
            float now = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
            element.WasDelayed = true;
            var delaySeconds = GameTime.WorldTimeToSeconds(delayInHours > 0 ? new WorldTime() { Hour = delayInHours } : new WorldTime() {Hour = GameManager.Config.quests.askMeAgainDelayHours});
            element.TriggerTime = now + delaySeconds;
            element.TriggerType = RandomEventElement.TriggerType.Timer;
        }

        // Writes the modified copy back into the entity's trigger buffer.
        elements[DelayedEvent.TriggerIndex] = element;
        
        var ui = (EventDialogueUI) DialogueManager.DialogueUI;
        var db = DialogueManager.DatabaseManager.DefaultDatabase;
        var conversation = db.GetConversation(DialogueManager.LastConversationID);
        // A reminder is added on every call; unlike AddQuestReminder, this path has no duplicate
        // check.
        AddDelayedEventReminder(DelayedEvent);
    }

    // Show a dialogue, but only after existing panels have finished closing.
    public IEnumerator ShowDelayedQuestDialogue(string conversation)
    {
        // Polls once per frame and starts the conversation only when no conversation is active and
        // no panel, the main conversation panel included, is still closing.
        var dui = (EventDialogueUI) DialogueManager.DialogueUI;
        while (DialogueManager.IsConversationActive || dui.AreAnyPanelsClosing() || dui.conversationUIElements.mainPanel.panelState == UIPanel.PanelState.Closing)
        {
            yield return null;
        }
        
        DialogueManager.StartConversation(conversation);
    }

    /// <summary>
    /// Reopens a delayed quest from its reminder. RemainingDelayTime becomes the time still left
    /// until EndTime, floored at 0: EndTime 500 at now 420 stores 80, and at now 600 stores 0. The
    /// reminder is then removed and the start conversation opened using the quest's Name field,
    /// after the state goes back to Grantable through SetQuestStateQuiet.
    /// </summary>
    public void RestartDelayedQuestConversation(string quest)
    {
        float now = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        // Don't let clicking the reminder icon help players get out of delays
        float endTime = DialogueLua.GetQuestField(quest, "EndTime").AsFloat;
        DialogueLua.SetQuestField(quest, "RemainingDelayTime", Mathf.Max(endTime - now, 0));
        
        CurrentQuest = quest;
        CurrentEvent = null;

        var name = DialogueLua.GetQuestField(quest, "Name").AsString;
        RemoveQuestReminder(name);
        SetQuestStateQuiet(quest, QuestState.Grantable);
        StartQuestConversation(name);
    }

    /// <summary>
    /// Reopens a postponed event conversation. It clears CurrentQuest, publishes the event, stores
    /// it as DelayedEvent for a later DelayEventConversation, and marks its trigger element as
    /// triggered if the event entity still exists. It then removes the reminder by event name and
    /// starts the stored conversation.
    /// </summary>
    public void RestartDelayedEventConversation(DelayedEventConversation e)
    {
        var dialogueUI = (EventDialogueUI) DialogueManager.DialogueUI;
        CurrentQuest = null;
        CurrentEvent = e.EventName;
        DelayedEvent = e;
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (manager.Exists(e.Event))
        {
            var elements = manager.GetBuffer<ActiveEventElementTrigger>(e.Event);
            var element = elements[DelayedEvent.TriggerIndex];
            element.WasTriggered = true;
            elements[DelayedEvent.TriggerIndex] = element;
        }
        // Don't let clicking the reminder icon help players get out of delays
        RemoveQuestReminder(e.EventName);
        DialogueManager.StartConversation(e.ConversationName);
    }

    /// <summary>
    /// Once per change of world hour, checks whether the configured loan-warning hour has come. If
    /// Banker/LoanWarning is unassigned and LoanPaymentsMissed has reached
    /// loanWarningAfterMissedDays, the quest's LoanDays, Deadline, LoansAvailable and Amount fields
    /// are filled and the quest is started through InitializeQuest.
    /// </summary>
    private void Update()
    {
        var time = GameManager.Singletons.Get<GameTime>();
        var hour = (int)time.GetWorldTime().Hour;
        // Comparing against the stored hour makes the body run once per hour rather than every
        // frame.
        if (hour != _currentHour)
        {
            _currentHour = hour;
            if (hour == GameManager.Config.economy.bankLoans.hourForLoanWarning)
            {
                // The unassigned check stops the warning from restarting while one is already
                // running; HandleQuestDelivery returns it to unassigned after a loan payment.
                if (QuestLog.GetQuestState("Banker/LoanWarning") == QuestState.Unassigned && 
                    DialogueLua.GetVariable("LoanPaymentsMissed").AsInt >= GameManager.Config.economy.bankLoans.loanWarningAfterMissedDays)
                {
                    DialogueLua.SetQuestField("Banker/LoanWarning", "LoanDays", GameManager.Config.economy.bankLoans.loanWarningAfterMissedDays.ToString());
                    DialogueLua.SetQuestField("Banker/LoanWarning", "Deadline", 3.ToString());
                    // LoansAvailable is the bank's remaining loan credits plus the player's
                    // current credits.
                    DialogueLua.SetQuestField("Banker/LoanWarning", "LoansAvailable", GameManager.UIManager.bankModule.TotalAvailableLoanCredits() + GameManager.Instance.GetGameState().Credits);
                    DialogueLua.SetQuestField("Banker/LoanWarning", "Amount", GameManager.UIManager.bankModule.DailyAmount());
                    InitializeQuest("Banker/LoanWarning");
                }
            }
        }
    }

    private bool _remindersUpdated = false;

    /// <summary>
    /// Reminder changes only set a flag, so the divider is repositioned at most once per frame
    /// here, however many reminders were added or removed.
    /// </summary>
    private void LateUpdate()
    {
        // Change layout when loading, but avoid calling it 100 times
        if (_remindersUpdated)
        {
            UpdateReminderDivider();
            _remindersUpdated = false;
        }
    }

    // Called on game quest state (active, success, failure, ...) change
    private void OnQuestStateChanged(string quest)
    {
        // Listener registered in Initialize; it reads the new state from QuestLog and maps it to
        // icons, reminders, timers and stats.
        var state = QuestLog.GetQuestState(quest);
        Debug.Log($"Quest state changed: {quest} -> {state}");

        // end is computed for every state but used only by the Active branch: now plus Duration
        // days. Example: a Duration of 2 gives now + WorldTimeToSeconds(2 days).
        float now = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        float duration = DialogueLua.GetQuestField(quest, "Duration").AsFloat;
        float end = now + GameTime.WorldTimeToSeconds(new WorldTime() {Day = duration});
        
        switch (state)
        {
            // Unassigned clears both the letter icon and the reminder.
            case QuestState.Unassigned:
                RemoveQuestIcon(quest);
                RemoveQuestReminder(quest);
                break;
            
            case QuestState.Active:
                // Reset timer for loaded quests
                DialogueLua.SetQuestField(quest, "RemainingDelayTime", -1f);
                AddQuestReminder(quest);
                
                // Init ingredient stuff (usually done in the init script for other quests)
                InitIngredientProcesses(quest);
                
                // Set start/end time
                DialogueLua.SetQuestField(quest, "StartTime", now);
                // Overwrites any earlier window, including one that DelayQuestStart stored while
                // the quest was waiting.
                DialogueLua.SetQuestField(quest, "EndTime", end);
                break;
            
            // Grantable adds a new letter icon, which also plays the mail sound unless a save is
            // loading.
            case QuestState.Grantable:
                AddQuestIcon(quest);
                break;
            
            // ReturnToNPC starts the ask-me-again delay and its reminder.
            case QuestState.ReturnToNPC:
                DelayQuestStart(quest);
                break;
            
            // On success, a non-empty Faction field counts a VIP request and a SalesData field
            // with a value counts a sales request. Faction tier progress is checked before the
            // icon and reminder are removed.
            case QuestState.Success:
                var factionString = DialogueLua.GetQuestField(quest, "Faction");
                if (!String.IsNullOrEmpty(factionString.AsString))
                {
                    GlobalStats.AddValue(GlobalStatType.NumVIPRequestsCompleted, 1);
                    GameManager.Instance.Achievements.IncrementStat("TotalRequestsCompleted", 1);
                }

                var salesData = DialogueLua.GetQuestField(quest, "SalesData");
                if (salesData.HasReturnValue)
                {
                    GlobalStats.AddValue(GlobalStatType.NumSalesRequestsCompleted, 1);
                    GameManager.Instance.Achievements.IncrementStat("TotalSalesRequestsCompleted", 1);
                }
                
                AdvanceVIPTier(quest);
                
                RemoveQuestIcon(quest);
                RemoveQuestReminder(quest);
                break;
            
            // Failure also queues a QuestFailed rival event for player 0, named after the quest
            // and stamped with the current game time.
            case QuestState.Failure:
                RemoveQuestIcon(quest);
                RemoveQuestReminder(quest);
                
                // NPC might want revenge
                GameManager.Rivals.AddEvent(new AIEvent
                {
                    PlayerId = 0,
                    Time = GameManager.Singletons.Get<GameTime>().Time,
                    Type = AIEventType.QuestFailed,
                    Name = new FixedString128(quest),
                });
                break;
            
            // Abandoned is the expiry path. Loan payments get the loan deadline popup, and quests
            // with InstantFailure run their finish script at once with Delivered false and
            // TimeLeft 0. All other quests get the ordinary deadline popup.
            case QuestState.Abandoned:

                var loanPayment = DialogueLua.GetQuestField(quest, "LoanPayment").AsBool;
                if (loanPayment)
                {
                    // The popup and its callback receive the quest's Name field rather than the
                    // key passed to this handler.
                    var s = DialogueLua.GetQuestField(quest, "Name").AsString;
                    // Pop a special dialogue asking the player about the loan deadline
                    ShowDeadlinePopup(s, loanPayment:true);
                }
                else
                {
                    bool instantFailure = DialogueLua.GetQuestField(quest, "InstantFailure").AsBool;
                    if (!instantFailure)
                    {
                        var s = DialogueLua.GetQuestField(quest, "Name").AsString;
                        // Pop a dialogue asking the player what to do about the expired quest
                        ShowDeadlinePopup(s, false);
                    }
                    else
                    {
                        // No deadline dialogue: fail the quest right away
                        var finish = new LuaTable();
                        finish.SetNameValue("Delivered", LuaBoolean.False);
                        finish.SetNameValue("TimeLeft", new LuaNumber(0));
                        CallFinishScript(quest, finish);
                        RemoveQuestIcon(quest);
                        RemoveQuestReminder(quest);
                    }
                }

                break;
        }
    }
    
    /// <summary>
    /// Awards VIP faction tier progress for a completed quest. The faction's Reputation is read as
    /// the current tier, floored at 1, and the quest counts only if its Tier is not below that tier
    /// or the last reported tier. Each counted quest increments the faction's NumRequestsCompleted,
    /// and any configured entry for the faction whose request threshold is met can raise the new
    /// tier to entry.tier + 1.
    /// </summary>
    private void AdvanceVIPTier(string quest)
    {
        var factionString = DialogueLua.GetQuestField(quest, "Faction").AsString;
        if (String.IsNullOrEmpty(factionString))
        {
            return;
        }
        var oldTier = DialogueLua.GetVariable($"{factionString}_Reputation").AsInt;
        if (oldTier < 1)
        {
            oldTier = 1;
        }

        string reportedTierVar = $"{factionString}_ReportedTier";
        var lastReportedTier = DialogueLua.GetVariable(reportedTierVar).AsInt;
        int questTier = DialogueLua.GetQuestField(quest, "Tier").AsInt;
        // Only award tiers if the quest should advance them
        if (questTier < oldTier || questTier < lastReportedTier)
        {
            return;
        }
        
        // Each faction has a number of requests they need fulfil to advance to the next tier
        var varName = $"{factionString}_NumRequestsCompleted";
        int numRequestsCompleted = DialogueLua.GetVariable(varName).AsInt;
        numRequestsCompleted++;
        DialogueLua.SetVariable(varName, numRequestsCompleted);

        var newTier = oldTier;
        String newTierConversation = null;
        
        foreach (var entry in GameManager.Config.VIPFactionTiers)
        {
            // Only consider requests from this faction
            if (entry.faction != factionString)
            {
                continue;
            }
            // Have the met the numRequestsCompleted for this rep tier and below?
            if (numRequestsCompleted >= entry.numSuccessfulRequests && newTier < (entry.tier + 1))
            {
                newTier = entry.tier + 1;
                newTierConversation = entry.newTierConversation;
            }
        }

        // A tier above both the current and the last reported tier sends a letter with the
        // matching entry's conversation.
        if (newTier > oldTier && lastReportedTier < newTier)
        {
            GameManager.UIManager.notificationDialogue.AddLetter(new NotificationDialogue.Letter
            {
                Conversation = newTierConversation
            });
            // Only the ReportedTier variable is written here, which keeps the same tier from being
            // announced twice.
            DialogueLua.SetVariable(reportedTierVar, newTier);
        }
    }

    /// <summary>
    /// Shows the expiry popup next to the quest's reminder. The game is paused and time controls,
    /// saving and the reminder's buttons are disabled. The popup's OnComplete callback, or
    /// HandleQuestDelivery for a delivery, later lifts the dimmer, time and save locks.
    /// </summary>
    private void ShowDeadlinePopup(string quest, bool loanPayment)
    {
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
        GameManager.UIManager.BlockTimeControl = true;
        GameManager.SaveManager.EnableSaveLoad = false;
        
        // Block reminder button clicks
        var reminder = GetQuestReminder(quest);
        if (reminder != null)
        {
            reminder.EnableButtons(false);
        }
        
        GameObject deadlineChoice = Instantiate(loanPayment ? loanDeadlineChoicePrefab : deadlineChoicePrefab);
        var dirtyCast = (RectTransform)deadlineChoice.transform;
        dirtyCast.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        if (reminder != null)
        {
            var rt = (RectTransform) reminder.transform;
            
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so
            // averaging the first two gives the middle of the reminder's left edge; the popup is
            // placed 32 units further left of that.
            var local = (corners[0] + corners[1]) / 2 + new Vector3(-32, 0, 0);
            // With a null camera the world position is treated as a screen position, which is then
            // converted to the reference resolution used by anchoredPosition.
            Vector2 localScreenPoint = RectTransformUtility.WorldToScreenPoint(null, local);
            dirtyCast.anchoredPosition = UIHelpers.ScreenPointToReference(localScreenPoint);
        }
        GameManager.UIManager.ShowModalDimmer(true);
        
        if (loanPayment)
        {
            var choice = deadlineChoice.GetComponent<LoanPaymentDeadlineChoice>();
            choice.Show(quest);
            choice.OnComplete = OnLoanPaymentDeadlinePopupClicked;
        }
        else
        {
            var choice = deadlineChoice.GetComponent<QuestDeadlineChoice>();
            choice.Show(quest);
            choice.OnComplete = OnDeadlinePopupClicked;
        }
    }

    /// <summary>
    /// Result of the loan deadline popup. Both outcomes lift the dimmer and re-enable time control
    /// and saving, and paying resumes the game. Not paying shows a bankruptcy newspaper, relocks
    /// time control, saving and the pause menu, unlocks ACH_BANKRUPT, and returns to the main menu
    /// once the newspaper closes.
    /// </summary>
    private void OnLoanPaymentDeadlinePopupClicked(bool paid)
    {
        GameManager.UIManager.ShowModalDimmer(false);
        GameManager.UIManager.BlockTimeControl = false;
        GameManager.SaveManager.EnableSaveLoad = true;
        var gameTime = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();

        if (paid)
        {
            gameTime.Resume();
        }
        else
        {
            // Newspaper placeholders: House is the player's house name, and Potion is the first
            // entry of the sales order, or an empty string when nothing has sold.
            var content = new NewspaperContent(gameTime.CurrentTime, "Newspaper/Bankrupt", "Newspaper/Filler/Economy/Down/*", "Newspaper/Filler/Generic/*");
            content.Placeholders = new Dictionary<string, string>();
            content.Placeholders.Add("House", GameManager.Instance.GetHouseName());
            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            string potion = "";
            var salesOrder = Stats.GetPotionsInSalesOrder();
            if (salesOrder.Count > 0)
            {
                Entity potionEntity = Inventory.Database.GetUnit(salesOrder[0]).entity;
                var potionComponent = manager.GetComponentData<Potion>(potionEntity);
                potion = potionComponent.Name.ToString();
            }
            content.Placeholders.Add("Potion", potion);
            
            GameManager.UIManager.BlockTimeControl = true;
            GameManager.SaveManager.EnableSaveLoad = false;
            GameManager.UIManager.BlockPauseMenu = true;
            GameManager.UIManager.newspaper.OnHide = OnGameOverNewspaperDone;
            GameManager.UIManager.newspaper.Show(ref content, true);
            GameManager.Instance.Achievements.UnlockAchievement("ACH_BANKRUPT");
        }
    }

    /// <summary>
    /// Clears the newspaper's OnHide hook before opening the main menu, so later newspapers do not
    /// trigger it.
    /// </summary>
    private void OnGameOverNewspaperDone()
    {
        GameManager.UIManager.newspaper.OnHide = null;
        GameManager.UIManager.menuPanel.mainMenuPanel.Show();
    }

    /// <summary>
    /// Result of the ordinary deadline popup for the quest that QuestDeadlineChoice passes back.
    /// </summary>
    private void OnDeadlinePopupClicked(string quest, QuestDeadlineChoice.ResponseType response)
    {
        var gameTime = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        switch (response)
        {
            // Fail does the same as the InstantFailure branch of OnQuestStateChanged, then lifts
            // the locks from ShowDeadlinePopup and resumes the game.
            case QuestDeadlineChoice.ResponseType.Fail:
                // Mark failure
                var finish = new LuaTable();
                finish.SetNameValue("Delivered", LuaBoolean.False);
                finish.SetNameValue("TimeLeft", new LuaNumber(0));
                CallFinishScript(quest, finish);
                RemoveQuestIcon(quest);
                RemoveQuestReminder(quest);
                GameManager.UIManager.ShowModalDimmer(false);
                GameManager.UIManager.BlockTimeControl = false;
                GameManager.SaveManager.EnableSaveLoad = true;
                gameTime.Resume();
                break;
            
            case QuestDeadlineChoice.ResponseType.Postpone:
                // Postponing costs tycoon points
                GameState gameState = GameManager.Instance.GetGameState();
                // Spends tycoonPointsToPostponeDelivery, adds one day to Duration, extends
                // EndTime, and returns the quest to Active through SetQuestStateQuiet, whose
                // override writes only State. The reminder's buttons are then re-enabled and the
                // game resumes.
                gameState.ChangeTycoonPoints(-GameManager.Config.quests.tycoonPointsToPostponeDelivery);
                GameManager.Instance.SetGameState(gameState);
                var days = DialogueLua.GetQuestField(quest, "Duration").AsFloat;
                DialogueLua.SetQuestField(quest, "Duration", days + 1);
                float end = DialogueLua.GetQuestField(quest, "EndTime").AsFloat;
                end += GameTime.WorldSecondsToTime(86400f);
                DialogueLua.SetQuestField(quest, "EndTime", end);
                SetQuestStateQuiet(quest, QuestState.Active);
                var reminder = GetQuestReminder(quest);
                if (reminder != null)
                {
                    reminder.EnableButtons(true);
                }
                GameManager.UIManager.ShowModalDimmer(false);
                GameManager.UIManager.BlockTimeControl = false;
                GameManager.SaveManager.EnableSaveLoad = true;
                gameTime.Resume();
                break;
            
            // Deliver forces the picker for potion quests; for other types, HandleQuestDelivery
            // lifts the dimmer, time and save locks itself.
            case QuestDeadlineChoice.ResponseType.Deliver:
                // No need to resume if they deliver the item
                HandleQuestDelivery(quest, true);
                break;
        }
    }

    /// <summary>
    /// Adds one reminder for a quest. Unless force is set, an existing reminder found by
    /// GetQuestReminder stops it; force skips that check.
    /// </summary>
    private void AddQuestReminder(string quest, bool force = false)
    {
        if (!force)
        {
            var exists = GetQuestReminder(quest);
            if (exists != null)
            {
                return;
            }
        }

        var size = reminderContainer.GetComponentsInChildren<QuestReminder>().Length;
        // The Addressables instance is loaded synchronously with WaitForCompletion, so the
        // reminder exists when this method returns. Such instances are freed with
        // Addressables.ReleaseInstance, as RemoveQuestReminder does.
        var op = Addressables.InstantiateAsync("UI/QuestReminder", parent: null, instantiateInWorldSpace: false, trackHandle: true);
        var reminderPrefab = op.WaitForCompletion();
        QuestReminder container = reminderPrefab.GetComponent<QuestReminder>();
        container.transform.SetParent(reminderContainer, false);
        // Placed at the index equal to the number of quest reminders already present, which puts
        // it straight after them when they lead the container.
        container.transform.SetSiblingIndex(size);
        container.SetQuest(quest);
        RemindersUpdated();
    }

    /// <summary>
    /// Built the same way as in AddQuestReminder, but bound to a delayed event instead of a quest.
    /// </summary>
    private void AddDelayedEventReminder(DelayedEventConversation e)
    {
        var size = reminderContainer.GetComponentsInChildren<QuestReminder>().Length;
        var op = Addressables.InstantiateAsync("UI/QuestReminder", parent: null, instantiateInWorldSpace: false, trackHandle: true);
        var reminderPrefab = op.WaitForCompletion();
        QuestReminder container = reminderPrefab.GetComponent<QuestReminder>();
        container.transform.SetParent(reminderContainer, false);
        container.transform.SetSiblingIndex(size);
        container.SetDelayedEvent(e);
        RemindersUpdated();
    }

    /// <summary>
    /// Stops the tween on each LetterIcon child; children without that component are skipped.
    /// </summary>
    public void KillLetterIconTweens()
    {
        // Stop all letter icon tweens
        foreach (Transform child in letterIconContainer)
        {
            LetterIcon letterIcon = child.GetComponent<LetterIcon>();
            if (letterIcon != null)
            {
                letterIcon.KillTween();
            }
        }
    }

    // Add a letter icon for a newly started quest
    private void AddQuestIcon(string quest)
    {
        // Existing icon tweens are stopped before the new icon joins the container.
        KillLetterIconTweens();

        // Created with plain Instantiate, so RemoveQuestIcon and OnAfterLoad remove these icons
        // with Destroy rather than through Addressables.
        GameObject newBut = Instantiate(letterIconPrefab);
        QuestLetterIcon questButton = newBut.GetComponent<QuestLetterIcon>();
        questButton.transform.SetParent(letterIconContainer, false);

        questButton.Initialize(quest);

        // No mail sound plays while a save is loading, since OnAfterLoad recreates an icon for
        // every grantable quest.
        if (!GameManager.SaveManager.IsLoading) {
            AudioManager.PlayAudio("ui_new_mail_received");
        }

        GameManager.Tutorial.ActivateTutorial("CB_04");

    }

    /// <summary>
    /// Adds an event reminder placed after the quest reminders and returns it, so callers such as
    /// OnAfterLoad can fill in its newspaper content.
    /// </summary>
    public EventReminder AddEventReminder(Entity eventData, float startTime)
    {
        var size = reminderContainer.GetComponentsInChildren<QuestReminder>().Length;
        var op = Addressables.InstantiateAsync("UI/EventReminder", parent: null, instantiateInWorldSpace: false, trackHandle: true);
        var reminderPrefab = op.WaitForCompletion();
        EventReminder container = reminderPrefab.GetComponent<EventReminder>();
        container.transform.SetParent(reminderContainer, false);
        container.transform.SetSiblingIndex(size);
        container.SetEvent(eventData, startTime);
        RemindersUpdated();
        return container;
    }

    /// <summary>
    /// Only marks the layout as dirty; LateUpdate does the actual work.
    /// </summary>
    public void RemindersUpdated()
    {
        _remindersUpdated = true;
    }
    
    /// <summary>
    /// Counts the QuestReminder, GoalReminder and EventReminder children. The divider is hidden
    /// when there are no GoalReminder or no EventReminder children; otherwise it is placed at the
    /// index after all quest and event reminders. Example: 2 quest, 1 event and 3 goal reminders
    /// put it at index 3.
    /// </summary>
    private void UpdateReminderDivider()
    {
        int goalReminders = reminderContainer.GetComponentsInChildren<QuestReminder>().Length;
        int emotionReminders = reminderContainer.GetComponentsInChildren<GoalReminder>().Length;
        int eventReminders = reminderContainer.GetComponentsInChildren<EventReminder>().Length;
        if (emotionReminders == 0 || eventReminders == 0)
        {
            reminderDivider.SetActive(false);
        }
        else
        {
            reminderDivider.transform.SetSiblingIndex(goalReminders + eventReminders);
            reminderDivider.SetActive(true);
        }
    }

    /// <summary>
    /// Matches the argument against either a reminder's stored quest name or that name's
    /// table-index form, returning the first hit or null.
    /// </summary>
    public QuestReminder GetQuestReminder(string quest)
    {
        foreach (var questReminder in reminderContainer.GetComponentsInChildren<QuestReminder>())
        {
            if (questReminder.Quest == quest || DialogueLua.StringToTableIndex(questReminder.Quest) == quest)
                
            {
                return questReminder;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first EventReminder with the given event id, or null.
    /// </summary>
    public EventReminder GetEventReminder(Guid eventId)
    {
        foreach (var eventReminder in reminderContainer.GetComponentsInChildren<EventReminder>())
        {
            if (eventReminder.EventId == eventId)
            {
                return eventReminder;
            }
        }
        return null;
    }

    /// <summary>
    /// Creates a newspaper icon in the letter container. content and forceOpen are assigned before
    /// Initialize so that Initialize sees them.
    /// </summary>
    public NewspaperIcon AddNewspaperIcon(NewspaperContent content, bool forceOpen = false)
    {
        GameObject newBut = Instantiate(newspaperIconPrefab);
        NewspaperIcon icon = newBut.GetComponent<NewspaperIcon>();
        icon.transform.SetParent(letterIconContainer, false);

        icon.content = content;
        icon.ForceOpen = forceOpen;
        icon.Initialize();

        if (!GameManager.SaveManager.IsLoading) {
            AudioManager.PlayAudio("ui_new_mail_received");
        }

        return icon;
    }

    /// <summary>
    /// Marks one newspaper article as read. It finds the first active event with eventId, then the
    /// first trigger with elementIndex, sets IsNewspaperRead and writes the struct back into the
    /// buffer. If either is not found, nothing changes; OnAfterLoad uses this flag to skip articles
    /// already read.
    /// </summary>
    public void MarkNewsAsRead(Guid eventId, int elementIndex)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateEventTriggers>().activeEventsQuery;
        var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var entity in entities)
        {
            var activeEvent = manager.GetComponentData<ActiveRandomEvent>(entity);
            if (activeEvent.Id != eventId) continue;
            var triggers = manager.GetBuffer<ActiveEventElementTrigger>(entity);
            for (int i = 0; i < triggers.Length; i++)
            {
                var trigger = triggers[i];
                if (trigger.ElementIndex == elementIndex)
                {
                    trigger.IsNewspaperRead = true;
                    triggers[i] = trigger;
                    break;
                }
            }
            // Stops after the first event with the id, whether or not a trigger matched.
            break;
        }

        entities.Dispose();
    }

    /// <summary>
    /// Destroys the first letter icon whose stored quest string equals the argument exactly.
    /// </summary>
    public void RemoveQuestIcon(string quest)
    {
        foreach (var questIcon in letterIconContainer.GetComponentsInChildren<QuestLetterIcon>())
        {
            if (questIcon.Quest == quest)
            {
                Destroy(questIcon.gameObject);
                break;
            }
        }
    }

    /// <summary>
    /// Releases the first reminder whose quest or delayed-event name equals the argument, then
    /// schedules a divider update, even when nothing matched.
    /// </summary>
    public void RemoveQuestReminder(string quest)
    {
        foreach (var questReminder in reminderContainer.GetComponentsInChildren<QuestReminder>())
        {
            if (questReminder.Quest == quest || questReminder.DelayedEvent.EventName == quest)
            {
                Addressables.ReleaseInstance(questReminder.gameObject);
                break;
            }
        }

        RemindersUpdated();
    }

    /// <summary>
    /// Releases the first event reminder with the id and schedules a divider update either way.
    /// </summary>
    public void RemoveEventReminder(Guid eventId)
    {
        foreach (var eventReminder in reminderContainer.GetComponentsInChildren<EventReminder>())
        {
            if (eventReminder.EventId == eventId)
            {
                Addressables.ReleaseInstance(eventReminder.gameObject);
                break;
            }
        }
        RemindersUpdated();
    }

    /// <summary>
    /// Saves a new list holding the current letters, so later additions to or removals from
    /// GenericLetters do not change the saved list.
    /// </summary>
    public void WriteSaveData(SaveData data)
    {
        data.UnreadMessages = new List<NotificationDialogue.Letter>(GenericLetters);
    }

    /// <summary>
    /// Replaces the letters with the saved ones; a null saved list leaves the list empty.
    /// </summary>
    public void ReadSaveData(SaveData data)
    {
        GenericLetters.Clear();
        if (data.UnreadMessages != null)
        {
            GenericLetters.AddRange(data.UnreadMessages);
        }
    }

    // Ensure all faction reputation is accounted - if no quests are completed, the key might not exist
    private void EnsureFactionVariables()
    {
        // Creates NumRequestsCompleted and Reputation as 0 for each configured faction entry where
        // they are missing; existing values are kept, so a faction listed several times is not
        // reset.
        foreach (var entry in GameManager.Config.VIPFactionTiers)
        {
            var tierVar = $"{entry.faction}_NumRequestsCompleted";
            var repVar = $"{entry.faction}_Reputation";
            if (!DialogueLua.DoesVariableExist(tierVar))
            {
                DialogueLua.SetVariable(tierVar, 0);
            }
            if (!DialogueLua.DoesVariableExist(repVar))
            {
                DialogueLua.SetVariable(repVar, 0);
            }
        }
    }
    
    /// <summary>
    /// Pre-load hook that empties GenericLetters.
    /// </summary>
    private void OnBeforeLoad(EntityManager manager)
    {
        GenericLetters.Clear();
    }

    /// <summary>
    /// Post-load hook that rebuilds runtime state from the loaded data. It reruns Lua scripts
    /// carrying both the LuaScript and Reload labels, drops DelayedEvent and any minimized
    /// dialogue, and reseeds the faction variables. It then recreates letter icons, reminders,
    /// event reminders, unread newspapers, marketing report icons, generic letters and goal
    /// reminders, and finally schedules a divider update.
    /// </summary>
    private void OnAfterLoad(EntityManager manager)
    {
        // WaitForCompletion needed to avoid lua runtime error about array index bufferId exceeding bounds
        var asyncOperation = Addressables.LoadAssetsAsync<TextAsset>(new List<string> { "LuaScript", "Reload" }, obj =>
        {
            PixelCrushers.DialogueSystem.Lua.Run(obj.text);
            Debug.Log($"Loaded script {obj.name}");
        }, Addressables.MergeMode.Intersection);
        asyncOperation.WaitForCompletion();
        DelayedEvent = default;
        // Hide any minimized dialogue
        var ui = (EventDialogueUI) DialogueManager.DialogueUI;
        if (ui.MinimizedDialogueReminder != null)
        {
            Addressables.ReleaseInstance(ui.MinimizedDialogueReminder);
            ui.MinimizedDialogueReminder = null;
        }
        // Ensure faction variables loaded
        EnsureFactionVariables();
        
        // If there are quests left over, remove their icons.
        foreach (Transform icon in letterIconContainer)
        {
            // Destroy is deferred to the end of the frame, so the old icons are still children
            // while the new ones are added below.
            Destroy(icon.gameObject);
        }
            
        // Each grantable quest gets its letter icon back.
        foreach (var quest in QuestLog.GetAllQuests(QuestState.Grantable))
        {
            AddQuestIcon(quest);
        }
        
        foreach (Transform child in reminderContainer)
        {
            // Deactivating first hides the old reminders from GetComponentsInChildren, which skips
            // inactive objects by default, so the counts and lookups in the Add methods below see
            // only the new reminders.
            child.gameObject.SetActive(false);
            Addressables.ReleaseInstance(child.gameObject);
        }

        // Active and ReturnToNPC quests get reminders, with force set to skip the duplicate check.
        foreach (var quest in QuestLog.GetAllQuests(QuestState.Active | QuestState.ReturnToNPC))
        {
            AddQuestReminder(quest, true);
        }

        var query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateEventTriggers>().activeEventsQuery;
        var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var entity in entities)
        {
            var eventData = manager.GetComponentData<ActiveRandomEvent>(entity);
            // Finished events get neither a reminder nor newspapers.
            if (eventData.IsFinished)
            {
                continue;
            }
            
            var db = Database.GetItem<Database.RandomEvent>(eventData.Id);
            if (eventData.HasReminder)
            {
                var reminder = AddEventReminder(entity, eventData.StartTime);
                // The reminder's newspaper keys are copied from the event component.
                reminder.newspaperIcon.content.LeadTextKey = eventData.NewspaperLeadKey.ToString();
                reminder.newspaperIcon.content.LeftColumnKey = eventData.NewspaperLeftColumnKey.ToString();
                reminder.newspaperIcon.content.RightColumnKey = eventData.NewspaperRightColumnKey.ToString();
            }

            // Check if there are any unread newspaper articles
            var elements = manager.GetBuffer<ActiveEventElementTrigger>(entity);
            foreach (var trigger in elements)
            {
                // Newspaper icons are rebuilt for each element that has fired, is set to show a
                // newspaper in the database, and has not been read. Each key falls back to the
                // event's own key when the trigger's key is empty.
                if (trigger.WasTriggered && db.Elements[trigger.ElementIndex].ShowNewspaper)
                {
                    if (!trigger.IsNewspaperRead)
                    {
                        NewspaperContent content = new NewspaperContent()
                        {
                            Timestamp = trigger.TriggerTime,
                            EventId = db.Id,
                            ElementIndex = trigger.ElementIndex,
                            LeadTextKey = trigger.NewspaperLeadKey.IsEmpty ? eventData.NewspaperLeadKey.ToString() : trigger.NewspaperLeadKey.ToString(),
                            LeftColumnKey = trigger.NewspaperLeftColumnKey.IsEmpty ? eventData.NewspaperLeftColumnKey.ToString() : trigger.NewspaperLeftColumnKey.ToString(),
                            RightColumnKey = trigger.NewspaperRightColumnKey.IsEmpty ? eventData.NewspaperRightColumnKey.ToString() : trigger.NewspaperRightColumnKey.ToString(),
                        };
                        AddNewspaperIcon(content);
                    }
                }
            }
        }
        entities.Dispose();
        
        MarketingCampaign.AddUnreadReportIcons();
        
        if (GenericLetters != null)
        {
            // Each saved letter becomes a GenericLetterIcon instance in the letter container.
            foreach (var genericLetter in GenericLetters)
            {
                var handle = Addressables.InstantiateAsync("UI/GenericLetterIcon", parent: null, instantiateInWorldSpace: false, trackHandle: true);
                var reminderPrefab = handle.WaitForCompletion();
                GenericLetterIcon letter = reminderPrefab.GetComponent<GenericLetterIcon>();
                letter.transform.SetParent(GameManager.QuestManager.letterIconContainer, false);
                letter.Initialize(genericLetter);
            }
        }
        else
        {
            GenericLetters = new List<NotificationDialogue.Letter>();
        }
        
        GameManager.Goals.MakeReminders();

        RemindersUpdated();
        
        // Clear the ingredient trader item variable
        DialogueLua.SetVariable("IngredientTraderItem", null);
    }

    /// <summary>
    /// Short label for a quest, chosen by the first rule that applies. ArtifactFinish gives its
    /// name, and ReturnToNPC gives the localized VIP_Request text for the quest's Name. After that
    /// come the artifact name, the ingredient description with amount, the recipe name with amount,
    /// the singular category name with amount, or a pluralized potion count; with none of these
    /// fields and an Amount of -1 it returns ???.
    /// </summary>
    public string GetShortDescription(string quest)
    {
        string artifactFinish = DialogueLua.GetQuestField(quest, "ArtifactFinish").AsString;
        if (!String.IsNullOrEmpty(artifactFinish))
        {
            return Localize.GetText($"{artifactFinish}/Name");
        }
        else if (QuestLog.GetQuestState(quest) == QuestState.ReturnToNPC)
        {
            // Get text from localization table
            var questName = DialogueLua.GetQuestField(quest, "Name").AsString;
            return Localize.GetText($"VIP_Request/{questName}/Name");
        }
        else
        {
            // Standard description
            int amount = (int) DialogueLua.GetQuestField(quest, "Amount").AsInt;
            string artifact = DialogueLua.GetQuestField(quest, "Artifact").AsString;
            if (!String.IsNullOrEmpty(artifact))
            {
                return Localize.GetText($"{artifact}/Name");
            }
            string ingredient = DialogueLua.GetQuestField(quest, "Ingredient").AsString;
            if (!String.IsNullOrEmpty(ingredient))
            {
                var protoIngrediet = Database.GetIngredient(ingredient);
                int processBits = (int) DialogueLua.GetQuestField(quest, "IngredientProcessValue").AsInt;
                var item = InventoryUnit.MakeIngredient(protoIngrediet.Id, new BitField32((uint)processBits));
                // Example: an Amount of 4 gives the processed ingredient's description followed by
                // (4).
                return $"{item.GetDescription(true)} ({amount})";
            }
            string recipeId = DialogueLua.GetQuestField(quest, "PotionRecipe").AsString;
            if (!String.IsNullOrEmpty(recipeId))
            {
                Database.PotionRecipe protoRecipe = Database.GetItem<Database.PotionRecipe>(new Guid(recipeId));
                string name = protoRecipe.LocalizedName;
                return $"{name} ({amount})";
            }
            string category = DialogueLua.GetQuestField(quest, "PotionCategory").AsString;
            if (!String.IsNullOrEmpty(category))
            {
                string catName = $"PotionCategory/{category}";
                // The category is pluralized with a count of 1, and the amount is appended in
                // parentheses.
                string plural = Localize.Pluralize(1, catName);
                return $"{plural} ({amount})";
            }
            if (amount != -1)
            {
                return Localize.Pluralize(amount, "potion");
            }
        }
        return "???"; // No result
    }
    // Adds pluralization in addition to default variable expansion
    public string ExpandEventVariables(string text)
    {
        // Reads from the Lua Variable table only; quest fields are not consulted here, unlike in
        // ExpandDialogueVariables.
        LuaTable varTable = (LuaTable) PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Variable");

        text = text.Replace("{HousePlayer}", GameManager.Instance.PlayerHouseName);
        // Tooltips are expanded once, before the loop.
        text = Utils.ExpandTooltips(text);
        // Localization requires three levels of replacement here
        while (text.Contains("{"))
        {
            // Each round runs both passes. The loop ends when no brace remains or a round changes
            // nothing, so values that themselves contain placeholders are expanded in the next
            // round, while unresolvable tokens cannot loop forever.
            var previous = text;
            // First pass: handle singular/plural
            text = new Regex(@"\{([^: }]*):([^ }]*)\}").Replace(text, m =>
            {
                // Matches {Variable:key} with no spaces: group 1 names a Variable entry and group
                // 2 the plural key. Example: {Count:potion} with Variable.Count = 3 becomes
                // Pluralize(3, "potion"); a missing or non-numeric variable counts as 0.
                int num = 0;
                var number = varTable.GetValue(m.Groups[1].Value) as LuaNumber;
                if (number != null)
                {
                    num = (int)number.Number;
                }
                return Localize.Pluralize(num, m.Groups[2].Value);
            });
            // Second pass: look for values and variables
            text = new Regex(@"\{(.*?)\}").Replace(text, m =>
            {
                // The lazy pattern takes each {...} token up to the first closing brace. A numeric
                // variable is written as a truncated int, and a non-empty string variable is
                // localized when it is a key and inserted as is otherwise.
                string replacement = null;
                var number = varTable.GetValue(m.Groups[1].Value) as LuaNumber;
                if (number != null)
                {
                    replacement = ((int)number.Number).ToString();
                }
                else
                {
                    var luaString = varTable.GetValue(m.Groups[1].Value) as LuaString;
                    if (luaString != null && !String.IsNullOrEmpty(luaString.Text))
                    {
                        if (Localize.ContainsKey(luaString.Text))
                        {
                            replacement = Localize.GetText(luaString.Text);
                        }
                        else
                        {
                            replacement = luaString.Text;
                        }
                    }
                    // When the value is neither a number nor a non-empty string, the token text
                    // itself is used as a localization key.
                    if (replacement == null)
                    {
                        // Third pass: look for keys
                        return Localize.GetText(m.Groups[1].Value);
                    }
                }
                return replacement;
            });
            // Unchanged text means no token could be resolved any further, so the loop stops.
            if (text == previous)
            {
                break;
            }
        }

        return text;
    }

    // Special treatment for variable expansion that happens during quests

    public string ExpandDialogueVariables(string text, string questName)
    {
        // An empty questName returns the text untouched; beyond that check, every lookup uses
        // CurrentQuest in table-index form.
        if (String.IsNullOrEmpty(questName))
        {
            return text;
        }
        
        var currentQuest = DialogueLua.StringToTableIndex(GameManager.QuestManager.CurrentQuest);

        var invItem = new InventoryUnit() {Type = InventoryUnitType.Ingredient};
        // {Ingredient} is replaced with the processed ingredient description only when the quest
        // names an ingredient.
        string itemId = DialogueLua.GetQuestField(currentQuest, "Ingredient").AsString;
        if (!String.IsNullOrEmpty(itemId))
        {
            invItem.ItemId = Database.GetIngredient(itemId).Id;
            invItem.Processes.Value = (uint) DialogueLua.GetQuestField(currentQuest, "IngredientProcessValue").AsInt;
            text = text.Replace("{Ingredient}", invItem.GetDescription(true));
        }
        
        string recipe = DialogueLua.GetQuestField(currentQuest, "PotionRecipe").AsString;
        string recipeName = null;
        if (!String.IsNullOrEmpty(recipe))
        {
            recipeName = Database.GetItem<Database.PotionRecipe>(new Guid(recipe)).LocalizedName;
        }

        LuaTable itemTable = (LuaTable) PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Item");
        LuaTable varTable = (LuaTable) PixelCrushers.DialogueSystem.Lua.Environment.GetValue("Variable");
        // The quest's Item entry, consulted before the Variable table in both regex passes below.
        LuaTable questTable = (LuaTable) itemTable.GetValue(currentQuest);

        text = text.Replace("{HousePlayer}", GameManager.Instance.PlayerHouseName);

        string category = questTable.GetValue("PotionCategory").ToString();
        if (!String.IsNullOrEmpty(category))
        {
            text = text.Replace("{PotionCategory}", Localize.GetText($"PotionCategory/{category}"));
        }

        // Potency is formatted with an explicit sign: 5 becomes +5 and -3 stays -3.
        text = text.Replace("{Potency}", $"{(int) DialogueLua.GetQuestField(currentQuest, "Potency").AsInt:+#;-#}");
        if (!String.IsNullOrEmpty(recipeName))
        {
            text = text.Replace("{Recipe}", recipeName);
        }

        // Localization requires three levels of replacement here
        // First pass: handle singular/plural
        text = new Regex(@"\{([^: }]*):([^ }]*)\}").Replace(text, m =>
        {
            // Same plural pattern as in ExpandEventVariables, but the count is looked up in the
            // quest table first and the Variable table second; a missing value counts as 0.
            int num = 0;
            var number = questTable.GetValue(m.Groups[1].Value) as LuaNumber;
            if (number == null)
            {
                number = varTable.GetValue(m.Groups[1].Value) as LuaNumber;
            }
            if (number != null)
            {
                num = (int)number.Number;
            }
            return Localize.Pluralize(num, m.Groups[2].Value);
        });

        // Tooltips are expanded after the plural pass and before the value pass.
        text = Utils.ExpandTooltips(text);
        
        // Second pass: look for values and variables
        text = new Regex(@"\{(.*?)\}").Replace(text, m =>
        {
            // Lookup order for a token: a numeric quest field, then a non-empty quest string, then
            // a non-empty Variable string; numeric Variable entries are not checked in this pass.
            // Strings that are localization keys are translated.
            string replacement = null;
            var number = questTable.GetValue(m.Groups[1].Value) as LuaNumber;
            if (number != null)
            {
                replacement = ((int)number.Number).ToString();
            }
            else
            {
                var luaString = questTable.GetValue(m.Groups[1].Value) as LuaString;
                if (luaString == null || String.IsNullOrEmpty(luaString.Text))
                {
                    luaString = varTable.GetValue(m.Groups[1].Value) as LuaString;
                }
                if (luaString != null && !String.IsNullOrEmpty(luaString.Text))
                {
                    if (Localize.ContainsKey(luaString.Text))
                    {
                        replacement = Localize.GetText(luaString.Text);
                    }
                    else
                    {
                        replacement = luaString.Text;
                    }
                }
                // Unresolved tokens fall back to localizing the token text. Each pass runs once
                // here, so a placeholder that appears inside a replacement value is left as
                // written.
                if (replacement == null)
                {
                    // Third pass: look for keys
                    return Localize.GetText(m.Groups[1].Value);
                }
            }
            return replacement;
        });

        return text;
    }
}
