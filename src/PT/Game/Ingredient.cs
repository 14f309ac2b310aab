/*
 * Represents an ingredient instance as an ECS component: a database id, a 32-bit set of applied
 * processes and a rotation count. GetEffects reads the base effect grid from the database, copies
 * it, and applies each set process in the configured priority order through Process, optionally
 * dropping empty slots. GetDescription and GetProcessNames build display text from the same bits
 * in the same priority order, and ParseProcesses turns a comma-separated name list back into those
 * bits. The static helpers check owned stock and seed artifacts to find which effects and recipes
 * are available or would be unlocked by a new ingredient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

public struct Ingredient : Unity.Entities.IComponentData, IEquatable<Ingredient>, IInventoryItem
{
    public Guid id;
    /// <summary>
    /// One bit per IngredientProcessResult value, using the enum's integer as the bit position, so
    /// it can hold process values 0 to 31.
    /// </summary>
    public BitField32 Processes;
    /// <summary>
    /// How many times Rotate turns the effect grid one step clockwise.
    /// </summary>
    public int NumRotations;
    
    public Guid Id {
        get => id;
        set => id = value;
    }

    /// <summary>
    /// Only the id and the raw process bits are compared, so two ingredients that differ only in
    /// NumRotations are equal.
    /// </summary>
    public bool Equals(Ingredient other) {
        return Id == other.Id && Processes.Value == other.Processes.Value;
    }
    
    /// <summary>
    /// Combines the same two fields that Equals compares, so equal values hash alike.
    /// </summary>
    public override int GetHashCode() {
        var hash = 12972629;
             hash = (hash * 36781859) ^ this.id.GetHashCode();
             hash = (hash * 36781859) ^ this.Processes.GetHashCode();
             return hash;
    }
    
    /// <summary>
    /// Each listed process sets the bit at its enum value; a duplicate sets the same bit again, and
    /// an empty list gives an unprocessed ingredient.
    /// </summary>
    public Ingredient(Guid ingredientId, params IngredientProcessResult[] processes) {
        id = ingredientId;
        Processes = new BitField32();
        NumRotations = 0;
        foreach (var p in processes) 
            Processes.SetBits((int)p, true);
    }

    public Ingredient(Guid ingredientId, BitField32 processes) {
        id = ingredientId;
        Processes = processes;
        NumRotations = 0;
    }

    /// <summary>
    /// The order of checks decides the result: SplitMiddle wins over every other split and yields
    /// None, and with several split bits set the first match of Top, Bottom, Left, Right is
    /// returned.
    /// </summary>
    public IngredientSplit GetSplit() {
        if (Processes.IsSet((int)IngredientProcessResult.SplitMiddle))
            return IngredientSplit.None;
        if (Processes.IsSet((int)IngredientProcessResult.SplitTop))
            return IngredientSplit.Top;
        if (Processes.IsSet((int)IngredientProcessResult.SplitBottom))
            return IngredientSplit.Bottom;
        if (Processes.IsSet((int)IngredientProcessResult.SplitLeft))
            return IngredientSplit.Left;
        if (Processes.IsSet((int)IngredientProcessResult.SplitRight))
            return IngredientSplit.Right;
        return IngredientSplit.None;
    }

    /// <summary>
    /// With stripped false, cleared slots stay as PotionEffect.None so positions still match the
    /// grid; with stripped true only the surviving effects are returned.
    /// </summary>
    public PotionEffect[] GetEffects(bool stripped) {
        var ingredient = Database.GetItem<Database.Ingredient>(Id);
        var effects = new PotionEffect[ingredient.Effects.Length];
        // Copied so that processing never writes into the database's own array.
        Array.Copy(ingredient.Effects, effects, effects.Length);

        // Process effects
        var processPriority = GameManager.Config.alchemy.ingredientProcessPriority;
        // Order matters here: Rotate moves cells and Refine copies whatever the kept half holds at
        // that moment, so the same bits in a different priority order can give a different grid.
        foreach (var p in processPriority) {
            if (Processes.IsSet((int)p))
                Process(effects, p);
        }

        if (!stripped)
            return effects;
        
        // Strip out "None" entries
        using var effectsList = new NativeList<PotionEffect>(4, Allocator.Persistent);
        for (var i = 0; i < effects.Length; i++) {
            if (effects[i] == PotionEffect.None) continue;
            effectsList.Add(effects[i]);
        }
        return effectsList.ToArray();
    }

    public string GetDescription() {
        var ingredient = Database.GetItem<Database.Ingredient>(Id);
        var ingredientName = ingredient.LocalizedName;
        // An unprocessed ingredient shows only its localized name; otherwise the result looks like
        // "Name (A, B)".
        if (Processes.Value == 0)
            return ingredientName;
        
        string processNames = GetProcessNames();
        
        return ingredientName + " (" + processNames + ")";
    }

    public string GetProcessNames()
    {
        var ingredient = Database.GetItem<Database.Ingredient>(Id);
        // Aggregate process names, accounting for the number of times rotated
        var processNames = new List<string>();
        var processPriority = GameManager.Config.alchemy.ingredientProcessPriority;
        foreach (var p in processPriority) {
            if (!Processes.IsSet((int)p))
                continue;
            // Processes are looked up by the ingredient's group, and a set bit with no matching
            // process record (empty Guid) adds no name.
            var processItem = Database.FindProcess(ingredient.GroupId, p);
            if (processItem.Id == Guid.Empty) continue;
            // For Rotate the count picks the localization key: 2 and 3 replace "Purified" with
            // "DoublePurified" or "TriplePurified", any other count above 1 uses the key
            // unchanged, and a single rotation uses the record's own localized name.
            if (p == IngredientProcessResult.Rotate && NumRotations > 1) {
                var locName = "Process_" + processItem.Name + "/Name";
                if (NumRotations == 2)
                    locName = locName.Replace("Purified", "DoublePurified");
                if (NumRotations == 3)
                    locName = locName.Replace("Purified", "TriplePurified");
                processNames.Add(Localize.GetText(locName));
            }
            else
                processNames.Add(processItem.LocalizedName);
        }

        string processNamesStr = string.Join(", ", processNames);
        return processNamesStr;
    }
    
    /// <summary>
    /// Treats effects as a 2x2 grid with indices 0 1 on the top row and 2 3 below, so the split,
    /// rotate and refine cases need at least four entries; a split sets the discarded half to None.
    /// </summary>
    public void Process(PotionEffect[] effects, IngredientProcessResult process) {
        switch (process) {
            case IngredientProcessResult.SplitTop:
                effects[2] = effects[3] = PotionEffect.None;
                break;
            case IngredientProcessResult.SplitRight:
                effects[0] = effects[2] = PotionEffect.None;
                break;
            case IngredientProcessResult.SplitBottom:
                effects[0] = effects[1] = PotionEffect.None;
                break;
            case IngredientProcessResult.SplitLeft:
                effects[1] = effects[3] = PotionEffect.None;
                break;
            // Each pass turns the grid one step clockwise: [A,B,C,D] (A B over C D) becomes
            // [C,A,D,B] (C A over D B).
            case IngredientProcessResult.Rotate:
                for (var i = 0; i < NumRotations; i++) {
                    var t = effects[0];
                    effects[0] = effects[2];
                    effects[2] = effects[3];
                    effects[3] = effects[1];
                    effects[1] = t;
                }
                break;
            // Swaps Aether with Earth and Fire with Water; the else-if chain keeps a value that
            // was just swapped from being swapped back in the same pass.
            case IngredientProcessResult.Infuse:
                for (var i = 0; i < effects.Length; i++) {
                    if (effects[i] == PotionEffect.Aether)
                        effects[i] = PotionEffect.Earth;
                    else if (effects[i] == PotionEffect.Earth)
                        effects[i] = PotionEffect.Aether;
                    else if (effects[i] == PotionEffect.Fire)
                        effects[i] = PotionEffect.Water;
                    else if (effects[i] == PotionEffect.Water)
                        effects[i] = PotionEffect.Fire;
                }
                break;
            case IngredientProcessResult.ImpuritiesToStimulants:
                for (var i = 0; i < effects.Length; i++) {
                    if (effects[i] == PotionEffect.Impurity)
                        effects[i] = PotionEffect.Stimulant;
                }
                break;
            // When ImpuritiesToStimulants runs earlier in the priority list and both bits are set,
            // an Impurity ends up as a Catalyst.
            case IngredientProcessResult.StimulantsToCatalysts:
                for (var i = 0; i < effects.Length; i++) {
                    if (effects[i] == PotionEffect.Stimulant)
                        effects[i] = PotionEffect.Catalyst;
                }
                break;
            // Fills the half that the split cleared with a copy of the kept half, e.g. SplitTop
            // turns [A,B,None,None] into [A,B,A,B]; with no split bit set nothing changes.
            case IngredientProcessResult.Refine:
                if (Processes.IsSet((int)IngredientProcessResult.SplitTop)) {
                    effects[2] = effects[0];
                    effects[3] = effects[1];
                }
                else if (Processes.IsSet((int)IngredientProcessResult.SplitBottom)) {
                    effects[0] = effects[2];
                    effects[1] = effects[3];
                }
                else if (Processes.IsSet((int)IngredientProcessResult.SplitLeft)) {
                    effects[1] = effects[0];
                    effects[3] = effects[2];
                }
                else if (Processes.IsSet((int)IngredientProcessResult.SplitRight)) {
                    effects[0] = effects[1];
                    effects[2] = effects[3];
                }
                break;
        }
    }

    /// <summary>
    /// Top and Bottom each keep a row, so the cut runs horizontally.
    /// </summary>
    public bool IsSplitHorizontally() {
        return Processes.IsSet((int)IngredientProcessResult.SplitTop) 
               || Processes.IsSet((int)IngredientProcessResult.SplitBottom);
    }
    
    /// <summary>
    /// Left and Right each keep a column, so the cut runs vertically.
    /// </summary>
    public bool IsSplitVertically() {
        return Processes.IsSet((int)IngredientProcessResult.SplitLeft) 
               || Processes.IsSet((int)IngredientProcessResult.SplitRight);
    }

    public InventoryUnit ToInventoryUnit() {
        return InventoryUnit.MakeIngredient(Id, Processes);
    }
    
    /// <summary>
    /// Splits on commas, dropping empty entries but not trimming spaces, and sets the bit of every
    /// process whose name matches exactly and whose input group is empty (any group) or equals the
    /// ingredient's group; unknown names are ignored, and null or empty input gives 0.
    /// </summary>
    public static UInt32 ParseProcesses(Database.Ingredient ingredient, string processNames) {
        if (string.IsNullOrEmpty(processNames)) return 0;
        var processes = new BitField32();
        var allProcesses = Database.GetItems<Database.IngredientProcess>();
        foreach (var processName in processNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
            foreach (var process in allProcesses) {
                if ((process.InputGroupId != Guid.Empty)
                    && (process.InputGroupId != ingredient.GroupId))
                    continue;
                if (process.ProcessName == processName)
                    processes.SetBits((int)process.Process, true);
            }
        }

        return processes.Value;
    }
    
    /// <summary>
    /// Returns true as soon as any ingredient in stock, or the result ingredient of any owned seed
    /// artifact, lists the effect; each artifact's SeedArtifact data is read from its prefab
    /// entity.
    /// </summary>
    public static bool IsMainEffectAvailable(PotionEffect effect) {
        var ownedIngredients = Inventory.GetIngredientsInStock();
        foreach (var ownedId in ownedIngredients) {
            var ownedIngredient = Database.GetItem<Database.Ingredient>(ownedId);
            if (Array.IndexOf(ownedIngredient.Effects, effect) != -1)
                return true;
        }
        
        // Check seed artifact results
        var em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var artifact in Artifacts.GetOwnedSeedArtifacts()) {
            var seedArtifactE = EntityPrefabManager.GetPrefab(artifact.Key);
            var seedArtifact = em.GetComponentData<SeedArtifact>(seedArtifactE);
            
            var seedResultIngredient = Database.GetItem<Database.Ingredient>(seedArtifact.ResultIngredient);
            if (Array.IndexOf(seedResultIngredient.Effects, effect) != -1)
                return true;
        }
        return false;
    }

    public static void GetNewUnlocks(Database.Ingredient ingredient, 
        out List<Guid> gainedRecipes, out List<PotionEffect> gainedEffects) {
        
        // Effects counted as already owned come only from the result ingredients of owned seed
        // artifacts, not from inventory stock.
        var ownedEffects = new HashSet<PotionEffect>();
        var em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var artifact in Artifacts.GetOwnedSeedArtifacts()) {
            var seedArtifactE = EntityPrefabManager.GetPrefab(artifact.Key);
            var seedArtifact = em.GetComponentData<SeedArtifact>(seedArtifactE);
            var seedResultIngredient = Database.GetItem<Database.Ingredient>(seedArtifact.ResultIngredient);
            foreach (var effect in seedResultIngredient.Effects)
                ownedEffects.Add(effect);
        }
        var newEffects = new HashSet<PotionEffect>(ownedEffects);
        foreach (var effect in ingredient.Effects)
            newEffects.Add(effect);
        
        // A recipe counts as available when both its Effect and its Element are in the set.
        var oldRecipes = new HashSet<Guid>(Database.GetItems<Database.PotionRecipe>()
            .Where(r => ownedEffects.Contains(r.Effect) && ownedEffects.Contains(r.Element))
            .Select(r => r.Id));
        var newRecipes = new HashSet<Guid>(Database.GetItems<Database.PotionRecipe>()
            .Where(r => newEffects.Contains(r.Effect) && newEffects.Contains(r.Element))
            .Select(r => r.Id));
            
        // Gained means available with the new ingredient but not before; recipes are sorted by
        // Guid for a stable order, while effects are left unsorted.
        gainedRecipes = newRecipes.Except(oldRecipes).OrderBy(n => n).ToList();
        gainedEffects = newEffects.Except(ownedEffects).ToList();
    }
}
