/*
 * Draws and removes the visible parts of rooms: wall, floor and ceiling tiles on shared tilemaps,
 * a cropped background sprite, an optional staircase backdrop and a construction overlay. At
 * startup a coroutine registered with the asset manager loads tilesets, room styles and background
 * atlases through Addressables. It then indexes each atlas's sprite names and the DLC each tileset
 * style needs. Every draw goes through DoDrawRoom, which splits wide rooms into sub-rooms and
 * stores each room's sprite per cell in WallTileData keyed by room id. It also records every
 * touched cell in the room's RoomRenderData, and DestroyRoom walks those cells to release the
 * room's claims. Redraws, preview moves and build-state changes are therefore all a destroy
 * followed by a draw on the same render data, and preview rooms use their own pair of tilemaps and
 * their own tile data.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Unity.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Tilemaps;

using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.U2D;

/// <summary>
/// Holds per-room render records keyed by room id and the two tilemap sets (game and preview) that
/// rooms are drawn into.
/// </summary>
public class RoomManager : MonoBehaviour
{
    /// <summary>
    /// Category read from an atlas or tileset path by keyword; Other is the default when the path
    /// contains none of the keywords.
    /// </summary>
    public enum BackgroundAtlasType
    {
        Other,
        Underground,
        Overground,
        Staircase
    }

    /// <summary>
    /// One background atlas found at preload. requiredDLC is -1 when no DLC is needed, atlas stays
    /// null until its load completes, and spriteNames is only filled by FillBackgroundNames.
    /// </summary>
    public class RoomBackgroundAtlas
    {
        public string path;
        public int requiredDLC;
        public BackgroundAtlasType type;
        public SpriteAtlas atlas;
        public List<string> spriteNames;
    }

    /// <summary>
    /// A horizontal slice of a room no wider than its ceiling tileset; neighbouring slices share
    /// one column, as set up in SplitRoom.
    /// </summary>
    public class SubRoom
    {
        public int index;
        public BoundsInt bounds;
    }

    /// <summary>
    /// Drawing record for one room id. borderPositions lists every cell the room wrote to, which
    /// DestroyRoom needs to release them, and isPreview tells DestroyRoom which tilemap set those
    /// cells are on.
    /// </summary>
    public class RoomRenderData
    {
        // room state
        public Room room;
        public List<SubRoom> subRooms;
        public HashSet<Vector3Int> borderPositions;
        // objects
        public GameObject backgroundSprite;
        public GameObject backdropSprite;
        public RoomConstructionOverlay constructionOverlay;
        public GameObject roomContainer;
        // state
        public bool isPreview;
    }

    /// <summary>
    /// Sort key for the room ids sharing a cell: staircase rooms get priority 10 and all others 0,
    /// so an ascending sort puts staircases last. Ids with no render data yet count as 0.
    /// </summary>
    public struct TileComparer : IComparer<int>
    {
        public Dictionary<int, RoomRenderData> renderData;

        public int Compare(int roomA, int roomB)
        {
            int priorityA = renderData.ContainsKey(roomA) && renderData[roomA].room.IsStaircase ? 10 : 0;
            int priorityB = renderData.ContainsKey(roomB) && renderData[roomB].room.IsStaircase ? 10 : 0;
            return priorityA.CompareTo(priorityB);
        }
    }

    /// <summary>
    /// Turns a room type into a key string. ResearchWorkshop and AlchemyLab share one key, and any
    /// type not listed yields an empty string.
    /// </summary>
    public static FixedString128 GetRoomName(RoomType type)
    {
        switch (type)
        {
            case RoomType.Arboretum:
                return "RoomType/Arboretum";
            case RoomType.Dungeon:
                return "RoomType/Dungeon";
            case RoomType.Production:
                return "RoomType/Production";
            case RoomType.Office:
                return "RoomType/ManagementOffice";
            case RoomType.Shop:
                return "RoomType/Shop";
            case RoomType.CrewQuarters:
                return "RoomType/CrewQuarters";
            case RoomType.ResearchWorkshop:
            case RoomType.AlchemyLab:
                return "RoomStyle/ResearchLab";
            case RoomType.Marketing:
                return "RoomType/MarketingOffice";
            case RoomType.Sales:
                return "RoomType/SalesOffice";
            default:
                return "";
        }
    }

    /// <summary>
    /// Game tilemaps; the two preview tilemaps further down back _previewMap instead.
    /// </summary>
    public Tilemap horizontalTilemap;
    public Tilemap verticalTilemap;
    public Tilemap exteriorTilemap;
    public Tilemap rooftopTilemap;
    public Tilemap previewHorizontalTilemap;
    public Tilemap previewVerticalTilemap;

    public WallTile tilePrefab;
    public GameObject roomPreviewBackgroundPrefab;
    public GameObject roomBackgroundPrefab;
    public GameObject roomMaskPrefab;
    public string roomBeingBuiltBackgroundSprite;
    public GameObject staircaseBackdropPrefab;
    public GameObject roomConstructionOverlayPrefab;
    public Material previewMaskMaterial;
    public Material previewSpriteMaterial;

    /// <summary>
    /// Handle of the tileset load, released in OnDestroy.
    /// </summary>
    private AsyncOperationHandle _preloadHandle;
    private AsyncOperationHandle _styleHandle;
    private SpriteAtlas _tileAtlas;
    private HorizontalWallTile _horizontalTile;
    private VerticalWallTile _verticalTile;
    /// <summary>
    /// Tilesets keyed by asset name, which GetTileset builds as
    /// "&lt;style&gt;_Tileset_&lt;part&gt;".
    /// </summary>
    private Dictionary<string, WallTileSet> _tileSets;
    /// <summary>
    /// Keyed by the style name before "_Tileset"; the value -1 means no DLC is required.
    /// </summary>
    private Dictionary<string, int> _requiredTilesetDLC;
    private List<string> _undergroundTilesets;
    private List<string> _overgroundTilesets;
    private List<string> _staircaseTilesets;
    private WallTilemaps _gameMap;
    private WallTilemaps _previewMap;
    private Dictionary<string, RoomStyle> _roomStyles;
    /// <summary>
    /// Tile and divider sprites keyed by file name without extension, so the tile atlas is queried
    /// once per name.
    /// </summary>
    private Dictionary<string, Sprite> _tileSpritesCache = new Dictionary<string, Sprite>();
    private Dictionary<int, RoomRenderData> _roomRenderData;
    private List<RoomBackgroundAtlas> _backgroundAtlases = new List<RoomBackgroundAtlas>();
    private Transform _backgroundParent;

    /// <summary>
    /// Sets up the two tilemap sets, each with its own cell dictionary, then registers the asset
    /// preload as an initializer.
    /// </summary>
    private void Awake()
    {
        _gameMap = new WallTilemaps()
        {
            horizontalTilemap = horizontalTilemap,
            verticalTilemap = verticalTilemap,
            tileData = new Dictionary<Vector3Int, WallTileData>(),
            horizontalTile = ScriptableObject.CreateInstance<WallTile>(),
            verticalTile = ScriptableObject.CreateInstance<WallTile>()
        };
        _previewMap = new WallTilemaps()
        {
            horizontalTilemap = previewHorizontalTilemap,
            verticalTilemap = previewVerticalTilemap,
            tileData = new Dictionary<Vector3Int, WallTileData>(),
            horizontalTile = ScriptableObject.CreateInstance<WallTile>(),
            verticalTile = ScriptableObject.CreateInstance<WallTile>()
        };
        _roomRenderData = new Dictionary<int, RoomRenderData>();
        _tileSets = new Dictionary<string, WallTileSet>();
        _requiredTilesetDLC = new Dictionary<string, int>();
        _undergroundTilesets = new List<string>();
        _overgroundTilesets = new List<string>();
        _staircaseTilesets = new List<string>();

        // Both tiles of a set share that set's dictionary, so the horizontal and vertical layers
        // read the same per-cell data; only the flags tell them apart.
        _gameMap.horizontalTile.tileMap = _gameMap.tileData;
        _gameMap.verticalTile.tileMap = _gameMap.tileData;
        _gameMap.verticalTile.vertical = true;
        _previewMap.horizontalTile.tileMap = _previewMap.tileData;
        _previewMap.horizontalTile.isPreview = true;
        _previewMap.verticalTile.tileMap = _previewMap.tileData;
        _previewMap.verticalTile.vertical = true;
        _previewMap.verticalTile.isPreview = true;

        // Room containers are parented under this child; if it is not found, SetParent(null)
        // leaves the containers at the scene root.
        _backgroundParent = transform.Find("Backgrounds");

        _roomStyles = new Dictionary<string, RoomStyle>();

        GameManager.AssetManager.RegisterInitializer(PreloadRoomStyles);
    }

    /// <summary>
    /// Only the tileset load handle is released here.
    /// </summary>
    private void OnDestroy()
    {
        Debug.Log("RoomManager.OnDestroy");
        // unload preloaded bundles
        if (_preloadHandle.IsValid())
        {
            Addressables.Release(_preloadHandle);
        }
    }

    /// <summary>
    /// Starts the tileset location query and the tileset load without waiting. It blocks on
    /// background atlas locations, because the loop needs them, then starts one load per atlas plus
    /// the tile atlas and the room styles. It polls once per frame until all are done, and only
    /// then indexes sprite names and tileset DLC, which need the loaded assets.
    /// </summary>
    private IEnumerator PreloadRoomStyles()
    {
        Debug.Log("PreloadRoomStyles");
        // load tileset names
        AsyncOperationHandle<IList<IResourceLocation>> nameHandle = Addressables.LoadResourceLocationsAsync(new List<string> { "Preload", "RoomAsset" }, Addressables.MergeMode.Intersection, typeof(WallTileSet));
        // The underground, overground and staircase name lists are filled from this callback,
        // separately from the wait loop below.
        nameHandle.Completed += OnTilesetNamesLoaded;
        // load tilesets
        _preloadHandle = Addressables.LoadAssetsAsync<WallTileSet>(new List<string> { "Preload", "RoomAsset" },
            (tileset) =>
            {
                // Dictionary.Add throws if two tilesets share a name.
                _tileSets.Add(tileset.name, tileset);
            }, Addressables.MergeMode.Intersection);

        // load background textures
        List<AsyncOperationHandle> atlasHandles = new List<AsyncOperationHandle>();
        AsyncOperationHandle<IList<IResourceLocation>> atlasOp = Addressables.LoadResourceLocationsAsync("RoomBackgroundAtlas", typeof(SpriteAtlas));
        // WaitForCompletion blocks until the locations are known, so the loop below can read
        // Result right away.
        yield return atlasOp.WaitForCompletion();
        foreach (IResourceLocation location in atlasOp.Result)
        {
            RoomBackgroundAtlas atlas = new RoomBackgroundAtlas();
            atlas.path = location.PrimaryKey;
            atlas.spriteNames = new List<string>();

            // -1 stays when no "DLC{i}" appears in the key. Otherwise the lowest matching index
            // wins: with 3 packages and a key containing "DLC1", i=0 fails and i=1 matches, giving
            // 1.
            atlas.requiredDLC = -1;
            for (int i = 0; i < GameManager.Config.numberOfDLCPackages; i++)
            {
                if (location.PrimaryKey.Contains(string.Format("DLC{0}", i)))
                {
                    atlas.requiredDLC = i;
                    break;
                }
            }
            // Keywords are tested in this order and the first match wins; a key with none of them
            // keeps the default type Other.
            if (location.PrimaryKey.Contains("Underground"))
            {
                atlas.type = BackgroundAtlasType.Underground;
            }
            else if (location.PrimaryKey.Contains("Overground"))
            {
                atlas.type = BackgroundAtlasType.Overground;
            }
            else if (location.PrimaryKey.Contains("Staircase"))
            {
                atlas.type = BackgroundAtlasType.Staircase;
            }

            _backgroundAtlases.Add(atlas);

            AsyncOperationHandle<SpriteAtlas> handle = Addressables.LoadAssetAsync<SpriteAtlas>(location);
            // atlas.atlas stays null until this completes; the wait loop below keeps
            // FillBackgroundNames from running before that.
            handle.Completed += (result) =>
            {
                atlas.atlas = result.Result;
            };

            atlasHandles.Add(handle);
        }
        Debug.Log(string.Format("{0} room bg atlases found", atlasOp.Result.Count));

        // load atlas
        AsyncOperationHandle<SpriteAtlas> atlasHandle = Addressables.LoadAssetAsync<SpriteAtlas>("RoomAssets/RoomTileAtlas");

        // load room styles
        _styleHandle = Addressables.LoadAssetsAsync<RoomStyle>(new List<string> { "Preload", "RoomStyle" },
            (style) =>
            {
                _roomStyles.Add(style.name, style);
            }, Addressables.MergeMode.Intersection);

        // wait for all
        while (!_preloadHandle.IsDone || !_styleHandle.IsDone || atlasHandles.Any(h => !h.IsDone) || !atlasHandle.IsDone)
        {
            yield return null;
        }

        // store atlases
        _tileAtlas = atlasHandle.Result;

        // FillBackgroundNames must follow the wait because it reads each loaded atlas;
        // ProcessTilesets needs _tileSets to be filled.
        FillBackgroundNames();
        ProcessTilesets();
    }

    /// <summary>
    /// Reduces each tileset key to its style name by dropping the directory and everything from
    /// "_Tileset", so ".../Grotto_Tileset_Floor" becomes "Grotto". The hash sets drop the repeats
    /// that come from a style having several parts.
    /// </summary>
    private void OnTilesetNamesLoaded(AsyncOperationHandle<IList<IResourceLocation>> locations)
    {
        var undergroundTilesets = new HashSet<string>();
        var overgroundTilesets = new HashSet<string>();
        var staircaseTilesets = new HashSet<string>();
        foreach (var location in locations.Result)
        {
            if (location.PrimaryKey.Contains("Underground"))
            {
                string name = Path.GetFileName(location.PrimaryKey);
                name = name.Substring(0, name.IndexOf("_Tileset"));
                undergroundTilesets.Add(name);
                continue;
            }
            if (location.PrimaryKey.Contains("Overground"))
            {
                string name = Path.GetFileName(location.PrimaryKey);
                name = name.Substring(0, name.IndexOf("_Tileset"));
                overgroundTilesets.Add(name);
                continue;
            }
            if (location.PrimaryKey.Contains("Staircase"))
            {
                string name = Path.GetFileName(location.PrimaryKey);
                name = name.Substring(0, name.IndexOf("_Tileset"));
                staircaseTilesets.Add(name);
                continue;
            }
        }

        _undergroundTilesets.AddRange(undergroundTilesets);
        _overgroundTilesets.AddRange(overgroundTilesets);
        _staircaseTilesets.AddRange(staircaseTilesets);
    }

    /// <summary>
    /// Rebuilds each atlas's name list so GetSprite and GetBackgroundNames can filter by name. The
    /// "(Clone)" suffix is stripped because SpriteAtlas.GetSprites returns cloned sprites.
    /// </summary>
    public void FillBackgroundNames()
    {
        // fill out sprite names for filtering
        foreach (var atlas in _backgroundAtlases)
        {
            atlas.spriteNames.Clear();
            Sprite[] sprites = new Sprite[atlas.atlas.spriteCount];
            atlas.atlas.GetSprites(sprites);
            foreach (Sprite sprite in sprites)
            {
                atlas.spriteNames.Add(sprite.name.Replace("(Clone)", ""));
            }
        }
    }

    /// <summary>
    /// Records the DLC requirement of each style; when several parts of one style exist, the first
    /// one iterated sets the value.
    /// </summary>
    private void ProcessTilesets()
    {
        // tilesets per dlc
        foreach (var s in _tileSets)
        {
            string styleName = s.Key.Substring(0, s.Key.IndexOf("_Tileset"));
            if (_requiredTilesetDLC.ContainsKey(styleName) == false)
            {
                _requiredTilesetDLC.Add(styleName, s.Value.requiredDLC);
            }
        }
    }

    /// <summary>
    /// Falls back to the Grotto tileset of the same part when the style has none. If Grotto also
    /// lacks that part, the dictionary lookup throws.
    /// </summary>
    private WallTileSet GetTileset(string styleId, string part)
    {
        string name = styleId + "_Tileset_" + part;
        if (_tileSets.TryGetValue(name, out WallTileSet tileset))
        {
            return tileset;
        }
        else
        {
            return _tileSets["Grotto_Tileset_" + part];
        }
    }

    /// <summary>
    /// Returns a sprite from the first atlas whose name list has the name, or null.
    /// SpriteAtlas.GetSprite returns a clone, which is why callers destroy it after cropping.
    /// </summary>
    private Sprite GetSprite(string name)
    {
        foreach (var atlas in _backgroundAtlases)
        {
            if (atlas.spriteNames.Contains(name))
                return atlas.atlas.GetSprite(name);
        }

        return null;
    }

    /// <summary>
    /// Returns null when the name list is null or the index is past its end, so callers can use
    /// null to mean "no tile here". Otherwise it looks up the file name without extension through
    /// the cache.
    /// </summary>
    private Sprite GetSprite(WallTileSet tileset, int index, bool inner = false)
    {
        if (inner && (tileset.innerTileNames == null || index >= tileset.innerTileNames.Count))
            return null;

        if (!inner && (tileset.tileNames == null || index >= tileset.tileNames.Count))
            return null;

        string name = Path.GetFileNameWithoutExtension(inner ? tileset.innerTileNames[index] : tileset.tileNames[index]);
        if (!_tileSpritesCache.ContainsKey(name))
        {
            _tileSpritesCache.Add(name, _tileAtlas.GetSprite(name));
        }
        return _tileSpritesCache[name];
    }

    /// <summary>
    /// Shares _tileSpritesCache with GetSprite, keyed by divider file name.
    /// </summary>
    private Sprite GetDividerSprite(WallTileSet tileset, int index)
    {
        if (tileset.dividerTileNames?.Count < index)
            return null;
        string name = Path.GetFileNameWithoutExtension(tileset.dividerTileNames[index]);
        if (!_tileSpritesCache.ContainsKey(name))
        {
            _tileSpritesCache.Add(name, _tileAtlas.GetSprite(name));
        }
        return _tileSpritesCache[name];
    }

    /// <summary>
    /// Keeps the styles that need no DLC or whose DLC is enabled; each name must already be in
    /// _requiredTilesetDLC, which ProcessTilesets fills.
    /// </summary>
    public List<string> GetUndergroundTilesets()
    {
        return _undergroundTilesets.Where(t => _requiredTilesetDLC[t] == -1 || GameManager.DLCManager.IsDLCEnabled(_requiredTilesetDLC[t])).ToList();
    }

    public List<string> GetOvergroundTilesets()
    {
        return _overgroundTilesets.Where(t => _requiredTilesetDLC[t] == -1 || GameManager.DLCManager.IsDLCEnabled(_requiredTilesetDLC[t])).ToList();
    }

    public List<string> GetStaircaseTilesets()
    {
        return _staircaseTilesets.Where(t => _requiredTilesetDLC[t] == -1 || GameManager.DLCManager.IsDLCEnabled(_requiredTilesetDLC[t])).ToList();
    }

    /// <summary>
    /// Collects sprite names from atlases of the given type whose DLC is -1 or currently enabled;
    /// atlases of other types are skipped.
    /// </summary>
    public List<string> GetBackgroundNames(BackgroundAtlasType type)
    {
        List<string> names = new List<string>();
        List<int> enabledDlcIds = GameManager.DLCManager.GetEnabledDLCs();

        foreach (var atlas in _backgroundAtlases)
        {
            if (atlas.type == type)
            {
                if (atlas.requiredDLC == -1 || enabledDlcIds.Contains(atlas.requiredDLC))
                {
                    names.AddRange(atlas.spriteNames);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Returns null for unknown ids instead of throwing.
    /// </summary>
    public RoomRenderData GetRoomRenderData(int roomId)
    {
        if (_roomRenderData.ContainsKey(roomId))
            return _roomRenderData[roomId];
        else
            return null;
    }

    /// <summary>
    /// Reads only the game map; cells on the preview map are not visible here.
    /// </summary>
    public WallTileData GetTileData(Vector3Int position)
    {
        if (_gameMap.tileData.TryGetValue(position, out WallTileData data))
            return data;

        return null;
    }

    public RoomStyle GetRoomStyle(string name)
    {
        if (_roomStyles.TryGetValue(name, out RoomStyle style))
            return style;

        return null;
    }

    /// <summary>
    /// Linear search over all styles by Id; returns null when none matches.
    /// </summary>
    public RoomStyle GetRoomStyle(System.Guid id)
    {
        foreach (var style in _roomStyles)
        {
            if (style.Value.Id == id)
                return style.Value;
        }

        return null;
    }

    /* DRAWING */

    // Tilemap bounds are exclusive (eg a 1x1 tile at coord (5, 0) will
    // have bound min (5, 0), max (6, 1)), but this isn't what we want.
    public Rect CellToWorldBounds(BoundsInt bounds, bool includeCorners = false)
    {
        // Spans from the centre of the first cell to the centre of the last cell (max minus one).
        // includeCorners widens each side by half a cell. With a 1x1 grid at the origin, bounds
        // min (5,0) max (6,1) give a zero-size rect at (5.5,0.5), or a 1x1 rect from (5,0) with
        // corners.
        Vector3 cellSize = _gameMap.horizontalTilemap.cellSize;
        Vector3 minPos = _gameMap.horizontalTilemap.GetCellCenterWorld(bounds.min);
        if (includeCorners)
        {
            minPos -= new Vector3(cellSize.x * .5f, cellSize.y * .5f, 0);
        }
        Vector3 maxPos = _gameMap.horizontalTilemap.GetCellCenterWorld(bounds.max - new Vector3Int(1, 1, 0));
        if (includeCorners)
        {
            maxPos += new Vector3(cellSize.x * .5f, cellSize.y * .5f, 0);
        }
        return new Rect(minPos.x, minPos.y, maxPos.x - minPos.x, maxPos.y - minPos.y);
    }

    /// <summary>
    /// Takes the next id from the House singleton and writes the incremented serial back, so every
    /// call gets a new id.
    /// </summary>
    public int DrawRoom(Room room, RoomBuildState buildState)
    {
        // get ID from house
        House house = GameManager.Singletons.Get<House>();
        int roomId = house.RoomSerial;
        house.RoomSerial++;
        GameManager.Singletons.Set<House>(house);

        DoDrawRoom(roomId, room, buildState);
        return roomId;
    }

    /// <summary>
    /// Keeps the render data entry but destroys the container, so DoDrawRoom builds a new
    /// container. The id must already have render data, or the index on the next line throws.
    /// </summary>
    public void RedrawRoom(int roomId, Room room, RoomBuildState buildState)
    {
        DestroyRoom(roomId, true);
        _roomRenderData[roomId].room = room;

        DoDrawRoom(roomId, room, buildState, _roomRenderData[roomId]);
    }

    /// <summary>
    /// DestroyRoom picks the map from isPreview, so the flag is changed only after the tiles are
    /// removed from the game map.
    /// </summary>
    public void MoveRoomToPreview(int roomId, Room room)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("No render data found for room, index = " + roomId.ToString());
            return;
        }

        if (renderData.isPreview)
            return;

        DestroyRoom(roomId, true);
        renderData.isPreview = true;

        DoDrawRoom(roomId, room, RoomBuildState.Preview, renderData);
    }

    /// <summary>
    /// Same order as MoveRoomToPreview: clear the preview tiles first, then flip the flag and draw
    /// on the game map.
    /// </summary>
    public void MoveRoomOutOfPreview(int roomId, Room room)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("No render data found for room, index = " + roomId.ToString());
            return;
        }

        if (!renderData.isPreview)
            return;

        DestroyRoom(roomId, true);
        renderData.isPreview = false;

        DoDrawRoom(roomId, room, RoomBuildState.Built, renderData);
    }

    /// <summary>
    /// Picks the tilemap set from the state, creates and registers render data for new rooms, then
    /// draws the parts in order: sub-rooms, container, floor and ceiling tiles, background, and
    /// walls.
    /// </summary>
    private void DoDrawRoom(int roomId, Room room, RoomBuildState state, RoomRenderData renderData = null)
    {
        WallTilemaps map = state == RoomBuildState.Preview ? _previewMap : _gameMap;

        if (renderData == null)
        {
            renderData = new RoomRenderData();
            renderData.room = room;
            _roomRenderData.Add(roomId, renderData);
        }

        // SplitRoom must run first because the floor, ceiling and wall steps read
        // renderData.subRooms.
        SplitRoom(room, renderData);
        if (renderData.roomContainer == null)
            renderData.roomContainer = CreateContainer($"Room {roomId}", room.Bounds, _backgroundParent);
        else
            SetRoomContainerBounds(renderData.roomContainer, room.Bounds);

        // A fresh set on every draw; the previous set was used by DestroyRoom before this redraw.
        HashSet<Vector3Int> borderPositions = new HashSet<Vector3Int>();
        renderData.borderPositions = borderPositions;

        // floors & ceilings
        for (int s = 0; s < renderData.subRooms.Count; s++)
        {
            SubRoom subRoom = renderData.subRooms[s];
            AddFloorAndCeilingTiles(room, roomId, subRoom, 0, borderPositions, map);
        }

        // Needs roomContainer, because the background and backdrop are parented to it.
        CreateBackground(roomId, room, renderData, state);

        // walls
        if (!room.IsStaircase)
            AddWallTiles(room, roomId, renderData, map);

        // isPreview ends up matching the map that was just drawn on, which DestroyRoom relies on
        // later.
        renderData.isPreview = state == RoomBuildState.Preview;
    }

    /// <summary>
    /// Splits the room into slices no wider than the ceiling tileset, with one shared column
    /// between neighbours. Example with 8 ceiling tiles and width 20: count = ceil(19/7) = 3 and
    /// size = ceil(19/3)+1 = 8. Starts are min, min+7 and min+14, with widths 8, 8 and the
    /// remaining 6.
    /// </summary>
    private void SplitRoom(Room room, RoomRenderData renderData)
    {
        string ceilingId = room.CeilingStyleId.ToString();
        int ceilingWidth = GetTileset(ceilingId, "Ceiling").tileNames.Count;

        renderData.subRooms = new List<SubRoom>();
        // A room that fits in one ceiling run stays a single sub-room with the room's own bounds.
        if (room.Bounds.size.x <= ceilingWidth)
        {
            renderData.subRooms.Add(new SubRoom()
            {
                index = 0,
                bounds = room.Bounds
            });
            return;
        }

        int subRoomCount = Mathf.CeilToInt((float)(room.Bounds.size.x - 1) / (float)(ceilingWidth - 1));
        int roomSize = Mathf.CeilToInt((float)(room.Bounds.size.x - 1) / (float)subRoomCount) + 1;
        int position = room.Bounds.min.x;
        for (int i = 0; i < subRoomCount; i++)
        {
            SubRoom subRoom = new SubRoom();
            subRoom.index = i;
            int width = i == subRoomCount - 1 ? room.Bounds.max.x - position : roomSize;

            subRoom.bounds = new BoundsInt(position, room.Bounds.min.y, 0,
                width, room.Bounds.size.y, 1);
            renderData.subRooms.Add(subRoom);

            // Steps by one less than the slice width, so each slice's last column is the next
            // slice's first.
            position += roomSize - 1;
        }
    }

    private GameObject CreateContainer(string name, BoundsInt bounds, Transform parent)
    {
        GameObject spriteContainer = new GameObject(name);
        spriteContainer.transform.SetParent(parent);
        SetRoomContainerBounds(spriteContainer, bounds);

        return spriteContainer;
    }

    /// <summary>
    /// Places the container at the midpoint of the centres of the first and last cell; all
    /// background and overlay offsets are relative to this point.
    /// </summary>
    private void SetRoomContainerBounds(GameObject container, BoundsInt bounds)
    {
        var tilemap = _gameMap.horizontalTilemap;
        Vector3 bottomLeft = tilemap.GetCellCenterWorld(bounds.min);
        Vector3 topRight = tilemap.GetCellCenterWorld(bounds.max - new Vector3Int(1, 1, 0));
        Vector3 middle = (bottomLeft + topRight) / 2f;

        container.transform.position = middle;
    }

    /// <summary>
    /// Writes floor sprites on the bottom row and ceiling sprites on the top row of one sub-room,
    /// plus an inner ceiling row just below where the tileset has one. Sprites are stored per room
    /// id in each cell's data, so rooms that meet at a cell keep their own sprites there. offset
    /// shifts the tile index; DoDrawRoom passes 0.
    /// </summary>
    private void AddFloorAndCeilingTiles(Room room, int roomId, SubRoom subRoom, int offset, HashSet<Vector3Int> borderPositions, WallTilemaps map)
    {
        string floorId = room.FloorStyleId.ToString();
        string ceilingId = room.CeilingStyleId.ToString();

        WallTileSet floorTileset = GetTileset(floorId, "Floor");
        WallTileSet ceilingTileset = GetTileset(ceilingId, "Ceiling");

        BoundsInt bounds = subRoom.bounds;

        // Trims each tileset's index list toward the sub-room width by removing cut tiles, so
        // index x - min picks the tile for column x.
        List<int> floorIndexes = GetRemainingTileIndexes(floorTileset.tileNames.Count, bounds.size.x, floorTileset.cut, false);
        List<int> ceilingIndexes = GetRemainingTileIndexes(ceilingTileset.tileNames.Count, bounds.size.x, ceilingTileset.cut, false);

        for (int x = bounds.min.x; x < bounds.max.x; x++)
        {
            Sprite floor = GetSprite(floorTileset, floorIndexes[x - bounds.min.x + offset]);
            Sprite ceiling = GetSprite(ceilingTileset, ceilingIndexes[x - bounds.min.x + offset]);
            Vector3Int floorPos = new Vector3Int(x, bounds.min.y, 0);
            Vector3Int ceilingPos = new Vector3Int(x, bounds.max.y - 1, 0);

            var floorTileData = map.GetData(floorPos, roomId);
            floorTileData.horizontalSprites[roomId] = floor;
            borderPositions.Add(floorPos);

            var tileData = map.GetData(ceilingPos, roomId);
            map.horizontalTilemap.SetTile(floorPos, map.horizontalTile);

            // Staircase ceilings go on the vertical layer; sorting the cell's room ids puts
            // staircase rooms last.
            if (room.IsStaircase)
            {
                // vertical tiles take priority so we sort the tile data
                tileData.verticalSprites[roomId] = ceiling;
                tileData.roomIds.Sort(new TileComparer() { renderData = _roomRenderData });
                borderPositions.Add(ceilingPos);
                map.verticalTilemap.SetTile(ceilingPos, map.verticalTile);
                map.verticalTilemap.RefreshTile(ceilingPos);
            }
            else
            {
                tileData.horizontalSprites[roomId] = ceiling;
                tileData.roomIds.Sort(new TileComparer() { renderData = _roomRenderData });
                borderPositions.Add(ceilingPos);
                map.horizontalTilemap.SetTile(ceilingPos, map.horizontalTile);
                map.horizontalTilemap.RefreshTile(ceilingPos);
            }

            // CEILING INNER LAYER
            Sprite ceilingInner = GetSprite(ceilingTileset,
                ceilingIndexes[x - bounds.min.x + offset], true);
            // Null when the ceiling tileset has no inner name for this index, so the inner row is
            // only drawn under tiles that have one.
            if (ceilingInner != null)
            {
                Vector3Int innerPos = new Vector3Int(x, bounds.max.y - 2, 0);
                var innerTileData = map.GetData(innerPos, roomId);
                if (room.IsStaircase)
                {
                    innerTileData.verticalSprites[roomId] = ceilingInner;
                    innerTileData.roomIds.Sort(new TileComparer() { renderData = _roomRenderData });
                    borderPositions.Add(innerPos);
                    map.verticalTilemap.SetTile(innerPos, map.verticalTile);
                    map.verticalTilemap.RefreshTile(innerPos);
                }
                else
                {
                    innerTileData.horizontalSprites[roomId] = ceilingInner;
                    innerTileData.roomIds.Sort(new TileComparer() { renderData = _roomRenderData });
                    borderPositions.Add(innerPos);
                    map.horizontalTilemap.SetTile(innerPos, map.horizontalTile);
                    map.horizontalTilemap.RefreshTile(innerPos);
                }
            }
        }
    }

    /// <summary>
    /// Puts wall sprites on the leftmost and rightmost column of every row except the floor row,
    /// using the same sprite on both sides. Dividers then go on the seam column between each pair
    /// of sub-rooms.
    /// </summary>
    private void AddWallTiles(Room room, int roomId, RoomRenderData renderData, WallTilemaps map)
    {
        string wallId = room.WallStyleId.ToString();

        WallTileSet wallTileset = GetTileset(wallId, "Wall");

        // There is one wall index per row above the floor, hence size.y - 1, with the cut range
        // removed in order.
        List<int> wallIndexes = GetRemainingTileIndexes(wallTileset.tileNames.Count,
            room.Bounds.size.y - 1, wallTileset.cut, true);

        for (int y = room.Bounds.min.y + 1; y < room.Bounds.max.y; y++)
        {
            Sprite wall = GetSprite(wallTileset, wallIndexes[y - room.Bounds.min.y - 1]);

            Vector3Int leftWallPos = new Vector3Int(room.Bounds.min.x, y, 0);
            Vector3Int rightWallPos = new Vector3Int(room.Bounds.max.x - 1, y, 0);

            var tileData = map.GetData(leftWallPos, roomId);
            tileData.verticalSprites[roomId] = wall;
            renderData.borderPositions.Add(leftWallPos);

            tileData = map.GetData(rightWallPos, roomId);
            tileData.verticalSprites[roomId] = wall;
            renderData.borderPositions.Add(rightWallPos);

            map.verticalTilemap.SetTile(leftWallPos, map.verticalTile);
            map.verticalTilemap.SetTile(rightWallPos, map.verticalTile);
            map.verticalTilemap.RefreshTile(leftWallPos);
            map.verticalTilemap.RefreshTile(rightWallPos);
        }

        // add dividers between subrooms
        if (renderData.subRooms.Count == 1 ||
            wallTileset.dividerTileNames?.Count == 0)
        {
            // A single sub-room has no seams, and an empty divider list has nothing to draw.
            return;
        }

        // Dividers fill the seam column from the top down. With max.y 10 and 3 divider names,
        // dividerStart is 7, and rows 9, 8 and 7 use indexes 2, 1 and 0.
        for (int i = 0; i < renderData.subRooms.Count - 1; i++)
        {
            BoundsInt subRoomBounds = renderData.subRooms[i].bounds;
            int dividerStart = room.Bounds.max.y - wallTileset.dividerTileNames.Count;
            for (int y = room.Bounds.max.y - 1; y >= dividerStart; y--)
            {
                Sprite divider = GetDividerSprite(wallTileset, y - dividerStart);

                Vector3Int dividerPos = new Vector3Int(subRoomBounds.max.x - 1, y, 0);
                var tileData = map.GetData(dividerPos, roomId);
                tileData.verticalSprites[roomId] = divider;
                renderData.borderPositions.Add(dividerPos);

                map.verticalTilemap.SetTile(dividerPos, map.verticalTile);
                map.verticalTilemap.RefreshTile(dividerPos);
            }
        }
    }

    /// <summary>
    /// Releases this room's claim on every recorded cell on the map given by isPreview, then clears
    /// from both layers at once the cells that FreeData reports. It also destroys the background
    /// and backdrop. The two flags keep the render data entry and the container (with its overlay)
    /// for callers that redraw the room right away.
    /// </summary>
    public void DestroyRoom(int roomId, bool dontRemoveData = false, bool dontRemoveContainer = false)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
            return;

        // The map comes from isPreview, so callers must change the flag only after this call.
        WallTilemaps map = renderData.isPreview ? _previewMap : _gameMap;

        List<Vector3Int> positions = new List<Vector3Int>();
        foreach (Vector3Int pos in renderData.borderPositions)
        {
            if (!map.tileData.ContainsKey(pos))
            {
                Debug.LogError(string.Format("DestroyRoom: No tile data for room position {0}, id {1}", pos, roomId));
                continue;
            }

            WallTileData tileData = map.tileData[pos];
            if (map.FreeData(pos, tileData, roomId))
                positions.Add(pos);
        }

        Vector3Int[] positionArr = positions.ToArray();
        // The array holds only nulls, so SetTiles clears each released cell on both layers in one
        // batch.
        TileBase[] tileEmptyArray = new TileBase[positions.Count];
        map.horizontalTilemap.SetTiles(positionArr, tileEmptyArray);
        map.verticalTilemap.SetTiles(positionArr, tileEmptyArray);

        if (renderData.backgroundSprite != null)
        {
            // The sprite was made by CropBackground for this room, so it is destroyed along with
            // its object.
            Object.Destroy(_roomRenderData[roomId].backgroundSprite.GetComponent<SpriteRenderer>().sprite);
            Object.Destroy(renderData.backgroundSprite);
            renderData.backgroundSprite = null;
        }
        if (renderData.backdropSprite != null)
        {
            Object.Destroy(renderData.backdropSprite);
            renderData.backdropSprite = null;
        }
        // MovePreviewRoom passes true here to keep the container and overlay while the room is
        // redrawn at new bounds.
        if (!dontRemoveContainer)
        {
            if (_roomRenderData[roomId].constructionOverlay != null)
            {
                Object.Destroy(_roomRenderData[roomId].constructionOverlay.gameObject);
                _roomRenderData[roomId].constructionOverlay = null;
            }
            Object.Destroy(renderData.roomContainer);
            renderData.roomContainer = null;
        }

        if (!dontRemoveData)
            _roomRenderData.Remove(roomId);
    }

    /// <summary>
    /// Lists tile indexes 0..maxSize-1 and builds an ordered list of cut candidates for the cut
    /// mode. It keeps only the first maxSize - size candidates and removes them. When size is at
    /// least maxSize, no index is removed.
    /// </summary>
    private List<int> GetRemainingTileIndexes(int maxSize, int size, WallCut cut, bool isVertical)
    {
        List<int> indexes = new List<int>();
        for (int i = 0; i < maxSize; i++)
            indexes.Add(i);

        List<int> remove = new List<int>();
        if (isVertical)
        {
            // Vertical cuts remove min..max in order, so the lowest indexes of the range go first.
            for (int i = cut.min; i <= cut.max; i++)
                remove.Add(i);
        }
        else
        {
            // Mirrored cuts remove matching pairs from both ends: with maxSize 8 and a range of
            // 3..3, indexes 3 and 4 are removed.
            if (cut.mirrored)
            {
                for (int i = cut.min; i <= cut.max; i++)
                {
                    remove.Add(i);
                    remove.Add(maxSize - i - 1);
                }
            }
            else if (cut.outsideFirst)
            {
                for (int i = 0; i <= cut.max - cut.min; i++)
                {
                    if (i % 1 == 0)
                        remove.Add(cut.min + i);
                    else
                        remove.Add(cut.max - i + 1);
                }
            }
            else
            {
                // Removes indexes outward from the middle of the range. For min 2 and max 5, mid
                // is 3 and the order is 3, 4, 2, 5.
                int mid = Mathf.FloorToInt((cut.min + cut.max) / 2f);
                for (int i = 0; i <= cut.max - cut.min; i++)
                {
                    if (i % 2 == 0)
                        remove.Add(mid - i / 2);
                    else
                        remove.Add(Mathf.FloorToInt(mid + i / 2f) + 1);
                }
            }
        }

        // remove more than needed
        int removeOverBy = Mathf.Clamp((remove.Count - (maxSize - size)), 0, remove.Count);
        remove.RemoveRange(remove.Count - removeOverBy, removeOverBy);

        foreach (int i in remove)
            indexes.Remove(i);

        return indexes;
    }

    /// <summary>
    /// Crops the background sprite to the room and parents it to the room container; rooms with an
    /// empty BackgroundId get no background. The mask is the distance between the centres of the
    /// corner cells, plus half a cell in height. The crop adds another 0.25, and staircases shift
    /// the crop 0.5 units sideways.
    /// </summary>
    private void CreateBackground(int roomId, Room room, RoomRenderData renderData, RoomBuildState state)
    {
        if (room.BackgroundId.Length == 0)
            return;

        WallTilemaps map = state == RoomBuildState.Preview ? _previewMap : _gameMap;

        // positioning
        Vector3 bottomLeft = map.horizontalTilemap.GetCellCenterWorld(room.Bounds.min);
        Vector3 topRight = map.horizontalTilemap.GetCellCenterWorld(room.Bounds.max - new Vector3Int(1, 1, 0));
        Vector3 cellSize = map.horizontalTilemap.layoutGrid.cellSize;
        float x = topRight.x - bottomLeft.x;
        float y = topRight.y - bottomLeft.y;

        Vector3 maskSize = new Vector3(x, y + cellSize.y * .5f, 1);

        Vector3 cropOffset = new Vector3(0, 0.25f, 0);
        float offset = room.IsStaircase ? 0.5f : 0;
        GameObject backgroundPrefab = Object.Instantiate(roomBackgroundPrefab);
        SpriteRenderer backgroundRenderer = backgroundPrefab.GetComponent<SpriteRenderer>();

        // Previews use their own sorting layer and 80% alpha; the Building state swaps in
        // roomBeingBuiltBackgroundSprite.
        if (state == RoomBuildState.Preview)
        {
            backgroundRenderer.sortingLayerName = "Room Preview";
            Sprite sprite = GetSprite(room.BackgroundId.ToString());
            backgroundRenderer.sprite = CropBackground(sprite, maskSize + cropOffset, offset);
            // The atlas returns a clone, and the crop makes a new sprite on the same texture, so
            // the clone is no longer needed.
            Object.Destroy(sprite);

            backgroundRenderer.color = new Color(1, 1, 1, 0.8f);
        }
        else
        {
            backgroundRenderer.sortingLayerName = "Room Background";
            string bgId = state == RoomBuildState.Building ?
                roomBeingBuiltBackgroundSprite :
                room.BackgroundId.ToString();
            Sprite sprite = GetSprite(bgId);
            backgroundRenderer.sprite = CropBackground(sprite, maskSize + cropOffset, offset);
            Object.Destroy(sprite);
        }

        backgroundRenderer.size = maskSize + cropOffset;

        backgroundPrefab.transform.SetParent(renderData.roomContainer.transform);
        renderData.backgroundSprite = backgroundPrefab.gameObject;

        // A bottom-pivot sprite sits half the room height plus half a cell below the container
        // centre; any other pivot sits the same distance above it.
        if (backgroundRenderer.sprite.pivot.y == 0)
        {
            backgroundRenderer.transform.localPosition = new Vector3(0, -y / 2f - cellSize.y * .5f, 0);
        }
        else
        {
            backgroundRenderer.transform.localPosition = new Vector3(0, y / 2f + cellSize.y * .5f, 0);
        }

        // Staircases also get a backdrop at the background's position, tinted to match the preview
        // alpha.
        if (room.IsStaircase)
        {
            Transform backdrop = Object.Instantiate(staircaseBackdropPrefab).transform;
            backdrop.SetParent(renderData.roomContainer.transform);
            backdrop.localPosition = backgroundRenderer.transform.localPosition;
            var renderers = backdrop.gameObject.GetComponentsInChildren<SpriteRenderer>();
            foreach (var r in renderers)
            {
                r.color = state == RoomBuildState.Preview ? new Color(1, 1, 1, 0.8f) : Color.white;
            }
            renderData.backdropSprite = backdrop.gameObject;
        }
    }

    /// <summary>
    /// Makes a new sprite on the same texture using the full source width and the mask height in
    /// pixels, capped at the texture height. It is centred horizontally and shifted by offset times
    /// pixels per unit. Example: 100 pixels per unit and a mask height of 3.25 give 325 pixels,
    /// kept at 325 for a 400-pixel-high texture.
    /// </summary>
    private Sprite CropBackground(Sprite bg, Vector3 maskSize, float offset = 0)
    {
        float pixelSize = bg.pixelsPerUnit;
        Vector2 size = new Vector2(bg.textureRect.size.x, maskSize.y * pixelSize);
        // get the background's height in case it ends up being larger
        size.y = Mathf.Min(size.y, bg.textureRect.size.y);
        float x = bg.textureRect.x + bg.textureRect.width / 2f +
            offset * pixelSize;
        Rect rect;
        // Bottom-pivot sprites keep their bottom rows; other sprites keep the top rows of the
        // texture rect.
        if (bg.pivot.y == 0)
        {
            rect = new Rect(x - size.x / 2f, bg.textureRect.y, size.x, size.y);
        }
        else
        {
            rect = new Rect(x - size.x / 2f,
                bg.textureRect.height - size.y + bg.textureRect.y, size.x, size.y);
        }

        // The original pivot is turned into a fraction of the texture rect, ignoring the trimmed
        // offset.
        Vector2 pivot = new Vector2((bg.pivot.x - bg.textureRectOffset.x) / bg.textureRect.size.x,
            (bg.pivot.y - bg.textureRectOffset.y) / bg.textureRect.size.y);

        return Sprite.Create(bg.texture, rect, pivot, bg.pixelsPerUnit, 0, SpriteMeshType.FullRect);

    }

    /// <summary>
    /// Creates the overlay only when a non-None state first arrives, centres it in the container
    /// and scales it to the room's world rect including corners. None destroys the overlay whatever
    /// temporary state it had.
    /// </summary>
    public void SetRoomConstructionState(int roomId, RoomConstructionState state, bool temporary = false)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("SetRoomConstructionState: No render data found for roomId " + roomId.ToString());
            return;
        }

        if (state != RoomConstructionState.None)
        {
            if (renderData.constructionOverlay == null)
            {
                RoomConstructionOverlay overlay = Object.Instantiate(roomConstructionOverlayPrefab).GetComponent<RoomConstructionOverlay>();
                overlay.transform.SetParent(renderData.roomContainer.transform);
                overlay.Initialize();

                var bounds = CellToWorldBounds(renderData.room.Bounds, true);
                overlay.transform.localPosition = Vector3.zero;
                overlay.SetScale(new Vector3(bounds.size.x, bounds.size.y, 1f));
                renderData.constructionOverlay = overlay;
            }
            if (temporary)
                renderData.constructionOverlay.SetTemporaryState(state);
            else
                renderData.constructionOverlay.SetState(state);
        }
        else
        {
            if (renderData.constructionOverlay != null)
            {
                Object.Destroy(renderData.constructionOverlay.gameObject);
                renderData.constructionOverlay = null;
            }
        }
    }

    /// <summary>
    /// After the temporary state is dropped, the overlay is destroyed if no lasting state is left.
    /// </summary>
    public void ClearTemporaryRoomConstructionState(int roomId)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("ClearTemporaryRoomConstructionState: No render data found for roomId " + roomId.ToString());
            return;
        }

        if (renderData.constructionOverlay != null)
        {
            renderData.constructionOverlay.ClearTemporaryState();
            if (renderData.constructionOverlay.State == RoomConstructionState.None)
            {
                Object.Destroy(renderData.constructionOverlay.gameObject);
                renderData.constructionOverlay = null;
            }
        }
    }

    /// <summary>
    /// Returns None when the room has no render data or no overlay.
    /// </summary>
    public RoomConstructionState GetRoomConstructionState(int roomId)
    {
        RoomConstructionState state = RoomConstructionState.None;
        if (_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            if (renderData.constructionOverlay != null)
                state = renderData.constructionOverlay.State;
        }

        return state;
    }

    // Rooms were built or changed: have the house rebuild its room graph (edges, entrances) on the next update.
    public void RegenerateGraphRoomGrid()
    {
        // The House entity comes from the singleton registry and is changed through the default
        // injection world's EntityManager.
        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.AddComponent<House.RoomsUpdated>(GameManager.Singletons.GetEntity<House>());
    }

    /// <summary>
    /// Re-crops the existing background for or after construction. It destroys the current cropped
    /// sprite first, then crops the building sprite or the room's own background. This needs a
    /// background object, so rooms with an empty BackgroundId cannot use it.
    /// </summary>
    public void SetRoomBackgroundBuildingState(int roomId, bool building)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("SetRoomBackgroundBuildingState: No render data found for roomId " + roomId.ToString());
            return;
        }

        // positioning
        SpriteRenderer renderer = renderData.backgroundSprite.GetComponent<SpriteRenderer>();

        Object.Destroy(renderer.sprite);

        Vector3 bottomLeft = _gameMap.horizontalTilemap.GetCellCenterWorld(renderData.room.Bounds.min);
        Vector3 topRight = _gameMap.horizontalTilemap.GetCellCenterWorld(renderData.room.Bounds.max - new Vector3Int(1, 1, 0));
        Vector3 cellSize = _gameMap.horizontalTilemap.layoutGrid.cellSize;
        float x = topRight.x - bottomLeft.x;
        float y = topRight.y - bottomLeft.y;

        // The mask height is the room height plus 0.75 cells, with no separate crop offset;
        // CreateBackground instead adds 0.5 cells plus 0.25 units.
        Vector3 maskSize = new Vector3(x, y + cellSize.y * .75f, 1);

        float offset = renderData.room.IsStaircase ? 0.5f : 0;

        string bgId = building ?
            roomBeingBuiltBackgroundSprite :
            renderData.room.BackgroundId.ToString();

        Sprite sprite = GetSprite(bgId);
        renderer.sprite = CropBackground(sprite, maskSize, offset);
        Object.Destroy(sprite);

        if (renderer.sprite.pivot.y == 0)
        {
            renderer.transform.localPosition = new Vector3(0, -y / 2f - cellSize.y * .5f, 0);
        }
        else
        {
            renderer.transform.localPosition = new Vector3(0, y / 2f + cellSize.y * .5f, 0);
        }
    }

    /// <summary>
    /// Redraws a preview room at new bounds while keeping its container and overlay. It writes the
    /// updated room back into the render data, and DoDrawRoom moves the container to the new
    /// centre.
    /// </summary>
    public void MovePreviewRoom(int roomId, BoundsInt newBounds)
    {
        if (!_roomRenderData.TryGetValue(roomId, out RoomRenderData renderData))
        {
            Debug.LogError("MovePreviewRoom: No render data found for roomId " + roomId.ToString());
            return;
        }

        DestroyRoom(roomId, true, true);
        Room room = renderData.room;
        room.Bounds = newBounds;
        renderData.room = room;

        DoDrawRoom(roomId, room, RoomBuildState.Preview, renderData);
        // The kept overlay is rescaled to the new size: the distance between the corner cell
        // centres, plus half a cell in height.
        if (renderData.constructionOverlay != null)
        {
            Vector3 bottomLeft = _previewMap.horizontalTilemap.GetCellCenterWorld(room.Bounds.min);
            Vector3 topRight = _previewMap.horizontalTilemap.GetCellCenterWorld(room.Bounds.max - new Vector3Int(1, 1, 0));
            Vector3 cellSize = _previewMap.horizontalTilemap.layoutGrid.cellSize;
            float x = topRight.x - bottomLeft.x;
            float y = topRight.y - bottomLeft.y + cellSize.y * .5f;

            // worldPositionStays is false, so the overlay keeps its local position inside the
            // moved container.
            renderData.constructionOverlay.transform.SetParent(renderData.roomContainer.transform, false);
            renderData.constructionOverlay.SetScale(new Vector3(x, y, 1f));
        }
    }
}
