/*
 * Drives the construction flow through its own buttons and checks the results in the entity world.
 * A room is placed by choosing the Grotto style, pointing at a tile and selecting, then paid on
 * OK. The tests then resize it, remove it for a refund, refuse it when it overlaps or credits fall
 * short, and let workers finish rooms and content. Each test starts a new game and advances frames
 * after UI calls so the game's systems can act before anything is asserted. RoomAt and PlaceRoom
 * are internal, so other test classes reuse them.
 */
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using PixelCrushers.DialogueSystem;
using Xunit;

[Collection("Game")]
public class ConstructionTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;
    /// <summary>
    /// Read anew on each access, so a value kept in a local is a snapshot to compare later balances
    /// against.
    /// </summary>
    static int Credits => GameManager.Instance.GetGameState().Credits;


    /// <summary>
    /// Scans every Room entity for one whose Bounds match exactly, z and depth included. It yields
    /// Entity.Null when none match, which the tests use to tell a placed room from a missing or
    /// removed one.
    /// </summary>
    internal static Entity RoomAt(BoundsInt bounds) =>
        Em.CreateEntityQuery(typeof(Room)).ToEntityArray(Allocator.Temp).ToArray().FirstOrDefault(e => Em.GetComponentData<Room>(e).Bounds.Equals(bounds));

    // The Grotto's room button, then the room placed with its center at the given tile.
    internal static void PlaceRoom(int x, int y)
    {
        Construction.BuildRoom(GameManager.RoomManager.GetRoomStyle("RoomStyle_Grotto"));
        // The half-tile offset points at the middle of tile (x, y) rather than its corner.
        StartedGame.PointAt(x + 0.5f, y + 0.5f);
        Construction.roomBuilder.OnSelectButton();
    }

    [Fact]
    public void ARoomIsPlacedPaidForResizedRemovedWithItsRefundAndFinishedByAWorker()
    {
        StartedGame.NewGame();
        var credits = Credits;
        // PlaceRoom(12, 2) gives a 12x6 room centered on that tile: x from 6 to 17 and y from -1
        // to 4.
        var bounds = new BoundsInt(6, -1, 0, 12, 6, 1);

        PlaceRoom(12, 2);
        // Until OK, the game stays in the construction state with time paused.
        Assert.Equal(UIState.Construction, GameManager.UIManager.State);
        Assert.True(GameManager.Singletons.Get<GameTime>().IsPaused);
        Assert.Equal(860, Construction.statusPanel.TotalCost); // 500 and 10 a tile past the 6x6 least size
        Construction.statusPanel.OnOkButton();
        // The frames let the systems turn the accepted plan into a Room entity.
        StartedGame.Frames(3);

        var room = RoomAt(bounds);
        Assert.NotEqual(Entity.Null, room);
        Assert.Equal("RoomStyle_Grotto", Em.GetComponentData<Room>(room).BaseStyleId.ToString());
        Assert.True(Em.HasComponent<UnderConstruction>(room));
        Assert.Equal(credits - 860, Credits);
        // The room carries the work order a worker takes up to build it, and the order is typed
        // Construction.
        var order = Em.GetComponentData<ConstructionOrdered>(room).WorkOrder;
        Assert.Equal(WorkOrder.OrderType.Construction, Em.GetComponentData<WorkOrder>(order).Type);
        Assert.False(Construction.IsActive);
        Assert.False(GameManager.Singletons.Get<GameTime>().IsPaused);

        // Its right wall dragged two tiles in: smaller costs nothing.
        Construction.StartModify();
        // The frames let the resize handles spawn before one is looked up by the room's bounds.
        StartedGame.Frames(2);
        var roomId = Em.GetComponentData<RoomRendererState>(room).RoomId;
        var handle = Object.FindObjectsOfType<RoomResizeHandle>().Single(h => h.Bounds.Equals(bounds));
        var resizer = Construction.roomBuilder.handleManager;
        // Start, update with the new 10-wide bounds, and end make up one drag of the right wall.
        resizer.StartDrag(handle, roomId);
        resizer.DragUpdated(handle, roomId, new BoundsInt(6, -1, 0, 10, 6, 1));
        resizer.EndDrag(roomId, false);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        // The same entity now has the new bounds, so the room was resized rather than rebuilt.
        Assert.Equal(room, RoomAt(new BoundsInt(6, -1, 0, 10, 6, 1)));
        Assert.Equal(credits - 860, Credits);

        // Removed: half of what a 10x6 room costs comes back, once.
        Construction.StartModify();
        StartedGame.Frames(2);
        Construction.RemoveRoom(roomId);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);
        Assert.False(Em.Exists(room));
        // A 10x6 room has 60 tiles, 24 past the least size: 500 + 240 = 740, and half of that is
        // 370.
        Assert.Equal(credits - 860 + 370, Credits);

        // Built again, and a worker finishes it.
        PlaceRoom(12, 2);
        Construction.statusPanel.OnOkButton();
        room = RoomAt(bounds);
        Lua.Run("AddWorker(\"Bob\")");
        // The worker has up to 900 frames to remove UnderConstruction from the room.
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(room), 900);
        // The second build is charged the full 860 again.
        Assert.Equal(credits - 860 + 370 - 860, Credits);
    }

    // The shop removed while a customer is in it: the customer is set down in a room that stays, and the room goes with its refund.
    [Fact]
    public void ARoomRemovedWithACustomerInsideGoesOnceTheCustomerIsMovedToSafety()
    {
        StartedGame.NewGame();
        // The new game's shop spans x -8 to 3.
        var shop = RoomAt(new BoundsInt(-8, -1, 0, 12, 6, 1));
        var npcs = Em.CreateEntityQuery(typeof(Customer.State), typeof(NPC.State));
        // Waits until some customer's CurrentRoom is the shop, so the removal happens with it
        // inside.
        StartedGame.FramesUntil(() => npcs.ToComponentDataArray<NPC.State>(Allocator.Temp).Any(s => s.CurrentRoom == shop), 3000);
        var customer = npcs.ToEntityArray(Allocator.Temp).First(c => Em.GetComponentData<NPC.State>(c).CurrentRoom == shop);
        var credits = Credits;
        var errors = new System.Collections.Generic.List<string>();
        // Only errors and exceptions count here; logs and warnings are let through.
        void Log(string text, string trace, LogType type) { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        try
        {
            Construction.StartModify();
            StartedGame.Frames(2);
            Construction.RemoveRoom(Em.GetComponentData<RoomRendererState>(shop).RoomId);
            Construction.statusPanel.OnOkButton();
            StartedGame.FramesUntil(() => !Em.Exists(shop), 300);
            StartedGame.Frames(5);
        }
        finally
        {
            // Detaching in finally keeps the handler from collecting messages in later tests even
            // when a step throws.
            Debug.LogMessageReceived -= Log;
        }
        Assert.Equal(credits + 250 + 430, Credits); // the register's and cabinet's refund, and half of what the 12x6 room cost
        // No request to move an NPC to safety is left pending.
        Assert.Equal(0, Em.CreateEntityQuery(typeof(MoveNPCToSafePlace)).CalculateEntityCount());
        // The customer's room must still exist as a Room entity.
        Assert.True(Em.HasComponent<Room>(Em.GetComponentData<NPC.State>(customer).CurrentRoom));
        Assert.Empty(errors);
    }

    // At 8X a worker builds the content put down where she stands with no error: the laboratory kit she built is taken
    // away and put down again with its middle on her tile.
    [Fact]
    public void AWorkerBuildsTheContentItStandsAtAtEightTimesSpeed()
    {
        StartedGame.NewGame();
        Lua.Run("StartBuild() BuildRoom(\"Grotto\", 6, -1, 12, 6) EndBuild()");
        StartedGame.Frames(3);
        var time = Object.FindObjectOfType<TimePanel>();
        time.OnNormalSpeedButton(); // the Lua build leaves the game paused
        Lua.Run("AddWorker(\"Ann\", \"Worker Ash\", {1, 0, 0, 1, 1, 0})");
        // Picks the Laboratory Kit from the content picker opened by the research button.
        RoomContentTests.Pick(Construction.buttonPanel.OnResearchButton, "Laboratory Kit");
        StartedGame.PointAt(10.2f, 1.2f); // its bottom left at (9, 0): Ann, coming from the stairs, stops short of its middle at x 10
        Construction.roomContentBuilder.OnSelectButton();
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var kit = Em.CreateEntityQuery(typeof(LaboratoryKit), typeof(RoomContent)).GetSingletonEntity();
        // The first kit is built at normal speed before being removed, so the worker is left
        // standing near it.
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(kit), 900);
        Construction.StartModify();
        StartedGame.Frames(2);
        Construction.roomContentBuilder.OnRemoveButton(kit);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);

        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X
        // Collects any error logged while the kit is placed on the worker's tile and built at 8X.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            RoomContentTests.Pick(Construction.buttonPanel.OnResearchButton, "Laboratory Kit");
            StartedGame.PointAt(9.2f, 1.2f); // its middle at x 9, on Ann's tile
            Construction.roomContentBuilder.OnSelectButton();
            Construction.statusPanel.OnOkButton();
            StartedGame.Frames(3);
            kit = Em.CreateEntityQuery(typeof(LaboratoryKit), typeof(RoomContent)).GetSingletonEntity();
            StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(kit), 300);
        });
        // Normal speed is restored so later tests in the collection do not start fast.
        time.OnNormalSpeedButton();
        Assert.Empty(errors);
    }

    [Fact]
    public void AnOverlappingRoomIsRefusedShortCreditsAcceptNothingAndCancelRestoresTheHouse()
    {
        StartedGame.NewGame();
        var shop = new BoundsInt(-8, -1, 0, 12, 6, 1);
        // Baseline room count, compared again after the cancel.
        var rooms = Em.CreateEntityQuery(typeof(Room)).CalculateEntityCount();

        PlaceRoom(-2, 2); // over the shop
        // An overlapping room is not accepted, so the builder stays in its Move state.
        Assert.Equal(RoomBuilder.BuildState.Move, Construction.roomBuilder.State);
        Construction.statusPanel.OnCancelButton();
        // Cancel asks for confirmation before leaving construction.
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        Assert.False(Construction.IsActive);

        // Leaves the 100 credits that the next asserts expect.
        Lua.Run("AddCredits(-4900)");
        StartedGame.Frames(2);
        PlaceRoom(12, 2);
        Construction.statusPanel.OnOkButton(); // 860 of 100
        // OK is refused: construction stays active and nothing is charged.
        Assert.True(Construction.IsActive);
        Assert.Equal(100, Credits);

        Construction.statusPanel.OnCancelButton();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        Assert.False(Construction.IsActive);
        // Cancelling throws away the placed room, so only the house's original rooms remain and
        // the shop still stands.
        Assert.Equal(rooms, Em.CreateEntityQuery(typeof(Room)).CalculateEntityCount());
        Assert.NotEqual(Entity.Null, RoomAt(shop));
        Assert.Equal(100, Credits);
    }

    // Pointing at the shop shows its room button; its click opens the room's popup, a second click closes it.
    [Fact]
    public void ARoomsButtonOpensAndClosesItsPopup()
    {
        StartedGame.NewGame();
        var errors = new System.Collections.Generic.List<string>();
        // Unlike the other handlers, this one collects everything that is neither a plain log nor
        // a warning, assertions included.
        void Log(string text, string trace, LogType type) { if (type != LogType.Log && type != LogType.Warning) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        try
        {
            StartedGame.PointAt(-2.5f, 1.5f); // into the shop
            // The room button is the only SpriteButton whose click delegate targets
            // RoomPopupManager. It is clicked through IPointerClickHandler with no event data.
            var button = (UnityEngine.EventSystems.IPointerClickHandler)Object.FindObjectsOfType<SpriteButton>().Single(b => b.OnClick?.Target is RoomPopupManager);
            button.OnPointerClick(null);
            var popup = Object.FindObjectOfType<RoomPopup>();
            Assert.True(popup.IsVisible);
            Assert.Equal(RoomType.Shop, popup.TargetRoom.room.Type);
            // The title starts with the shop's localized room name.
            Assert.StartsWith(Localize.GetText(RoomManager.GetRoomName(RoomType.Shop).ToString()), popup.title.text);
            Assert.Contains("Purpose: <color=#5a5a5a>Shop</color>", popup.content.text);
            Assert.DoesNotContain("No translation", popup.title.text + popup.content.text);
            button.OnPointerClick(null);
            StartedGame.Frames(30);
            // Unity's overloaded equality reports a destroyed object as null, so this checks that
            // the popup was destroyed after the second click.
            Assert.True(popup == null);
        }
        finally
        {
            Debug.LogMessageReceived -= Log;
        }
        Assert.Empty(errors);
    }

    [Fact]
    public void TheFirstRoomOfAnEmptyHouseStandsOnTheGround()
    {
        StartedGame.NewGame(tutorialAnswer: -1); // the house is empty while the tutorial's question waits
        Assert.Equal(0, Em.CreateEntityQuery(typeof(Room)).CalculateEntityCount());

        PlaceRoom(12, 8); // a floor up: refused
        Assert.Equal(0, Em.CreateEntityQuery(typeof(Room)).CalculateEntityCount());
        StartedGame.PointAt(12.5f, 2.5f); // on the ground
        // The ground-level spot is accepted at once, so a room exists before OK.
        Construction.roomBuilder.OnSelectButton();
        Assert.Equal(1, Em.CreateEntityQuery(typeof(Room)).CalculateEntityCount());
        Construction.statusPanel.OnCancelButton();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        // Answers the tutorial's waiting question so the game does not stay blocked on it.
        GameManager.Tutorial.OnDialogue(1);
    }

    [Fact]
    public void LuaBuildsARoomWithItsContentFinishedAndFree()
    {
        StartedGame.NewGame();
        var credits = Credits;

        // Rooms and content built through Lua skip payment and construction.
        Lua.Run("StartBuild() BuildRoom(\"Grotto\", 6, -1, 12, 6) BuildContent(\"ShopCabinet\", 8, 0) EndBuild()");
        StartedGame.Frames(3);

        var room = RoomAt(new BoundsInt(6, -1, 0, 12, 6, 1));
        Assert.False(Em.HasComponent<UnderConstruction>(room));
        Assert.Equal(RoomType.Shop, Em.GetComponentData<Room>(room).Type);
        // The room's first content entry is the cabinet placed at (8, 0).
        var cabinet = Em.GetBuffer<RoomContentEntry>(room)[0].Value;
        Assert.False(Em.HasComponent<UnderConstruction>(cabinet));
        Assert.Equal(credits, Credits);
        Assert.False(Construction.IsActive);
    }

    [Fact]
    public void ThePlacedRoomsListEntryTakesTheCameraToItAndEscOpensThePauseMenuOnceConstructionEnds()
    {
        StartedGame.NewGame();
        var camera = GameManager.UIManager.MainCamera;

        PlaceRoom(12, 2);
        // The status panel lists exactly one entry, the room just placed.
        var entry = Construction.statusPanel.contentLayout.GetComponentsInChildren<ConstructionStatusElement>().Single();
        entry.OnButtonClick();
        StartedGame.Frames(2);
        Assert.Equal(new Vector2(12, 2), (Vector2)camera.transform.position); // the room's center
        // Entity panels stay blocked while construction is under way.
        Assert.True(GameManager.UIManager.BlockEntityPanels);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(2);

        // Once OK has ended construction, the pause action opens the menu, and resuming lets the
        // game run on.
        GameManager.Input.Actions.MainView.PauseMenu.Perform();
        StartedGame.Frames(2);
        Assert.True(GameManager.UIManager.menuPanel.IsVisible);
        GameManager.UIManager.menuPanel.OnResumeButton();
        StartedGame.Frames(2);
    }
}
