/*
 * Builds and shows a popup describing one room: its purpose, size, customer access, crew quarters
 * capacity, assigned workers, customer time cost and a breakdown of its rating. A room is targeted
 * either by entity or by a room-builder id. UpdateText reads the Room data from the entity manager
 * or from the construction room builder, rebuilds the rich text and then hands the target to the
 * style selector. While construction is active the rating is recomputed from pending contents;
 * otherwise the stored rating is shown with its sources. Style picks come back through
 * SetRoomStyle, and Hide notifies OnHide, fades out and releases the addressable instance.
 */
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Unity.Collections;
using Unity.Mathematics;
using DG.Tweening;
using UnityEngine;

public class RoomPopup : MonoUIPanel, IHideable
{
    public TMPro.TextMeshProUGUI title;
    public TMPro.TextMeshProUGUI content;
    public RoomStyleSelector styleSelector;

    /// <summary>
    /// Invoked once per Hide of a visible popup, after the target has been cleared.
    /// </summary>
    public System.Action<RoomPopup> OnHide;

    public bool IsVisible { get; private set; }
    public RoomPopupManager.TargetRoom TargetRoom => _room;

    /// <summary>
    /// Current target; Clear on hide empties both roomEntity and roomId, so TargetRoom then equals
    /// no room.
    /// </summary>
    RoomPopupManager.TargetRoom _room;
    
    public void Show(Entity room)
    {
        // Setup runs only on the first show; later calls while visible just retarget and refresh
        // the text, so the selector callback is not bound again.
        if (!IsVisible)
        {
            Show();
            GetComponent<CanvasGroup>().alpha = 1.0f;   // The animation makes it invisible, so let's make it visible.
            IsVisible = true;
            styleSelector.OnStyleChanged = SetRoomStyle;
        }

        AudioManager.PlayAudio("ui_ledger_open", this.gameObject);

        // Targeting by entity sets roomId to -1, so SetRoomStyle later resolves the id from
        // RoomRendererState.
        _room = new RoomPopupManager.TargetRoom();
        _room.SetEntity(room);
        UpdateText();
    }

    public void Show(RoomPopupManager.TargetRoom room)
    {
        if (!IsVisible)
        {
            Show();
            GetComponent<CanvasGroup>().alpha = 1.0f;   // The animation makes it invisible, so let's make it visible.
            IsVisible = true;
            styleSelector.OnStyleChanged = SetRoomStyle;
        }
       
        AudioManager.PlayAudio("ui_ledger_open", this.gameObject);

        // Add tutorial graphics
        RectTransform tutRect;
        // Registers the panel and its text rect as tutorial highlight targets.
        if (GetComponent<RectTransform>() != null) 
        {
            tutRect = GetComponent<RectTransform>();
            GameManager.Tutorial.Graphics.AddGraphicRect("CB_16", "roompopuppanel", tutRect, false);
        }
        if ((content).GetComponent<RectTransform>() != null) 
        {
            tutRect = content.GetComponent<RectTransform>();
            GameManager.Tutorial.Graphics.AddGraphicRect("CB_16", "roompopuptext", tutRect, false);
        }

        // Update the status of the tutorial bark graphic
        GameManager.Tutorial.SetBarkGraphicState("CB_16", 4);

        // The struct is stored as given, so both roomEntity and roomId may be set when it comes
        // from the build-mode lookup.
        _room = room;
        UpdateText();
    }

    public override void Hide()
    {
        // The guard makes repeated Hide calls harmless: sound, callback and release each happen
        // once per show.
        if (IsVisible)
        {
            AudioManager.PlayAudio("ui_ledger_close", this.gameObject);

            // Update the status of the tutorial bark graphic
            GameManager.Tutorial.SetBarkGraphicState("CB_16", 5);

            IsVisible = false;
            // Cleared before OnHide runs, so a listener comparing TargetRoom sees an empty target.
            _room.Clear();
            base.Hide();
            OnHide?.Invoke(this);
            
            // We need to manually release the instance when it fades, otherwise we just have a visual 
            // element on the screen that's inactive and won't respond to input.
            GetComponent<CanvasGroup>().DOFade(0.0f, 0.1f).OnComplete(() =>
            {
                UnityEngine.AddressableAssets.Addressables.ReleaseInstance(gameObject);
            });
        }
    }

