/*
 * Drives monsters through a running game: each test starts a new game, spawns a monster through
 * the Lua bridge, then waits frame by frame for ECS state such as the NPC.Idle or Monster.Banished
 * components, the KnockedOut flag, or the entity ceasing to exist. Popups are opened by finding
 * the monster's spawned GameObject from its MonoPrefabState spawn index and clicking its trigger,
 * and picker entries are chosen by invoking their button's onClick directly. Three fast-forward
 * presses take time to 8X so worker tasks finish within the frame limits, and normal speed is set
 * again before those tests end. The last test hooks Unity's log to catch the error for an unknown
 * monster type.
 */
using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Xunit;

/// <summary>
/// Grouped with the other "Game" classes so xUnit runs them one after another rather than in
/// parallel, since they all drive the same default world.
/// </summary>
[Collection("Game")]
public class MonsterTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    /// <summary>
    /// A new query is built on every access, so each read sees the entities of the world as it is
    /// at that moment.
    /// </summary>
    static EntityQuery Monsters => Em.CreateEntityQuery(typeof(Monster));

    [Fact]
    public void AnOgreSpawnedByLuaWandersAndIsBanishedOutOfTheHouse()
    {
        StartedGame.NewGame();
        Lua.Run("SpawnMonster(\"Ogre\")");
        // Two frames let the spawn request become a Monster entity before it is queried.
        StartedGame.Frames(2);
        // Single fails the test if the spawn produced no monster or more than one.
        var ogre = Monsters.ToEntityArray(Allocator.Temp).Single();
        Assert.Equal(MonsterType.Ogre, Em.GetComponentData<Monster>(ogre).Type);
        // The spawn position is kept to prove below that the ogre actually moved.
        var start = Em.GetComponentData<Translation>(ogre).Value;
        StartedGame.FramesUntil(() => Em.HasComponent<NPC.Idle>(ogre), 300); // walked in from the street and idles
        var monster = Em.GetComponentData<Monster>(ogre);
        Assert.NotEqual(start.x, Em.GetComponentData<Translation>(ogre).Value.x);
        // The ogre must stand inside its wander range with half a unit of slack, e.g. MinX 2 and
        // MaxX 10 accept any x from 1.5 to 10.5.
        Assert.InRange(Em.GetComponentData<Translation>(ogre).Value.x, monster.MinX - 0.5f, monster.MaxX + 0.5f);

        Lua.Run("BanishMonsters()");
        // Banishing is expected to mark the ogre within 10 frames; removal of the entity can take
        // far longer.
        StartedGame.FramesUntil(() => Em.HasComponent<Monster.Banished>(ogre), 10);
        StartedGame.FramesUntil(() => !Em.Exists(ogre), 400); // runs back out to the street and is gone
    }

    [Fact]
    public void AWardingPotionChosenInTheOgresPopupIsThrownByAWorkerAndBanishesIt()
    {
        StartedGame.NewGame();
        // Sage and Garlic must resolve to the WardingPotion base recipe, checked next, or the
        // ogre's picker would not offer it.
        var ward = StorageTests.Designed("Ward", "Sage", "Garlic");
        Assert.Equal(Database.GetItem<Database.PotionRecipe>("WardingPotion").Id, ward.BaseRecipeId);
        // Two potions are made so the count can be seen dropping by exactly one when a worker
        // throws one.
        Lua.Run("MakePotions(\"Ward\", 2) AddWorker(\"Bob\")");
        Lua.Run("SpawnMonster(\"Ogre\")");
        StartedGame.Frames(2);
        var ogre = Monsters.ToEntityArray(Allocator.Temp).Single();
        StartedGame.FramesUntil(() => Em.HasComponent<NPC.Idle>(ogre), 300);
        Assert.Equal(2, StorageTests.InStorage(ward.Id));

        // the ogre clicked: its popup's potion picker offers the warding potion in stock; the potion clicked
        var ogreObject = GameManager.AssetManager.GetSpawnedObject(Em.GetComponentData<MonoPrefabState>(ogre).SpawnIndex).gameObject;
        ogreObject.GetComponent<MonoPrefabPopupTrigger>().OnClick();
        // The "Ward" entry is picked by its product name and its onClick invoked as a player click
        // would.
        UnityEngine.Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Ward").button.onClick.Invoke();
        StartedGame.Frames(2);
        Assert.Null(UnityEngine.Object.FindObjectOfType<BanishPotionPicker>());
        // Exactly one banish task must exist, showing the choice became a single order.
        Assert.Equal(1, Em.CreateEntityQuery(typeof(WorkerTaskBanishMonster)).CalculateEntityCount()); // the order went to Bob

        var time = UnityEngine.Object.FindObjectOfType<TimePanel>();
        // Each press doubles the speed, 1X to 2X to 4X to 8X, with two frames after each so the
        // press registers.
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X

        StartedGame.FramesUntil(() => Em.HasComponent<Monster.Banished>(ogre), 300); // fetched, carried over and thrown
        // One of the two stocked potions is gone, the one that was thrown.
        Assert.Equal(1, StorageTests.InStorage(ward.Id)); // the thrown potion left the warehouse
        StartedGame.FramesUntil(() => !Em.Exists(ogre), 400);
        time.OnNormalSpeedButton();
    }

    [Fact]
    public void ASkeletonSentHomeWithoutAPotionIsKnockedOutAndReforms()
    {
        StartedGame.NewGame();
        // The skeleton needs crew quarters with a bed to rise in, so the room and bed are built
        // before it spawns.
        Lua.Run("BuildRoom(\"Grotto\", 6, -1, 12, 6) BuildContent(\"CrewBed\", 7, -1) AddWorker(\"Bob\")"); // crew quarters for it to rise in
        StartedGame.Frames(3);
        Lua.Run("SpawnMonster(\"Skeleton\")");
        StartedGame.Frames(2);
        var skeleton = Monsters.ToEntityArray(Allocator.Temp).Single();
        StartedGame.FramesUntil(() => Em.HasComponent<NPC.Idle>(skeleton), 300);

        // its popup offers sending it home; that clicked
        var skeletonObject = GameManager.AssetManager.GetSpawnedObject(Em.GetComponentData<MonoPrefabState>(skeleton).SpawnIndex).gameObject;
        skeletonObject.GetComponent<MonoPrefabPopupTrigger>().OnClick();
        UnityEngine.Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Send it home").button.onClick.Invoke();
        var time = UnityEngine.Object.FindObjectOfType<TimePanel>();
        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X

        // Sending it home without a potion sets KnockedOut instead of adding Monster.Banished, as
        // the next line checks.
        StartedGame.FramesUntil(() => Em.GetComponentData<Monster>(skeleton).KnockedOut, 300); // Bob walks up and throws
        Assert.False(Em.HasComponent<Monster.Banished>(skeleton));
        // The flag clears again once its time out is over, and the entity still exists, so it
        // reformed rather than being removed.
        StartedGame.FramesUntil(() => !Em.GetComponentData<Monster>(skeleton).KnockedOut, 300); // its time out: reformed
        Assert.True(Em.Exists(skeleton));
        time.OnNormalSpeedButton();
    }

    [Fact]
    public void ACustomerComingNearAGhostInTheShopIsSpooked()
    {
        StartedGame.NewGame();
        // a ghost haunts a shop room without a cash register: a second shop room beside the first
        Lua.Run("StartBuild() BuildRoom(\"Grotto\", 6, -1, 12, 6) BuildContent(\"ShopCabinet\", 8, 0) EndBuild()");
        // The Lua build leaves the game paused, so normal speed is set for customers to arrive.
        UnityEngine.Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
        StartedGame.Frames(2);
        Lua.Run("SpawnMonster(\"Ghost\")");
        StartedGame.Frames(2);
        // The ghost appears at x 8, the same x as the ShopCabinet placed in the new room.
        Assert.Equal(8f, Em.GetComponentData<Translation>(Monsters.GetSingletonEntity()).Value.x); // two tiles into the new room
        var spooked = Entity.Null;
        // The lambda assigns spooked as it searches; FirstOrDefault yields Entity.Null while no
        // customer has the Shock mood bit, so the wait runs until one does, up to 4000 frames.
        StartedGame.FramesUntil(() => (spooked = Em.CreateEntityQuery(typeof(Customer.State)).ToEntityArray(Allocator.Temp).ToArray()
            .FirstOrDefault(c => (Em.GetComponentData<Customer.State>(c).Mood & Customer.Mood.Shock) != 0)) != Entity.Null, 4000);
        // Two more frames let the reaction and move modifier be set on the spooked customer.
        StartedGame.Frames(2);
        Assert.Equal("Customer/Reaction/Spooked", Em.GetComponentData<CustomerReaction>(spooked).TextKey.ToString());
        Assert.Equal("Exit Shock Run", Em.GetComponentData<NPCMoveModifier>(spooked).WalkAnimation.ToString());
    }

    [Fact]
    public void AnUnknownMonsterTypeIsLoggedAndNothingSpawns()
    {
        StartedGame.NewGame();
        var before = Monsters.CalculateEntityCount();
        string error = null;
        // Only error messages replace the captured text; other log types keep the previous value.
        Action<string, string, LogType> log = (text, _, type) => error = type == LogType.Error ? text : error;
        Debug.LogMessageReceived += log;
        Lua.Run("SpawnMonster(\"Dragon\")");
        // The handler is removed right after the Lua call, so only an error logged during that
        // call is caught.
        Debug.LogMessageReceived -= log;
        StartedGame.Frames(2);
        Assert.Contains("Invalid monster type", error);
        // The monster count is unchanged, so the failed spawn created nothing.
        Assert.Equal(before, Monsters.CalculateEntityCount());
    }
}
