/*
 * Builds a catalogue of bottle body, cap and decal styles from the addressable sprite locations
 * labelled "BottleSprites", grouping sprite addresses by style folder and color folder, and loads
 * the alchemy data and style-exclusion data assets. Load starts these async loads once and
 * subscribes ReloadStyles to GameManager initialization, so the catalogue is built first with no
 * DLC filtering and rebuilt later without folders of disabled DLC packages. The filtered lists
 * start as copies of the full lists, and FilterOnBody narrows caps and decals by the chosen body's
 * ExcludeStyles. The Find*Index methods map a saved sprite address back to style, color and sprite
 * indexes.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Shared by part and decal styles; NameKey is the style folder name, the first path segment after
/// the part prefix.
/// </summary>
public interface IBottleStyle {
    string NameKey { get; set; }
}

[CreateAssetMenu(menuName = "PT/Bottle Style Data")]
public class BottleStyleData : ScriptableObject
{
    /// <summary>
    /// GetStyleData matches an entry when Style contains the body's NameKey; FilterOnBody drops cap
    /// and decal styles whose NameKey contains any ExcludeStyles string.
    /// </summary>
    [System.Serializable]
    public class BottleStyleDataEntry
    {
        public string Style;
        public bool BodyOnTop;
        public string[] ExcludeStyles;
    }
    
    public List<BottleStyleDataEntry> styleData;
}

public class BottleLibrary {
    /// <summary>
    /// Sprite addresses for one color folder of one style: body sprites under Body/ go to
    /// PrimarySprites and those under Neck/ to SecondarySprites, while every non-icon cap sprite
    /// goes to PrimarySprites.
    /// </summary>
    public class BottleColorSprites {
        // path of icon sprites
        public string NormalIcon, HoverIcon;

        // sprite paths of parts
        public List<string> PrimarySprites = new List<string>(), SecondarySprites = new List<string>();
    }

    /// <summary>
    /// Colors keeps color folders in first-seen order with one matching key in Sprites, and the
    /// color indexes from FindBodyIndex and FindCapIndex point into it.
    /// </summary>
    public class BottlePartStyle : IBottleStyle {
        // color key
        public string NameKey { get; set; }

        // available colors
        public List<string> Colors = new List<string>();

        // per-color
        public Dictionary<string, BottleColorSprites> Sprites = new Dictionary<string, BottleColorSprites>();
    }

    public class DecalStyle : IBottleStyle {
        // path of icon sprites
        public string NormalIcon, HoverIcon;

        // color key
        public string NameKey { get; set; }

        // sprite paths of parts
        public List<string> Sprites = new List<string>();
    }

    // bottle part style folder list
    public List<BottlePartStyle> BodyStyles = new List<BottlePartStyle>();
    public List<BottlePartStyle> CapStyles = new List<BottlePartStyle>();
    public List<DecalStyle> DecalStyles = new List<DecalStyle>();
    
    /// <summary>
    /// The Get*Style(index) accessors read these lists, and every catalogue rebuild resets them to
    /// full copies.
    /// </summary>
    public List<BottlePartStyle> FilteredBodyStyles = new List<BottlePartStyle>();
    public List<BottlePartStyle> FilteredCapStyles = new List<BottlePartStyle>();
    public List<DecalStyle> FilteredDecalStyles = new List<DecalStyle>();

    /// <summary>
    /// ExtractSpriteName cuts an address up to and including one of these markers, leaving
    /// "Style/Color/..." for bodies and caps or "Style/..." for decals.
    /// </summary>
    const string _bodyPrefix = "Bottle Selection/Bottle Types/", _capPrefix = "Bottle Selection/Cap Types/", _decalPrefix = "Bottle Selection/Decals/";
    
    /// <summary>
    /// Kept so Unload can release the bulk sprite load.
    /// </summary>
    AsyncOperationHandle _spriteOp;

    /// <summary>
    /// Kept so ReloadStyles can rebuild the catalogue without querying locations again.
    /// </summary>
    IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation> _spriteLocations;

    /// <summary>
    /// Guards the location query, the data loads and the OnInitialized subscription; the sprite
    /// load at the end of Load runs on every call.
    /// </summary>
    bool _isInitialized = false;

    List<BottleData.BottleAlchemyDataEntry> _alchemyData = new List<BottleData.BottleAlchemyDataEntry>();
    List<BottleStyleData.BottleStyleDataEntry> _styleData = new List<BottleStyleData.BottleStyleDataEntry>();
        
    public void Load() {
        if (!_isInitialized) {
            // The first build passes ignoreDLC true, so no DLC folder is skipped until
            // ReloadStyles runs.
            var locationOp = Addressables.LoadResourceLocationsAsync("BottleSprites", typeof(Sprite));
            locationOp.Completed += (l) => {
                _spriteLocations = l.Result;
                OnSpriteNamesLoaded(_spriteLocations, true);
            };

            Addressables.LoadAssetAsync<BottleData>("BottleData").Completed += op => {
                if (op.Status == AsyncOperationStatus.Failed) {
                    Debug.LogError("Error loading bottle data");
                }
                else if (op.Status == AsyncOperationStatus.Succeeded) {
                    Debug.Log("Loaded bottle data");
                    _alchemyData.Clear();
                    _alchemyData.AddRange(op.Result.alchemyData);

                    // Guid.Empty marks an entry with no research unlock, which IsUnlocked reports
                    // as unlocked.
                    foreach (var d in _alchemyData) {
                        d.UnlockId = d.ResearchUnlock != null
                            ? d.ResearchUnlock.Id.Guid
                            : System.Guid.Empty;
                    }
                    
                    Addressables.Release(op.Result);
                }
            };
            
            Addressables.LoadAssetAsync<BottleStyleData>("BottleStyleData").Completed += op => {
                if (op.Status == AsyncOperationStatus.Failed) {
                    Debug.LogError("Error loading bottle style data");
                }
                else if (op.Status == AsyncOperationStatus.Succeeded) {
                    Debug.Log("Loaded bottle style data");

                    _styleData.Clear();
                    if (op.Result.styleData != null) {
                        _styleData.AddRange(op.Result.styleData);
                    }
                    Addressables.Release(op.Result);
                }
            };

            _isInitialized = true;
            // Each later GameManager initialization rebuilds the catalogue with disabled DLC
            // folders removed.
            GameManager.Instance.OnInitialized += ReloadStyles;
        }
        
        // Loads every sprite under the label; completion only logs.
        _spriteOp = Addressables.LoadAssetsAsync<Sprite>("BottleSprites", null);
        
        _spriteOp.Completed += delegate(AsyncOperationHandle op) {
            if (op.Status == AsyncOperationStatus.Failed) {
                Debug.LogError("Error loading bottle sprites");
            }
            else if (op.Status == AsyncOperationStatus.Succeeded) {
                Debug.Log("Loaded bottles");
                foreach (var item in CapStyles) {
                    Debug.Log(" -> " + item.NameKey);
                }
            }
        };
    }

    /// <summary>
    /// Resetting _isInitialized makes the next Load repeat the queries and subscribe ReloadStyles
    /// again; the style lists and the existing subscription are left as they are.
    /// </summary>
    public void Unload() {
        if (_spriteOp.IsValid()) {
            Addressables.Release(_spriteOp);
        }
        
        _alchemyData.Clear();
        _styleData.Clear();
        _isInitialized = false;
        
        Debug.Log("Unloaded bottles");
    }

    /// <summary>
    /// Depends on _spriteLocations, which is set only in the location-load callback started by
    /// Load.
    /// </summary>
    public void ReloadStyles() {
        OnSpriteNamesLoaded(_spriteLocations, false);
    }

    /// <summary>
    /// Each Path becomes a regex by turning "*" into ".*"; other characters keep their regex
    /// meaning and the match is unanchored, so Path "Cap Types/Round*" matches "Bottle
    /// Selection/Cap Types/Round/Red/1". The first match in list order wins, and null is returned
    /// when none matches.
    /// </summary>
    public BottleData.BottleAlchemyDataEntry GetPartForSpritePath(string spritePath) {
        foreach (var entry in _alchemyData) {
            var regex = new Regex(entry.Path.Replace("*", ".*"));
            var m = regex.Match(spritePath);
            if (m.Success) {
                return entry;
            }
        }

        Debug.LogError($"No bottle data match for part {spritePath}");
        return null;
    }

    /// <summary>
    /// Suffix match: returns the first entry whose Path ends with subPath, otherwise logs and
    /// returns null.
    /// </summary>
    public BottleData.BottleAlchemyDataEntry GetPartData(string subPath) {
        foreach (var entry in _alchemyData) {
            if (entry.Path.EndsWith(subPath)) {
                return entry;
            }
        }

        Debug.LogError($"No bottle data match for part {subPath}");
        return null;
    }

    /// <summary>
    /// Substring match on Style, first entry wins, so nameKey "Round" also matches a Style
    /// "RoundTall"; null when none matches.
    /// </summary>
    public BottleStyleData.BottleStyleDataEntry GetStyleData(string nameKey) {
        foreach (var entry in _styleData) {
            if (entry.Style.Contains(nameKey)) {
                return entry;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Blocks the caller until the load completes; null or empty paths return null without loading.
    /// </summary>
    public Sprite GetSprite(string path) {
        if (string.IsNullOrEmpty(path)) {
            return null;
        }

        return Addressables.LoadAssetAsync<Sprite>(path).WaitForCompletion();
    }

    /// <summary>
    /// Resolves the entry by suffix through GetPartData, then asks the research manager unless the
    /// entry has no unlock id.
    /// </summary>
    public bool IsUnlocked(string path) {
        var data = GetPartData(path);

        if (data.UnlockId == System.Guid.Empty) {
            return true;
        }
        else {
            return GameManager.Research.IsItemUnlocked(data.UnlockId);
        }
    }
    
    /// <summary>
    /// Names come from the full, unfiltered list in catalogue order; the cap and decal versions
    /// below work the same way.
    /// </summary>
    public List<string> GetBodyStyleNames() {
        var names = new List<string>();
        
        foreach (var style in BodyStyles) {
            names.Add(style.NameKey);
        }

        return names;
    }
    
    public List<string> GetCapStyleNames() {
        var names = new List<string>();
        
        foreach (var style in CapStyles) {
            names.Add(style.NameKey);
        }

        return names;
    }
    
    public List<string> GetDecalStyleNames() {
        var names = new List<string>();
        
        foreach (var style in DecalStyles) {
            names.Add(style.NameKey);
        }

        return names;
    }

    public BottlePartStyle GetBodyStyle(int index) {
        return FilteredBodyStyles[index];
    }

    /// <summary>
    /// Example: "Bottle Selection/Cap Types/Round/Red/Cap1" with _capPrefix gives "Round/Red/Cap1";
    /// callers check Contains first, as IndexOf gives -1 when the prefix is absent.
    /// </summary>
    public string ExtractSpriteName(string path, string prefix) {
        return path.Substring(path.IndexOf(prefix) + prefix.Length);
    }

    /// <summary>
    /// Outputs stay -1 past the step that fails, so an unknown color sets bodyStyleIndex but leaves
    /// the other three at -1. BodyStyles is searched, which matches FilteredBodyStyles because
    /// FilterOnBody refills that list in full.
    /// </summary>
    public void FindBodyIndex(string bodySpriteName,
        string neckSpriteName,
        out int bodyStyleIndex,
        out int bodyColorIndex,
        out int bodyIndex,
        out int neckIndex) {

        bodyStyleIndex = -1;
        bodyColorIndex = -1;
        bodyIndex = -1;
        neckIndex = -1;

        if (!bodySpriteName.Contains(_bodyPrefix) ||
            !neckSpriteName.Contains(_bodyPrefix)) {
                return;
        }

        var bodySubPath = ExtractSpriteName(bodySpriteName, _bodyPrefix);
        var neckSubPath = ExtractSpriteName(neckSpriteName, _bodyPrefix);

        // Needs at least style and color segments; split[1] throws on a shorter sub path.
        var split = bodySubPath.Split('/');
        var styleName = split[0];
        var colorKey = split[1];

        bodyStyleIndex = BodyStyles.FindIndex(s => s.NameKey == styleName);
        if (bodyStyleIndex == -1) {
            return;
        }

        var bodyStyle = BodyStyles[bodyStyleIndex];
        bodyColorIndex = bodyStyle.Colors.IndexOf(colorKey);
        if (bodyColorIndex == -1) {
            return;
        }

        var spriteColorItem = bodyStyle.Sprites[colorKey];
        // Compares full addresses, since the sprite lists store full addresses rather than sub
        // paths.
        bodyIndex = spriteColorItem.PrimarySprites.IndexOf(bodySpriteName);
        neckIndex = spriteColorItem.SecondarySprites.IndexOf(neckSpriteName);
    }

    public void FindCapIndex(string capSpriteName, out int capStyleIndex, out int capColorIndex, out int capIndex) {
        capStyleIndex = -1;
        capColorIndex = -1;
        capIndex = -1;

        if (!capSpriteName.Contains(_capPrefix)) {
            return;
        }

        var capSubPath = ExtractSpriteName(capSpriteName, _capPrefix);

        var split = capSubPath.Split('/');
        var styleName = split[0];
        var colorKey = split[1];

        // Searches the filtered list so the index fits GetCapStyle; a style excluded by
        // FilterOnBody yields -1.
        capStyleIndex = FilteredCapStyles.FindIndex(s => s.NameKey == styleName);
        if (capStyleIndex == -1) {
            return;
        }

        var capStyle = FilteredCapStyles[capStyleIndex];
        capColorIndex = capStyle.Colors.IndexOf(colorKey);
        if (capColorIndex == -1) {
            return;
        }

        var spriteColorItem = capStyle.Sprites[colorKey];
        capIndex = spriteColorItem.PrimarySprites.IndexOf(capSpriteName);
    }

    public void FindDecalIndex(string decalSpriteName, out int decalStyleIndex, out int decalIndex) {
        decalStyleIndex = -1;
        decalIndex = -1;

        if (!decalSpriteName.Contains(_decalPrefix)) {
            return;
        }

        var decalSubPath = ExtractSpriteName(decalSpriteName, _decalPrefix);

        var split = decalSubPath.Split('/');
        var styleName = split[0];

        // Decals have no color level, so only the style segment is used and the sprite index is
        // taken from the full address.
        decalStyleIndex = FilteredDecalStyles.FindIndex(s => s.NameKey == styleName);
        if (decalStyleIndex == -1) {
            return;
        }

        var decalStyle = FilteredDecalStyles[decalStyleIndex];

        decalIndex = decalStyle.Sprites.IndexOf(decalSpriteName);
    }

    public BottlePartStyle GetCapStyle(int index) {
        return FilteredCapStyles[index];
    }

    public DecalStyle GetDecalStyle(int index) {
        return FilteredDecalStyles[index];
    }
    
    /// <summary>
    /// index refers to FilteredBodyStyles and is read before that list is refilled from BodyStyles.
    /// Caps and decals are rebuilt: all kept when the body has no style data or an empty
    /// ExcludeStyles, otherwise a style is dropped when its NameKey contains any exclude string, so
    /// ["Cork"] drops both "Cork" and "CorkSmall".
    /// </summary>
    public void FilterOnBody(int index) {
        var bodyStyle = FilteredBodyStyles[index];
        FilteredBodyStyles.Clear();

        FilteredBodyStyles.AddRange(BodyStyles);
        
        FilteredCapStyles.Clear();
        FilteredDecalStyles.Clear();

        var styleData = GetStyleData(bodyStyle.NameKey);
        if (styleData == null || styleData.ExcludeStyles.Length == 0) {
            FilteredCapStyles.AddRange(CapStyles);
            FilteredDecalStyles.AddRange(DecalStyles);
        }
        else {
            bool skip = false;
            foreach (var capStyle in CapStyles) {
                skip = false;
                foreach (var exclude in styleData.ExcludeStyles) {
                    if (capStyle.NameKey.Contains(exclude)) {
                        skip = true;
                        break;
                    }
                }

                if (!skip) {
                    FilteredCapStyles.Add(capStyle);
                }
            }

            foreach (var decalStyle in DecalStyles) {
                skip = false;
                foreach (var exclude in styleData.ExcludeStyles) {
                    if (decalStyle.NameKey.Contains(exclude)) {
                        skip = true;
                        break;
                    }
                }

                if (!skip) {
                    FilteredDecalStyles.Add(decalStyle);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds all three lists from scratch. Unless ignoreDLC is set, each package index whose DLC
    /// is disabled adds folder "DLC{i}", and any location whose key contains one is skipped; with
    /// three packages and only package 1 enabled, keys containing "DLC0" or "DLC2" are dropped.
    /// </summary>
    void OnSpriteNamesLoaded(IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation> locations, bool ignoreDLC = false) {
        BodyStyles.Clear();
        CapStyles.Clear();
        DecalStyles.Clear();

        var dlcFolders = new List<string>();
        if (!ignoreDLC) {
            for (int i = 0; i < GameManager.Config.numberOfDLCPackages; i++) {
                if (!GameManager.DLCManager.IsDLCEnabled(i)) {
                    dlcFolders.Add(string.Format("DLC{0}", i));
                }
            }
        }

        foreach (var location in locations) {
            bool skip = false;
            foreach (var dlcFolder in dlcFolders) {
                if (location.PrimaryKey.Contains(dlcFolder)) {
                    skip = true;
                    break;
                }
            }

            if (skip) {
                continue;
            }
            
            // A key is classified by the first of these prefixes it contains, body before cap
            // before decal.
            if (location.PrimaryKey.Contains(_bodyPrefix)) {
                AddSprite(BodyStyles, location.PrimaryKey, ExtractSpriteName(location.PrimaryKey, _bodyPrefix), true);
            }
            else if (location.PrimaryKey.Contains(_capPrefix)) {
                AddSprite(CapStyles, location.PrimaryKey, ExtractSpriteName(location.PrimaryKey, _capPrefix), false);
            }
            else if (location.PrimaryKey.Contains(_decalPrefix)) {
                AddDecalSprite(DecalStyles, location.PrimaryKey, ExtractSpriteName(location.PrimaryKey, _decalPrefix));
            }
        }

        Debug.Log( $"Loaded bottle part catalogue: {BodyStyles.Count} {CapStyles.Count} {DecalStyles.Count}");

        // Sorting by sub path makes body and neck indexes follow sprite names rather than location
        // order, so saved indexes resolve the same after a rebuild.
        foreach (var bodyStyle in BodyStyles) {
            foreach (var color in bodyStyle.Sprites.Keys) {
                bodyStyle.Sprites[color].PrimarySprites.Sort((a,b) => ExtractSpriteName(a, _bodyPrefix).CompareTo(ExtractSpriteName(b, _bodyPrefix)));
                bodyStyle.Sprites[color].SecondarySprites.Sort((a,b) => ExtractSpriteName(a, _bodyPrefix).CompareTo(ExtractSpriteName(b, _bodyPrefix)));
            }
        }
        
        // Resetting the filters discards any earlier FilterOnBody result.
        FilteredBodyStyles.Clear();
        FilteredBodyStyles.AddRange(BodyStyles);
        
        FilteredCapStyles.Clear();
        FilteredCapStyles.AddRange(CapStyles);
        
        FilteredDecalStyles.Clear();
        FilteredDecalStyles.AddRange(DecalStyles);
    }

    /// <summary>
    /// Finds or creates the style named by the first segment and registers the color from the
    /// second, then files the address. Example: "Round/Red/Body/1" goes to Round, Red,
    /// PrimarySprites; "Round/Red/IconHover" sets HoverIcon, since any sub path containing "Icon"
    /// counts as an icon.
    /// </summary>
    void AddSprite(List<BottlePartStyle> styles, string fullPath, string subPath, bool isBody) {
        var split = subPath.Split('/');
        var styleName = split[0];
        var colorKey = split[1];

        BottlePartStyle style = null;
        foreach (var item in styles) {
            if (item.NameKey == styleName) {
                style = item;
                break;
            }
        }

        if (style == null) {
            style = new BottlePartStyle() { NameKey = styleName };

            styles.Add(style);
        }
        
        if (!style.Colors.Contains(colorKey)) {
            style.Colors.Add(colorKey);
        }

        BottleColorSprites partSprites = null;
        if (!style.Sprites.TryGetValue(colorKey, out partSprites)) {
            partSprites = new BottleColorSprites();
            style.Sprites.Add(colorKey, partSprites);
        }

        // add sprite to that style's sprite list
        if (subPath.Contains("Icon")) {
            if (subPath.Contains("Hover")) {
                partSprites.HoverIcon = fullPath;
            }
            else {
                partSprites.NormalIcon = fullPath;
            }
        }
        else {
            // A body sprite under neither Body/ nor Neck/ is not stored; one containing both goes
            // into both lists.
            if (isBody) {
                if (subPath.Contains("Body/")) {
                    partSprites.PrimarySprites.Add(fullPath);
                }
                if (subPath.Contains("Neck/")) {
                    partSprites.SecondarySprites.Add(fullPath);
                }
            }
            else {
                partSprites.PrimarySprites.Add(fullPath);
            }
        }
    }

    /// <summary>
    /// Groups decals by the first segment only and appends every address without a duplicate check.
    /// </summary>
    void AddDecalSprite(List<DecalStyle> styles, string fullPath, string subPath) {
        var split = subPath.Split('/');
        var styleName = split[0];

        DecalStyle style = null;
        foreach (var item in styles) {
            if (item.NameKey == styleName) {
                style = item;
                break;
            }
        }

        if (style == null) {
            style = new DecalStyle() { NameKey = styleName };

            styles.Add(style);
        }

        // add sprite to that style's sprite list
        style.Sprites.Add(fullPath);
    }
}