    public void UpdateText()
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // An entity gives the live component; without one the room exists only in the construction
        // room builder and is looked up by roomId.
        if (_room.roomEntity != Entity.Null)
        {
            _room.room = em.GetComponentData<Room>(_room.roomEntity);
        }
        else
        {
            _room.room = GameManager.ConstructionManager.roomBuilder.Rooms[_room.roomId].room;
        }
        Room r = _room.room;

        var style = GameManager.RoomManager.GetRoomStyle(r.BaseStyleId.ToString());        
        var builder = new System.Text.StringBuilder();

        string styleName = style.LocalizedName;
        // These room types show a localized room-type label in place of the base style's name.
        if (r.Type == RoomType.Arboretum ||
            r.Type == RoomType.Dungeon ||
            r.Type == RoomType.Production)
        {
            styleName = Localize.GetText("RoomType/Production");
        }
        else if (r.Type == RoomType.ResearchWorkshop ||
                 r.Type == RoomType.AlchemyLab)
        {
            styleName = Localize.GetText("RoomType/Research");
        }
        else if (r.Type == RoomType.Shop)
        {
            styleName = Localize.GetText("RoomType/Shop");
        }
        else if (r.Type == RoomType.CrewQuarters)
        {
            styleName = Localize.GetText("RoomType/CrewQuarters");
        }
        else if (r.Type == RoomType.Marketing)
        {
            styleName = Localize.GetText("RoomType/MarketingOffice");
        }
        else if (r.Type == RoomType.Sales)
        {
            styleName = Localize.GetText("RoomType/SalesOffice");
        }

        string purpose = Localize.GetText("Room/Purpose");
        builder.Append($"{purpose} <color=#5a5a5a>{styleName}</color>\n");

        var roomName = Localize.GetText(RoomManager.GetRoomName(_room.room.Type).ToString());
        // Both axes shrink by 2, so bounds of 8 by 6 show as (6 x 4).
        string roomSizeText = $"({r.Bounds.size.x - 2} x {r.Bounds.size.y - 2})";
        // The instance number is added only for a typed room whose entity carries
        // PrefabInstanceId; id 3 gives "Name 3 (6 x 4)".
        if (_room.room.Type != RoomType.None && _room.roomEntity != Entity.Null && em.HasComponent<PrefabInstanceId>(_room.roomEntity))
        {
            int count = em.GetComponentData<PrefabInstanceId>(_room.roomEntity).Id;
            title.text = $"{roomName} {count.ToString()} {roomSizeText}";
        }
        else
        {
            title.text = $"{roomName} {roomSizeText}";
        }

        if (r.Type == RoomType.CrewQuarters)
        {
            AddCrewQuartersDetails(em, builder);
        }

        // Assigned workers live in the entity's buffer, so rooms known only by builder id skip
        // this part.
        if (_room.roomEntity != Entity.Null)
        {
            AddWorkerAssignments(em, builder);
        }

        builder.AppendFormat("{0} <color=#5a5a5a>{1}</color>\n",
            Localize.GetText("Room/CustomerAccess"),
            r.AllowCustomers ? Localize.GetText("UI/Yes") : Localize.GetText("UI/No"));

        int roomRating;
        string roomRatingText;
        // Construction mode recomputes and clamps the rating from pending contents; otherwise the
        // room's stored Rating is used and only its sources are listed.
        if (GameManager.ConstructionManager.IsActive)
        {
            roomRatingText = AddBuildingRoomRatings(em, out roomRating);
        }
        else
        {
            roomRating = (int)_room.room.Rating;
            roomRatingText = AddLiveRoomRatings(em);
        }
        // The customer time cost needs the rating, so it is computed after it but appended before
        // the rating breakdown.
        if (r.AllowCustomers)
        {
            AddCustomerAPCost(em, roomRating, builder);
        }
        builder.Append(roomRatingText);

        content.text = builder.ToString();

