/*
 * Upgrades a loaded save to data version 14 by running one-shot migration steps against the
 * default ECS world and the SaveData object. ImportSave checks the save's version against each
 * threshold in ascending order and runs every step whose threshold the version is below, so a
 * version-5 save gets the steps for 6 through 14. Most steps query entities, copy them and their
 * components into native arrays, patch the copies, and write them back directly or through an
 * EntityCommandBuffer played back after the loop. The static constructor builds a table of old
 * prefab names and their replacements, which the grouped-prefab step reads. The room-content check
 * and the room lookup by position are not part of the ImportSave chain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;

public static class SaveFixes {
  /// <summary>
  /// Keyed by the old prefab name; each value holds the prefab name, prefab id and variant id that
  /// replace it. Filled once by the static constructor.
  /// </summary>
  private static Dictionary<string, PrefabRemap> _remappedPrefabs;

  /// <summary>
  /// The world must already hold the loaded entities, because every step queries it. Version 14
  /// returns at once, and a version above 14 passes no check, so it only logs. For example, a
  /// version-11 save runs ConvertContentBounds, AddEquipmentStateBuffer and UpdateCustomerSkins, in
  /// that order.
  /// </summary>
  public static void ImportSave(SaveData data) {
    if (data.Version == 14) return;

    Debug.Log($"Importing save version {data.Version} -> {14}");

    if (data.Version < 2) FixDuplicateRoomContent();
    if (data.Version < 3) FixDefaultRoomContentSkins();
    if (data.Version < 4) ConvertGroupedPrefabs();
    if (data.Version < 5) CleanupNPCInteractions();
    if (data.Version < 6) FixPotionDemand();
    if (data.Version < 7) AddGardeningSkill(data);
    if (data.Version < 8) AddCustomerReactionComponent();
    if (data.Version < 9) UpdateAlchemyLabs();
    if (data.Version < 10) FixTrendsetterSubgoals(data);
    if (data.Version < 11) UnlockGoalsAfterMilestone2(data);
    if (data.Version < 12) ConvertContentBounds(data);
    if (data.Version < 13) AddEquipmentStateBuffer();
    if (data.Version < 14) UpdateCustomerSkins();
  }

  /// <summary>
  /// Removes null and repeated entries from each room's content buffer. The loop runs backwards so
  /// RemoveAt never shifts an entry it has not yet visited, and the last occurrence is the one
  /// kept: [A, B, A, Null] becomes [B, A].
  /// </summary>
  public static void FixDuplicateRoomContent() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(Room), typeof(RoomContentEntry));
    var roomEntities = query.ToEntityArray(Allocator.Temp);

    // One set serves every room and is cleared per room, so only repeats within a single room
    // count as duplicates.
    var set = new NativeHashSet<Entity>(128, Allocator.Temp);

    foreach (var room in roomEntities) {
      set.Clear();
      var buffer = entityManager.GetBuffer<RoomContentEntry>(room);
      for (var i = buffer.Length - 1; i >= 0; i--) {
        if (set.Contains(buffer[i].Value) || buffer[i].Value == Entity.Null) {
          buffer.RemoveAt(i);
        } else {
          set.Add(buffer[i].Value);
        }
      }
    }

    query.Dispose();
  }

  /// <summary>
  /// For each room content entity whose mono prefab carries a Spine SkeletonAnimation and has no
  /// variant (VariantId is Guid.Empty), applies the first variant registered for its entity prefab
  /// id. Entities without a skeleton, and prefabs with no variant list, are left as they are.
  /// </summary>
  public static void FixDefaultRoomContentSkins() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab), typeof(MonoPrefab), typeof(AnimationSkin));
    var entities = query.ToEntityArray(Allocator.TempJob);
    var prefabs = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);
    var monoPrefabs = query.ToComponentDataArray<MonoPrefab>(Allocator.TempJob);
    var skins = query.ToComponentDataArray<AnimationSkin>(Allocator.TempJob);

    for (var i = 0; i < entities.Length; i++) {
      var go = GameManager.AssetManager.GetPrefab(monoPrefabs[i].AssetId.ToString());
      if (go.GetComponent<Spine.Unity.SkeletonAnimation>() == null) continue;
      var variants = PrefabVariantManager.GetVariants(prefabs[i].Id);
      if (variants != null && monoPrefabs[i].VariantId == Guid.Empty) {
        Debug.Log("Fixing prefab variant for " + go.name);
        PrefabVariantManager.ApplyVariant(entities[i], variants[0]);
      }
    }

    query.Dispose();
    entities.Dispose();
    prefabs.Dispose();
    monoPrefabs.Dispose();
    skins.Dispose();
  }

  /// <summary>
  /// Moves each constructible room content entity whose prefab name is in the remap table onto its
  /// replacement prefab. It applies the new prefab and variant, then writes the new prefab id into
  /// both ConstructionData and EntityPrefab so the two agree. For example, "Decor_SoulMask_Red"
  /// becomes "Decor_SoulMask_Big" with that entry's variant.
  /// </summary>
  public static void ConvertGroupedPrefabs() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab), typeof(ConstructionData));
    var entities = query.ToEntityArray(Allocator.TempJob);
    var prefabs = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);

    for (var i = 0; i < entities.Length; i++) {
      var prefab = prefabs[i];
      var prefabName = prefab.PrefabName.ToString();
      if (_remappedPrefabs.ContainsKey(prefabName)) {
        Debug.Log($"Fixing changed prefab: {entities[i]} {prefabName}");
        var remap = _remappedPrefabs[prefabName];
        PrefabVariantManager.ApplyVariant(entities[i], remap.PrefabId, remap.VariantId);
        var constructionData = entityManager.GetComponentData<ConstructionData>(entities[i]);
        constructionData.Id = remap.PrefabId;
        entityManager.SetComponentData(entities[i], constructionData);
        // Only Id and PrefabName change. The other EntityPrefab fields keep the values the query
        // copied out before the loop.
        var prefabData = prefabs[i];
        prefabData.Id = remap.PrefabId;
        prefabData.PrefabName = remap.PrefabName;
        entityManager.SetComponentData(entities[i], prefabData);
      }
    }

    query.Dispose();
    entities.Dispose();
    prefabs.Dispose();
  }

  /// <summary>
  /// Drops reservation entries whose NPC is null, no longer exists, or has lost NPC.State. It walks
  /// backwards so each RemoveAt leaves the entries still to be checked at their indices.
  /// </summary>
  public static void CleanupNPCInteractions() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(NPCInteraction.Reserved));
    var entities = query.ToEntityArray(Allocator.TempJob);

    foreach (var e in entities) {
      var buffer = entityManager.GetBuffer<NPCInteraction.Reserved>(e);
      for (var i = buffer.Length - 1; i >= 0; i--) {
        if (buffer[i].NPC == Entity.Null || !entityManager.Exists(buffer[i].NPC) || !entityManager.HasComponent<NPC.State>(buffer[i].NPC)) {
          buffer.RemoveAt(i);
        }
      }
    }

    query.Dispose();
    entities.Dispose();
  }

  /// <summary>
  /// Gives the entity that holds the ProductModifiers singleton a ProductDemand buffer, then has
  /// PotionDemand set up demand for an old save and refresh potion tags.
  /// </summary>
  public static void FixPotionDemand() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var e = GameManager.Singletons.GetEntity<ProductModifiers>();
    entityManager.AddBuffer<ProductDemand>(e);
    PotionDemand.InitializeOldSave();
    PotionDemand.UpdatePotionTags();
  }

  /// <summary>
  /// Pads each worker entity's skill buffer with zero-valued skills up to six entries. Hireable
  /// workers in the save data get a single zero Gardening entry only if they have fewer than six
  /// skills, so a ledger entry with four skills ends with five.
  /// </summary>
  public static void AddGardeningSkill(SaveData data) {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(Worker.State), typeof(Worker.Skill));
    var entities = query.ToEntityArray(Allocator.TempJob);

    foreach (var entity in entities) {
      var buffer = entityManager.GetBuffer<Worker.Skill>(entity);
      // Starting at the current length means a buffer of five gets one entry at index 5, and a
      // buffer of six or more gets none.
      for (var s = buffer.Length; s < 6; s++) {
        buffer.Add(new Worker.Skill { Value = 0 });
      }
    }

    entities.Dispose();
    query.Dispose();

    foreach (var worker in data.hireableWorkers) {
      if (worker.skills.Count < 6) {
        worker.skills.Add(new LedgerWorkerStatsSkills(Worker.SkillType.Gardening, 0));
      }
    }
  }

  /// <summary>
  /// Adds a default CustomerReaction to every entity with Customer.State. The None filter excludes
  /// customers that already carry one.
  /// </summary>
  public static void AddCustomerReactionComponent() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(new EntityQueryDesc {
      All = new ComponentType[] {
        ComponentType.ReadOnly<Customer.State>()
      },
      None = new ComponentType[] {
        ComponentType.ReadOnly<CustomerReaction>()
      }
    });
    entityManager.AddComponent<CustomerReaction>(query);
    query.Dispose();
  }

  /// <summary>
  /// Sets every alchemy lab's ingredient limit to 3 and switches on four process bits. Bits that
  /// are already set stay set, because these calls only turn bits on. The modified copy is written
  /// back per entity.
  /// </summary>
  public static void UpdateAlchemyLabs() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(AlchemyLab));
    var entities = query.ToEntityArray(Allocator.Temp);
    var labs = query.ToComponentDataArray<AlchemyLab>(Allocator.Temp);

    for (var i = 0; i < entities.Length; i++) {
      var lab = labs[i];
      lab.MaxIngredients = 3;
      lab.AllowedProcesses.SetBits((int)IngredientProcessResult.Divination, true);
      lab.AllowedProcesses.SetBits((int)IngredientProcessResult.BrewRestorative, true);
      lab.AllowedProcesses.SetBits((int)IngredientProcessResult.BrewPowerful, true);
      lab.AllowedProcesses.SetBits((int)IngredientProcessResult.BrewWidespread, true);
      entityManager.SetComponentData(entities[i], lab);
    }

    query.Dispose();
  }

  /// <summary>
  /// Removes the second subgoal of the saved Trendsetter goal when it has more than one. A
  /// three-subgoal list keeps its first and third. Saves without that goal are untouched.
  /// </summary>
  public static void FixTrendsetterSubgoals(SaveData data) {
    var goalId = Database.GetItem<Database.Goal>("Trendsetter").Id;
    if (data.Goals.TryGetValue(goalId, out var goal)) {
      if (goal.Subgoals.Count > 1) {
        goal.Subgoals.RemoveAt(1);
      }
    }
  }

  public static void UnlockGoalsAfterMilestone2(SaveData data) {
    UnlockPostMilestoneGoal(data, GameManager.Config.goals.fameGoals, 2);
    UnlockPostMilestoneGoal(data, GameManager.Config.goals.serviceGoals, 2);
    UnlockPostMilestoneGoal(data, GameManager.Config.goals.knowledgeGoals, 2);
  }

  /// <summary>
  /// Does nothing unless the milestone is Done. Otherwise it walks the ordered goal list from the
  /// start and stops at the first goal not saved as Done. If it reaches the goal tagged with this
  /// milestone first, it unlocks the next goal in the list when that goal is saved as Locked.
  /// Example: with [A(m1), B(m2), C], A Done and C Locked, i=0 passes and i=1 hits B, so C is
  /// unlocked. If A is not Done, the loop stops at i=0.
  /// </summary>
  public static void UnlockPostMilestoneGoal(SaveData data, StaticDataAsset[] goals, int milestone) {
    if (GameManager.Goals.GetMilestoneStatus(milestone) != Database.Goal.Status.Done) return;

    for (int i = 0; i < goals.Length; i++) {
      var goalData = Database.GetItem<Database.Goal>(goals[i].Id.Guid);
      // The milestone test comes before the Done test, so the milestone goal itself need not be
      // Done. When it is the last goal in the list, nothing is unlocked and the loop ends.
      if (goalData.Milestone == milestone && i+1 < goals.Length) {
        if (data.Goals.ContainsKey(goals[i+1].Id.Guid) && data.Goals[goals[i+1].Id.Guid].Status.Status == Database.Goal.Status.Locked) {
          GameManager.Goals.SetGoalStatus(goals[i+1].Id.Guid, Database.Goal.Status.Unlocked);
        }
        break;
      }

      if (!data.Goals.TryGetValue(goals[i].Id.Guid, out var savedGoal) || savedGoal.Status.Status != Database.Goal.Status.Done) {
        break;
      }
    }
  }

  /// <summary>
  /// Copies each room content's Bounds, both center and size, into WorldBounds. The writes are
  /// queued in a command buffer and applied after the loop.
  /// </summary>
  public static void ConvertContentBounds(SaveData data) {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(typeof(RoomContent));
    var ecb = new EntityCommandBuffer(Allocator.Temp);

    var entities = query.ToEntityArray(Allocator.Temp);
    var rooms = query.ToComponentDataArray<RoomContent>(Allocator.Temp);
    for (var i = 0; i < entities.Length; i++) {
      var content = rooms[i];
      content.WorldBounds = new Bounds(content.Bounds.center, content.Bounds.size);
      ecb.SetComponent(entities[i], content);
    }
    ecb.Playback(entityManager);

    query.Dispose();
  }

  /// <summary>
  /// Gives every entity with Equipment.Machine an empty EquipmentStateRecord buffer. Entities that
  /// already have one are skipped, so no entity gets a second buffer. The additions are queued and
  /// played back after the loop.
  /// </summary>
  public static void AddEquipmentStateBuffer() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(new EntityQueryDesc {
      Any = new ComponentType[] {
        ComponentType.ReadOnly<Equipment.Machine>(),
      }
    });
    var entities = query.ToEntityArray(Allocator.Temp);
    var ecb = new EntityCommandBuffer(Allocator.Temp);

    foreach (var entity in entities) {
      if (!entityManager.HasComponent<EquipmentStateRecord>(entity)) {
        ecb.AddBuffer<EquipmentStateRecord>(entity);
      }
    }
    ecb.Playback(entityManager);

    query.Dispose();
  }

  /// <summary>
  /// Rebuilds each customer's default skin name from its profile. It parses the current name into a
  /// prefix, a character name and a number, then builds prefix + "Customer " + name + " " +
  /// profile. It picks at random among the skins of the "Customer NPC" skeleton that start with
  /// that text. Example: "Customer Ann 3" with a profile printing "Rich" looks for skins starting
  /// with "Customer Ann Rich".
  /// </summary>
  public static void UpdateCustomerSkins() {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var query = entityManager.CreateEntityQuery(new EntityQueryDesc {
      All = new ComponentType[] {
        ComponentType.ReadOnly<Customer.State>(),
        ComponentType.ReadOnly<AnimationSkin>(),
      }
    });
    // Loaded synchronously, so the skin list is ready before the loop. It is released at the end,
    // after playback.
    var source = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("Customer NPC").WaitForCompletion();
    var skins = source.GetComponent<Spine.Unity.SkeletonAnimation>().Skeleton.Data.Skins;

    var entities = query.ToEntityArray(Allocator.Temp);
    var states = query.ToComponentDataArray<Customer.State>(Allocator.Temp);
    var animations = query.ToComponentDataArray<AnimationSkin>(Allocator.Temp);

    var ecb = new EntityCommandBuffer(Allocator.Temp);
    var regex = new System.Text.RegularExpressions.Regex(@"(.*)Customer (\w*) (\d*)");
    var matchingSkins = new List<string>();

    for (var i = 0; i < entities.Length; i++) {
      var animSkin = animations[i];
      var match = regex.Match(animations[i].DefaultSkinName.ToString());
      var prefix = match.Groups[1].Value;
      var charName = match.Groups[2].Value;
      var variant = match.Groups[3].Value;
      var expected = prefix + "Customer " + charName + " " + states[i].Profile.ToString();

      matchingSkins.Clear();
      foreach (var skin in skins) {
        if (skin.Name.StartsWith(expected)) {
          matchingSkins.Add(skin.Name);
        }
      }

      // With no match, the error is logged and the built name itself is still stored as the
      // default skin.
      if (matchingSkins.Count > 0) {
        expected = matchingSkins[UnityEngine.Random.Range(0, matchingSkins.Count)];
      } else {
        UnityEngine.Debug.LogError("No skin match found: " + expected);
      }
      animSkin.DefaultSkinName = expected;
      ecb.SetComponent(entities[i], animSkin);
      // Queues an AnimationChange event in the same command buffer, flagged to set the skin and
      // rebuild it, for this customer.
      GameEvent.Create<AnimationChange>(ecb, new AnimationChange {
        Entity = entities[i],
        Flags = AnimationUpdateFlags.Skin | AnimationUpdateFlags.RebuildSkin
      });
    }

    ecb.Playback(entityManager);

    query.Dispose();
    UnityEngine.AddressableAssets.Addressables.Release(source);
  }

  /// <summary>
  /// Repairs room content entities whose Room is null by finding the room that contains the
  /// truncated center of their WorldBounds; a center of (3.7, -1.2) checks cell (3, -1, 0). Content
  /// with no such room is destroyed. Otherwise Room is set, and a RoomContentEntry is appended to
  /// that room's buffer if one is not already there. The content type comes from ConstructionData,
  /// which such content must carry. All changes are applied in one playback at the end.
  /// </summary>
  public static void VerifyRoomContent() {
    var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
    var roomQuery = entityManager.CreateEntityQuery(typeof(Room));
    var contentQuery = entityManager.CreateEntityQuery(typeof(RoomContent));
    var buffer = new EntityCommandBuffer(Allocator.Temp);

    var roomEntities = roomQuery.ToEntityArray(Allocator.Temp);
    var rooms = roomQuery.ToComponentDataArray<Room>(Allocator.Temp);

    var entities = contentQuery.ToEntityArray(Allocator.Temp);
    var content = contentQuery.ToComponentDataArray<RoomContent>(Allocator.Temp);
    for (var i = 0; i < content.Length; i++) {
      var c = content[i];
      if (c.Room == Entity.Null) {
        Debug.Log($"FIX CONTENT {entities[i]}");
        var room = RoomAtPosition(new Vector3Int((int)c.WorldBounds.center.x, (int)c.WorldBounds.center.y, 0), roomEntities, rooms);
        if (room == Entity.Null) {
          Debug.Log(" -> no room");
          buffer.DestroyEntity(entities[i]);
        } else {
          c.Room = room;
          Debug.Log($" -> room {room}");
          var roomContent = entityManager.GetBuffer<RoomContentEntry>(room);
          var hasEntry = false;
          foreach (var v in roomContent) {
            if (v.Value == entities[i]) {
              Debug.Log(" -> buffer ok");
              hasEntry = true;
              break;
            }
          }
          if (!hasEntry) {
            var ctype = entityManager.GetComponentData<ConstructionData>(entities[i]);
            Debug.Log($" -> add entry, type = {ctype.ContentType}");
            buffer.AppendToBuffer(room, new RoomContentEntry {
              Value = entities[i],
              ContentType = ctype.ContentType,
            });
          }
          buffer.SetComponent(entities[i], c);
        }
      }
    }
    buffer.Playback(entityManager);
  }

  /// <summary>
  /// Linear scan that returns the first room whose bounds contain the cell, so where rooms overlap,
  /// query order decides. Returns Entity.Null when no room matches.
  /// </summary>
  static Entity RoomAtPosition(Vector3Int pos, NativeArray<Entity> rooms, NativeArray<Room> roomData) {
    for (var i = 0; i < rooms.Length; i++) {
      var r = roomData[i];
      if (r.Bounds.Contains(pos)) {
        return rooms[i];
      }
    }
    return Entity.Null;
  }

  class PrefabRemap {
    public string PrefabName;
    public Guid PrefabId;
    public Guid VariantId;
  }

  /// <summary>
  /// Runs before the class is first used, so the table is ready for ConvertGroupedPrefabs.
  /// Dictionary.Add throws on a repeated key, so each old name may appear only once. Several old
  /// names share one target prefab id and differ only in variant id.
  /// </summary>
  static SaveFixes() {
    var remaps = new Dictionary<string, PrefabRemap>();
    remaps.Add("Decor_SoulMask_Green", new PrefabRemap {PrefabName = "Decor_SoulMask_Small", PrefabId = new Guid("e4a27040-8c58-4825-b923-b67f8ea3100e"), VariantId = new Guid("8b0d56b8-20e9-48bb-ae80-c1af81a2a5ec")});
    remaps.Add("Decor_SoulMask_Yellow", new PrefabRemap {PrefabName = "Decor_SoulMask_Small", PrefabId = new Guid("e4a27040-8c58-4825-b923-b67f8ea3100e"), VariantId = new Guid("610de7b9-bffe-4a28-94f7-568b9bf559ac")});
    remaps.Add("Decor_SoulMask_Red", new PrefabRemap {PrefabName = "Decor_SoulMask_Big", PrefabId = new Guid("40f65df2-873a-4e12-88ba-93e89581ee16"), VariantId = new Guid("b3da21de-206c-4334-939f-b0124df67fc2")});
    remaps.Add("Decor_InfortisementScroll_Green", new PrefabRemap {PrefabName = "Decor_InfortisementScroll", PrefabId = new Guid("aa48aa97-b1f4-44f1-a10c-f0974ad7b4af"), VariantId = new Guid("09364621-f09f-4e15-8be6-d3e21d83280a")});
    remaps.Add("Decor_InfortisementScroll_Purple", new PrefabRemap {PrefabName = "Decor_InfortisementScroll", PrefabId = new Guid("aa48aa97-b1f4-44f1-a10c-f0974ad7b4af"), VariantId = new Guid("e0d5f28d-c6e9-4402-aafd-d179c2356be4")});
    remaps.Add("Decor_InfortisementScroll_Red", new PrefabRemap {PrefabName = "Decor_InfortisementScroll", PrefabId = new Guid("aa48aa97-b1f4-44f1-a10c-f0974ad7b4af"), VariantId = new Guid("265b10f8-6e11-47d8-8aa6-3075daf55d92")});
    remaps.Add("Decor_MagicCatBanner", new PrefabRemap {PrefabName = "Decor_Banner", PrefabId = new Guid("c31e4577-623c-4671-bf26-a15f703b7870"), VariantId = new Guid("9720b5ef-4b32-411d-96df-6c43d8218103")});
    remaps.Add("Decor_Banner_Tree_Of_Life", new PrefabRemap {PrefabName = "Decor_Banner", PrefabId = new Guid("c31e4577-623c-4671-bf26-a15f703b7870"), VariantId = new Guid("39d8f21e-d9bd-45e6-8a70-e17c279a0bb6")});
    remaps.Add("Decor_Banner_Howling_Wolf", new PrefabRemap {PrefabName = "Decor_Banner", PrefabId = new Guid("c31e4577-623c-4671-bf26-a15f703b7870"), VariantId = new Guid("e75e36a0-c14d-44d8-90f5-83ec74daf44b")});
    remaps.Add("Decor_DeerHead", new PrefabRemap {PrefabName = "Decor_WallDecor", PrefabId = new Guid("e1f7219f-49c0-4413-af6f-75010a8b2141"), VariantId = new Guid("cc5d1119-489d-4564-9a37-d28aa5f3d464")});
    remaps.Add("Decor_Mr-portrait", new PrefabRemap {PrefabName = "Decor_Painting", PrefabId = new Guid("4e96d2a9-ebfa-456d-baa5-1f17ada336e2"), VariantId = new Guid("b2984d85-b90f-4a33-85e9-760181fd38b1")});
    remaps.Add("DepartmentSign_Provisions", new PrefabRemap {PrefabName = "DepartmentSign", PrefabId = new Guid("93964e71-c933-4090-9d69-45f01c00d50a"), VariantId = new Guid("c63ed873-fb08-44a2-862e-6ccbce1c279c")});
    remaps.Add("DepartmentSign_Sorcery", new PrefabRemap {PrefabName = "DepartmentSign", PrefabId = new Guid("93964e71-c933-4090-9d69-45f01c00d50a"), VariantId = new Guid("4c6a4777-d63b-4ef7-829c-e99a6ad6391c")});
    _remappedPrefabs = remaps;
  }
}