        // Runs last so the selector starts from the freshly loaded room data.
        styleSelector.SetRoom(_room);
    }

    /// <summary>
    /// Style selector callback: the one wall style id is copied into look, floor, ceiling and wall
    /// ids, the background id is set, and the change is written to the entity, to the room builder
    /// during construction, and to the renderer.
    /// </summary>
    public void SetRoomStyle(string wallName, string bgName)
    {
        // Update the style
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        RoomBuilder roomBuilder = GameManager.ConstructionManager.roomBuilder;
        Entity roomEntity = _room.roomEntity;
        // Rooms known only by id take their entity from the room builder.
        if (roomEntity == Entity.Null)
        {
            roomEntity = roomBuilder.Rooms[_room.roomId].entity;
        }

        _room.room.RoomLookId = wallName;
        _room.room.FloorStyleId = wallName;
        _room.room.CeilingStyleId = wallName;
        _room.room.WallStyleId = wallName;
        _room.room.BackgroundId = bgName;
        em.SetComponentData(roomEntity, _room.room);

        var buildstate = em.HasComponent<UnderConstruction>(roomEntity) ? RoomBuildState.Building : RoomBuildState.Built;
        // Entity-targeted rooms start with roomId -1; the id is read from the renderer state so
        // the builder update and redraw can use it.
        if (_room.roomId == -1)
        {
            _room.roomId = em.GetComponentData<RoomRendererState>(roomEntity).RoomId;
        }        
        if (GameManager.ConstructionManager.IsActive)
        {
            roomBuilder.SetRoomData(_room.roomId, _room.room);
        }
        GameManager.RoomManager.RedrawRoom(_room.roomId, _room.room, buildstate);

        em.RemoveComponent<RoomGraph.State>(roomEntity);
    }

    /// <summary>
    /// Appends free beds as available/total, e.g. capacity 6 with 2 resting workers shows "4/6",
    /// then one line per kind of equipment that adds crew capacity.
    /// </summary>
    private void AddCrewQuartersDetails(EntityManager manager, System.Text.StringBuilder builder)
    {
        Entity roomEntity = _room.roomEntity;
        if (roomEntity == Entity.Null)
        {
            roomEntity = GameManager.ConstructionManager.roomBuilder.Rooms[_room.roomId].entity;
        }

        if (roomEntity != Entity.Null && manager.HasComponent<CrewQuarters>(roomEntity))
        {
            var cq = manager.GetComponentData<CrewQuarters>(roomEntity);
            var restingWorkers = manager.GetBuffer<Room.RestingWorker>(roomEntity);
            string fontName = Localize.GetFontName("Default");
            int capacity = cq.Capacity - restingWorkers.Length;
            string capacityText = $"{capacity}/{cq.Capacity}";
            builder.AppendFormat(Localize.GetText("RoomDetails/CrewQuarters/Capacity/Available"), capacityText);
            builder.Append("\n<size=-8><color=#5a5a5a><font=\"" + fontName + "\">");
            if (restingWorkers.Length > 0)
            {
                builder.AppendFormat(Localize.GetText("RoomDetails/CrewQuarters/Capacity/RestingWorkers"), restingWorkers.Length);
                builder.Append("\n");
            }
        }

        var lookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
        var equipmentDescriptions = new System.Collections.Generic.Dictionary<string, int>();

        var contents = manager.GetBuffer<RoomContentEntry>(roomEntity);
        foreach(var contentEntity in contents)
        {
            // Content still planned or under construction does not count toward capacity yet.
            if (manager.HasComponent<PlannedForConstruction>(contentEntity.Value)) continue;
            if (manager.HasComponent<UnderConstruction>(contentEntity.Value)) continue;

            if (lookup.statsFromEntity.HasComponent(contentEntity.Value))
            {
                var statMods = lookup.statsFromEntity[contentEntity.Value];
                foreach(var stat in statMods)
                {
                    if (stat.Stat == StatType.CrewCapacity && stat.Value != 0f)
                    {
                        EntityPrefab prefab = lookup.prefabFromEntity[contentEntity.Value];
                        string prefabName = Localize.GetText($"{prefab.PrefabName}/Name");
                        // Contributions are summed by localized name, so two items with the same
                        // name each adding 2 produce one line showing 4; TryGetValue yields 0 for
                        // a new name.
                        equipmentDescriptions.TryGetValue(prefabName, out int currentValue);
                        currentValue += (int)stat.Value;
                        equipmentDescriptions[prefabName] = currentValue;
                    }
                }
            }
        }

        foreach (var desc in equipmentDescriptions)
        {
            builder.AppendFormat(Localize.GetText("RoomDetails/CrewQuarters/Capacity/Equipment"), desc.Value, desc.Key);
            builder.Append("\n");
        }

        builder.Append("</font></size></color>");
    }

    private void AddCustomerAPCost(EntityManager manager, int roomRating, System.Text.StringBuilder builder)
    {        
        // Add the cost of a customer's time, using the formula:  
        // cost = roomSize - roomRating, min 0
        // This ensures that larger, less efficient rooms will take slightly more time  
        // for customers to move through.  
        int roomSize = (_room.room.Bounds.size.x - 1);  // Do not include door opening in room bounds
        // Width 8 gives roomSize 7; with rating 3 the cost is 4, and with rating 10 it floors at
        // 0.
        int customerAPCost = math.max(roomSize - roomRating, 0);
        string fontName = Localize.GetFont("Default").name;
        builder.Append("<font=\"" + fontName + "\">");
        builder.AppendFormat(Localize.GetText("Room/ShopRating/CustomerAP"), customerAPCost);
        builder.Append("\n<size=-8><color=#5a5a5a>");
        builder.AppendFormat(Localize.GetText("Room/ShopRating/CustomerAP/RoomSizeModifier"), roomSize);
        builder.Append("\n");
        // Shown negated because a higher rating lowers the cost.
        builder.AppendFormat(Localize.GetText("Room/ShopRating/CustomerAP/RoomRatingModifier"), -roomRating);
        builder.Append("</font></size></color>\n");
    }

    /// <summary>
    /// Lists the live rating sources for the room entity: content modifiers, global room-rating
    /// modifiers and the size bonus; the header shows the stored Rating, not a sum of these lines.
    /// </summary>
    private string AddLiveRoomRatings(EntityManager manager)
    {
        string fontName = Localize.GetFont("Default").name;
        string ratingLabel = Localize.GetText("Room/Rating");
        var builder = new System.Text.StringBuilder();        
        // The format +#;-#;0 prints 5 as "+5", -3 as "-3" and 0 as "0".
        builder.AppendFormat("{0} <color=#5a5a5a>{1:+#;-#;0}</color>\n", ratingLabel, (int)_room.room.Rating);
        builder.Append("<size=-8><color=#5a5a5a><font=\"" + fontName + "\">");


        var lookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
        var modderIds = new NativeHashSet<System.Guid>(32, Allocator.Temp);
        var contents = manager.GetBuffer<RoomContentEntry>(_room.roomEntity);
        foreach (var contentEntity in contents)
        {
            // Content without stats, still under construction, or removed is left out of the
            // breakdown.
            if (lookup.statsFromEntity.HasComponent(contentEntity.Value) == false) continue;
            if (lookup.underConstructionFromEntity.HasComponent(contentEntity.Value)) continue;
            if (lookup.removedFromEntity.HasComponent(contentEntity.Value)) continue;

            var prefab = lookup.prefabFromEntity[contentEntity.Value];

            var statMods = lookup.statsFromEntity[contentEntity.Value];
            foreach (var stat in statMods)
            {
                if (stat.Stat != StatType.RoomRating || stat.Value == 0)
                    continue;
                
                // A non-stackable modifier is listed only for the first entity of each prefab Id;
                // the Id is recorded after all of an entity's stats, so one entity's own stats are
                // not filtered against each other.
                if (stat.IsStackable || !modderIds.Contains(prefab.Id))
                {
                    string source = Localize.GetText($"{prefab.PrefabName}/Name");
                    builder.AppendFormat("{0:+#;-#;0} {1}\n", (int)stat.Value, source);
                }
            }

            modderIds.Add(prefab.Id);
        }
        modderIds.Dispose();

        // Global room-rating modifiers are stored on the game-state entity and are listed for
        // every room.
        var globalModifiers = manager.GetBuffer<Stats.GlobalModifier>(GameManager.Instance.GetGameStateEntity());
        foreach (var globalStat in globalModifiers)
        {
            if (globalStat.Type == GlobalModifierType.RoomRating)
            {
                builder.AppendFormat("{0:+#;-#;0} {1}\n", (int)globalStat.Value, globalStat.GetDescription());
            }
        }

        // The sign of the bonus picks the label: negative uses the large-size text, positive the
        // small-size text.
        int bonus = Room.GetRoomSizeBonus(_room.room.Bounds.size.x);
        if (bonus != 0)
        {
            string value = $"{bonus:+#;-#;0}";
            if (bonus < 0)
            {
                builder.AppendFormat(Localize.GetText("Room/Rating/LargeSizeModifier"), value);
            }
            else
            {
                builder.AppendFormat(Localize.GetText("Room/Rating/SmallSizeModifier"), value);
            }
            builder.Append("\n");
        }

        builder.Append("</font></color></size>\n");

        return builder.ToString();
    }

    /// <summary>
    /// Recomputes the rating from construction data and returns its breakdown; the header is
    /// written after the loops because it shows the clamped total.
    /// </summary>
    private string AddBuildingRoomRatings(EntityManager manager, out int roomRating)
    {
        string fontName = Localize.GetFont("Default").name;
        string ratingLabel = Localize.GetText("Room/Rating");
        var lookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
        
        var modderIds = new NativeHashSet<System.Guid>(32, Allocator.Temp);
        float rating = 0.0f;
        var preambleBuilder = new System.Text.StringBuilder();
        var ratingsBuilder = new System.Text.StringBuilder();

        // First, we need to back out anything from our room that has an entity in the world
        // because the contents builder will have an updated value for it. If we don't do this,
        // then we'll double-count all of the content.
        var contentsBuilder = GameManager.ConstructionManager.roomContentBuilder;
        var builders = contentsBuilder.Contents;
        // The room entity comes from the builder by roomId, so this path needs roomId to be set.
        var roomEntity = GameManager.ConstructionManager.roomBuilder.Rooms[_room.roomId].entity;
        foreach (var item in builders)
        {
            if (item.Value.room != roomEntity) continue;    // We only care about ourselves
            
            if (lookup.statsFromEntity.HasComponent(item.Key))
            {
                var prefab = lookup.prefabFromEntity[item.Key];
                var statMods = lookup.statsFromEntity[item.Key];
                foreach (var stat in statMods)
                {
                    if (stat.Stat != StatType.RoomRating || stat.Value == 0)
                        continue;

                    // Same first-per-prefab rule as the live list; only the listed modifiers are
                    // added to the total.
                    if (stat.IsStackable || !modderIds.Contains(prefab.Id))
                    {
                        rating += stat.Value;
                        var ep = manager.GetComponentData<EntityPrefab>(item.Key);
                        string source = Localize.GetText($"{ep.PrefabName}/Name");
                        ratingsBuilder.AppendFormat("{0:+#;-#;0} {1}\n", (int)stat.Value, source);
                    }
                }
                modderIds.Add(prefab.Id);
            }
        }
        modderIds.Dispose();

        var globalModifiers = manager.GetBuffer<Stats.GlobalModifier>(GameManager.Instance.GetGameStateEntity());
        foreach (var globalStat in globalModifiers)
        {
            if (globalStat.Type == GlobalModifierType.RoomRating)
            {
                rating += globalStat.Value;
                ratingsBuilder.AppendFormat("{0:+#;-#;0} {1}\n", (int)globalStat.Value, globalStat.GetDescription());
            }
        }

        int bonus = Room.GetRoomSizeBonus(_room.room.Bounds.size.x);
        if (bonus != 0)
        {
            rating += bonus;
            string value = $"{bonus:+#;-#;0}";

            if (bonus < 0)
            {
                ratingsBuilder.AppendFormat(Localize.GetText("Room/Rating/LargeSizeModifier"), value);
            }
            else
            {
                ratingsBuilder.AppendFormat(Localize.GetText("Room/Rating/SmallSizeModifier"), value);
            }
            ratingsBuilder.Append("\n");
        }

        // Clamped to 0..100 and then truncated: 105.5 becomes 100, -4 becomes 0, 7.8 becomes 7.
        rating = math.clamp(rating, 0.0f, 100.0f);
        roomRating = (int)rating;

        preambleBuilder.AppendFormat("{0} <color=#5a5a5a>{1:+#;-#;0}</color>\n", ratingLabel, roomRating);
        preambleBuilder.Append("<size=-8><color=#5a5a5a><font=\"" + fontName + "\">");
        preambleBuilder.Append(ratingsBuilder);
        preambleBuilder.Append("</font></color></size>\n");

        return preambleBuilder.ToString();
    }

    /// <summary>
    /// Appends assigned worker names separated by commas, or nothing when the buffer is empty.
    /// </summary>
    private void AddWorkerAssignments(EntityManager manager, System.Text.StringBuilder builder)
    {
        var assignedWorkers = manager.GetBuffer<Room.AssignedWorker>(_room.roomEntity);
        if (assignedWorkers.Length > 0)
        {
            builder.Append(Localize.GetText("Worker/Assigned") + ": <color=#5a5a5a>");
            for (int i = 0; i < assignedWorkers.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(", ");
                }
                builder.Append(GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(assignedWorkers[i].Worker));
            }
            builder.Append("</color>\n");
        }
    }
}
