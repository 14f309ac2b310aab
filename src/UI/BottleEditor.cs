/*
 * Lets the player assemble a bottle from body, neck, cap and optional decal sprites drawn from a
 * BottleLibrary. The choices are held as index properties, and the three scroll views report style
 * choices back through callbacks. Each change re-clamps the affected indices to the chosen style,
 * rebuilds the colour buttons, lays out the sprite images and rebuilds a Bottle with cost and
 * quality. The result is passed to OnBottleUpdated unless DisableCallback is set. Initialize must
 * run first because it supplies the library. FilterOnBody must run after the body style is fixed
 * and before cap and decal work, since the cap and decal lists depend on the body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BottleEditor : MonoBehaviour
{
    /// <summary>
    /// Style indices are positions in the library's filtered style lists. They are the part index a
    /// scroll view reports, not the position of its visible element.
    /// </summary>
    public int BodyStyleIndex { get; set; }
    public int CapStyleIndex { get; set; }
    public int DecalStyleIndex { get; set; }

    /// <summary>
    /// Sprite indices inside the chosen style's sprite lists for the current colour. A
    /// DecalStyleIndex of -1 means the bottle has no decal.
    /// </summary>
    public int BodyIndex { get; set; }
    public int NeckIndex { get; set; }
    public int CapIndex { get; set; }
    public int DecalIndex { get; set; }

    public int BodyColorIndex { get; set; }
    public int CapColorIndex { get; set; }

    public Image body;
    public Image neck;
    public Image cap;

    public Image decal;
    
    public GameObject buttonContainer;
    public GameObject[] trinketButtons;

    public RectTransform capColorLayout;
    public RectTransform bodyColorLayout;

    public GameObject colorButtonPrefab;

    public BottlePartScrollView bodyStylesList;
    public BottlePartScrollView capStylesList;
    public BottlePartScrollView decalStylesList;

    private BottleLibrary _bottleLibrary;

    private BottleLibrary.BottlePartStyle _bodyStyle;
    private BottleLibrary.BottlePartStyle _capStyle;
    private BottleLibrary.DecalStyle _decalStyle;

    private bool _isInitialized;

    public bool DisableCallback { get; set; }
    
    public Action<Bottle> OnBottleUpdated;

    /// <summary>
    /// Set by the button handlers and never cleared in this class.
    /// </summary>
    public bool bottleChanged;
    public bool capChanged;
    public bool colorChanged;

    /// <summary>
    /// Rebuilt on every bottle update; keyed by style NameKey, each entry carries the quality added
    /// or multiplied by that part.
    /// </summary>
    public Dictionary<string, StatBreakdownTextEntry> QualityBreakdownText = new();
    
    public void Initialize(BottleLibrary bottleLibrary)
    {
        // Decal indices start at -1 only on the first call, so a later Initialize keeps whatever
        // decal was chosen.
        if (!_isInitialized)
        {
            DecalStyleIndex = -1;
            DecalIndex = -1;
            _isInitialized = true;
        }

        _bottleLibrary = bottleLibrary;

        bodyStylesList.OnStyleSelected = OnBodyStyleSelected;
        capStylesList.OnStyleSelected = OnCapStyleSelected;
        decalStylesList.OnStyleSelected = OnDecalStyleSelected;

        // The current styles are captured by NameKey before the lists are rebuilt, so SetContent
        // can reselect the same style by key even if its position changed. An out-of-range index
        // gives a null key and falls back to the scroll view's default.
        string bodyStyleKey = null;
        string capStyleKey = null;
        string decalStyleKey = null;

        if (BodyStyleIndex >= 0 && BodyStyleIndex < _bottleLibrary.FilteredBodyStyles.Count)
            bodyStyleKey = _bottleLibrary.FilteredBodyStyles[BodyStyleIndex].NameKey;
        if (CapStyleIndex >= 0 && CapStyleIndex < _bottleLibrary.FilteredCapStyles.Count)
            capStyleKey = _bottleLibrary.FilteredCapStyles[CapStyleIndex].NameKey;
        if (DecalStyleIndex >= 0 && DecalStyleIndex < _bottleLibrary.FilteredDecalStyles.Count)
            decalStyleKey = _bottleLibrary.FilteredDecalStyles[DecalStyleIndex].NameKey;

        BodyStyleIndex = bodyStylesList.SetContent(_bottleLibrary.FilteredBodyStyles, bodyStyleKey, _bottleLibrary);
        CapStyleIndex = capStylesList.SetContent(_bottleLibrary.FilteredCapStyles, capStyleKey, _bottleLibrary);
        DecalStyleIndex = decalStylesList.SetContent(_bottleLibrary.FilteredDecalStyles, decalStyleKey, _bottleLibrary);

        UpdateBodyStyle();
        
        // Restricts the cap and decal lists to what fits the chosen body, which is why the cap and
        // decal updates come after it.
        _bottleLibrary.FilterOnBody(BodyStyleIndex);

        UpdateCapStyle();

        UpdateDecalStyle();

        UpdateBottle();
    }

    public void Clear()
    {
        if (!_isInitialized)
            return;
        
        DecalStyleIndex = -1;
        DecalIndex = -1;

        // Only the body, neck, cap sprite, decal and colour indices are reset. DecalStyleIndex -1
        // means no decal is drawn; CapStyleIndex keeps its value.
        BodyStyleIndex = 0;
        BodyIndex = 0;
        NeckIndex = 0;

        CapIndex = 0;

        DecalIndex = 0;

        BodyColorIndex = 0;
        CapColorIndex = 0;

        UpdateBodyStyle();
        _bottleLibrary.FilterOnBody(BodyStyleIndex);
        UpdateCapStyle();
        UpdateDecalStyle();

        UpdateBottle();
    }

    public void SetBottle(Bottle bottle)
    {
        // The library maps the stored sprite names back to style, colour and sprite indices.
        _bottleLibrary.FindBodyIndex(
            bottle.BodySprite.ToString(),
            bottle.NeckSprite.ToString(),
            out int styleIndex,
            out int colorIndex,
            out int spriteIndex,
            out int secondarySpriteIndex);

        BodyStyleIndex = styleIndex;
        BodyColorIndex = colorIndex;
        BodyIndex = spriteIndex;
        NeckIndex = secondarySpriteIndex;

        _bottleLibrary.FilterOnBody(BodyStyleIndex);

        _bottleLibrary.FindCapIndex(
            bottle.CapSprite.ToString(),
            out int capStyleIndex,
            out int capColorIndex,
            out int capSpriteIndex);

        CapStyleIndex = capStyleIndex;
        CapColorIndex = capColorIndex;
        CapIndex = capSpriteIndex;

        _bottleLibrary.FindDecalIndex(
            bottle.DecalSprite.ToString(),
            out int decalStyleIndex,
            out int decalSpriteIndex);
        DecalStyleIndex = decalStyleIndex;
        DecalIndex = decalSpriteIndex;

        string capStyleKey = null;
        string decalStyleKey = null;

        // The cap and decal indices found above are read as positions in the lists filtered for
        // the new body, and are turned into keys so the rebuilt lists can reselect them.
        if (CapStyleIndex >= 0 && CapStyleIndex < _bottleLibrary.FilteredCapStyles.Count)
            capStyleKey = _bottleLibrary.FilteredCapStyles[CapStyleIndex].NameKey;
        if (DecalStyleIndex >= 0 && DecalStyleIndex < _bottleLibrary.FilteredDecalStyles.Count)
            decalStyleKey = _bottleLibrary.FilteredDecalStyles[DecalStyleIndex].NameKey;

        CapStyleIndex = capStylesList.SetContent(_bottleLibrary.FilteredCapStyles, capStyleKey, _bottleLibrary);
        DecalStyleIndex = decalStylesList.SetContent(_bottleLibrary.FilteredDecalStyles, decalStyleKey, _bottleLibrary);

        // Highlights the entries by part index. The decal index is then taken from the view's
        // selected position, which becomes -1 when no listed decal matched.
        bodyStylesList.SetSelection(BodyStyleIndex);
        capStylesList.SetSelection(CapStyleIndex);
        decalStylesList.SetSelection(DecalStyleIndex);
        
        DecalStyleIndex = decalStylesList.SelectedIndex;
        
        UpdateBodyStyle();
        UpdateCapStyle();
        UpdateDecalStyle();

        UpdateBottle();
    }

    public void SetEnabled(bool enable)
    {
        buttonContainer.SetActive(enable);
    }

    public void UpdateBodyStyle()
    {
        _bodyStyle = _bottleLibrary.GetBodyStyle(BodyStyleIndex);
        // Colour and sprite indices carried over from a previous style are clamped into the new
        // style's range. For example, colour index 3 becomes 1 when the new style has two colours.
        BodyColorIndex = Mathf.Clamp(BodyColorIndex, 0, _bodyStyle.Colors.Count - 1);
        BottleLibrary.BottleColorSprites bySprite = _bodyStyle.Sprites[_bodyStyle.Colors[BodyColorIndex]];
        BodyIndex = Mathf.Clamp(BodyIndex, 0, bySprite.PrimarySprites.Count - 1);
        NeckIndex = Mathf.Clamp(NeckIndex, 0, bySprite.SecondarySprites.Count - 1);

        UpdateColorButtons(true);

        BottleStyleData.BottleStyleDataEntry data = _bottleLibrary.GetStyleData(_bodyStyle.NameKey);
        // Unity UI draws later siblings over earlier ones, so index 1 puts the body image above
        // the sibling at index 0.
        if (data != null && data.BodyOnTop)
            body.transform.SetSiblingIndex(1);
        else
            body.transform.SetSiblingIndex(0);
    }

    public void UpdateCapStyle()
    {
        _capStyle = _bottleLibrary.GetCapStyle(CapStyleIndex);
        CapColorIndex = Mathf.Clamp(CapColorIndex, 0, _capStyle.Colors.Count - 1);
        BottleLibrary.BottleColorSprites cySprite = _capStyle.Sprites[_capStyle.Colors[CapColorIndex]];
        CapIndex = Mathf.Clamp(CapIndex, 0, cySprite.PrimarySprites.Count - 1);
        
        UpdateColorButtons(false);
    }

    public void UpdateDecalStyle()
    {
        // With no decal chosen, _decalStyle keeps its old value, but it is only read while
        // DecalStyleIndex is not -1.
        if (DecalStyleIndex != -1)
        {
            _decalStyle = _bottleLibrary.GetDecalStyle(DecalStyleIndex);
            DecalIndex = Mathf.Clamp(DecalIndex, 0, _decalStyle.Sprites.Count - 1);
        }
        
        UpdateBottle();
    }

    /// <summary>
    /// Rebuilds one button per colour of the body or cap style. Each button shows that colour's
    /// normal icon, uses the hover icon when highlighted or pressed, and reports its colour index
    /// when clicked.
    /// </summary>
    public void UpdateColorButtons(bool body)
    {
        RectTransform layout = body ? bodyColorLayout : capColorLayout;

        BottleLibrary.BottlePartStyle style = body ? _bodyStyle : _capStyle;
        
        // Old buttons are destroyed before the new ones are added, so the layout holds one set per
        // style.
        foreach (Transform child in layout)
        {
            Destroy(child.gameObject);
        }

        for (int i = 0; i < style.Colors.Count; ++i)
        {
            BottleLibrary.BottleColorSprites cySprites = style.Sprites[style.Colors[i]];
            Button button = Instantiate(colorButtonPrefab).GetComponent<Button>();
            button.transform.SetParent(layout, false);
            Sprite normal = _bottleLibrary.GetSprite(cySprites.NormalIcon);
            Sprite hover = _bottleLibrary.GetSprite(cySprites.HoverIcon);
            button.GetComponent<Image>().sprite = normal;
            SpriteState state = button.spriteState;
            state.highlightedSprite = hover;
            state.pressedSprite = hover;
            state.selectedSprite = normal;
            state.disabledSprite = normal;
            button.spriteState = state;
            InfoModeElement infoElement = button.GetComponent<InfoModeElement>();
            
            // A fresh copy per iteration, so each click handler keeps its own colour index instead
            // of the loop's final value.
            int colorIndex = i;
            
            if (body)
            {
                button.onClick.AddListener(() => { OnBodyColorButton(colorIndex); });
                if (infoElement != null)
                    infoElement.id = "IM_04/BottleColor";
            }
            else
            {
                button.onClick.AddListener(() => { OnCapColorButton(colorIndex); });
                if (infoElement != null)
                    infoElement.id = "IM_04/CapColor";
            }
        }
    }
    
    /// <summary>
    /// Draws the current choices. Each image is sized to half its sprite's pixel size, and the
    /// parts are stacked using the sprite pivots. The decal is placed inside the body, then the
    /// Bottle data is rebuilt.
    /// </summary>
    public void UpdateBottle()
    {
        BottleLibrary.BottleColorSprites byColorSprites = _bodyStyle.Sprites[_bodyStyle.Colors[BodyColorIndex]];
        body.sprite = _bottleLibrary.GetSprite(byColorSprites.PrimarySprites[BodyIndex]);
        neck.sprite = _bottleLibrary.GetSprite(byColorSprites.SecondarySprites[NeckIndex]);

        BottleLibrary.BottleColorSprites cyColorSprites = _capStyle.Sprites[_capStyle.Colors[CapColorIndex]];
        cap.sprite = _bottleLibrary.GetSprite(cyColorSprites.PrimarySprites[CapIndex]);

        foreach (var button in trinketButtons)
        {
            // The decal arrow buttons show only when the decal list has entries and a decal is
            // chosen.
            button.SetActive(decalStylesList.NumElements > 0 && DecalStyleIndex != -1);
        }
        
        if (DecalStyleIndex != -1)
        {
            decal.sprite = _bottleLibrary.GetSprite(_decalStyle.Sprites[DecalIndex]);
            decal.gameObject.SetActive(true);
        }
        else
            decal.gameObject.SetActive(false);

        RectTransform bodyTransform = (RectTransform)body.transform;
        RectTransform neckTransform = (RectTransform)neck.transform;
        RectTransform capTransform = (RectTransform)cap.transform;
        RectTransform decalTransform = (RectTransform)decal.transform;

        // Sprite pivots are in pixels from the sprite's lower-left corner. The offset ((pivot.x −
        // width/2)/2, pivot.y/2) moves from the image position to the pivot at half scale.
        // Example: a 200×300 body sprite with pivot (100, 280) gets size 100×150 and offset (0,
        // 140).
        bodyTransform.sizeDelta = body.sprite.rect.size / 2f;
        Vector2 bodyPosition = bodyTransform.anchoredPosition + new Vector2(
            (body.sprite.pivot.x - body.sprite.rect.size.x / 2f) / 2f,
            body.sprite.pivot.y / 2f);
        // The neck is anchored at the body's pivot point, and the cap is placed so its own pivot
        // lands on the neck's pivot.
        neckTransform.anchoredPosition = bodyPosition;
        neckTransform.sizeDelta = neck.sprite.rect.size / 2f;
        Vector2 neckPosition = neckTransform.anchoredPosition + new Vector2(
            (neck.sprite.pivot.x - neck.sprite.rect.size.x / 2f) / 2f,
            neck.sprite.pivot.y / 2f);
        
        Vector2 capPivotOffset =
            new Vector2((cap.sprite.pivot.x - cap.sprite.rect.size.x / 2f) / 2f, cap.sprite.pivot.y / 2f);
        capTransform.sizeDelta = cap.sprite.rect.size / 2f;
        capTransform.anchoredPosition = neckPosition - capPivotOffset;

        if (DecalStyleIndex != -1)
        {
            BottleData.BottleAlchemyDataEntry bodyData = _bottleLibrary.GetPartForSpritePath(byColorSprites.PrimarySprites[BodyIndex]);
            Vector2 decalPivotOffset =
                new Vector2((decal.sprite.pivot.x - decal.sprite.rect.size.x / 2f) / 2f, decal.sprite.pivot.y-decal.sprite.rect.size.y/4f);
            // decalPosition is a fraction of the body's size measured from the body's horizontal
            // centre and its anchored y. With (0.5, 0.4) on a 100×150 body, the offset is (0, 60).
            // decalSize becomes a uniform scale.
            Vector2 decalPosition = bodyTransform.anchoredPosition + new Vector2(
                (bodyData.decalPosition.x - .5f) * bodyTransform.sizeDelta.x,
                bodyData.decalPosition.y * bodyTransform.sizeDelta.y);
            decalTransform.anchoredPosition = decalPosition - decalPivotOffset;
            decalTransform.localScale = new Vector3(bodyData.decalSize, bodyData.decalSize, 1);
        }

        UpdateBottleData();
    }

    private void UpdateBottleData()
    {
        // Quality is the sum of the body's, decal's and cap's base qualities, multiplied by the
        // cap's modifier and rounded to one decimal. Example: (2 + 1 + 0.5) × 1.15 = 4.025, ten
        // times that is 40.25, which rounds to 40, giving 4.0.
        Bottle data = new Bottle();
        // Cleared first so the breakdown lists only the current parts; Dictionary.Add throws if
        // two of the chosen styles share a NameKey.
        QualityBreakdownText.Clear();
        
        BottleLibrary.BottleColorSprites cySprites = _bodyStyle.Sprites[_bodyStyle.Colors[BodyColorIndex]];
        data.BodySprite = cySprites.PrimarySprites[BodyIndex];
        data.NeckSprite = cySprites.SecondarySprites[NeckIndex];

        BottleLibrary.BottleColorSprites capColorSprites = _capStyle.Sprites[_capStyle.Colors[CapColorIndex]];
        data.CapSprite = capColorSprites.PrimarySprites[CapIndex];

        BottleData.BottleAlchemyDataEntry byData = _bottleLibrary.GetPartForSpritePath(cySprites.PrimarySprites[BodyIndex]);
        BottleData.BottleAlchemyDataEntry sliData = _bottleLibrary.GetPartForSpritePath(cySprites.SecondarySprites[NeckIndex]);

        data.BottleCost = byData.PricePerBatch;
        QualityBreakdownText.Add(_bodyStyle.NameKey,
            new StatBreakdownTextEntry()
            {
                value = byData.BaseQuality, isMultiplier = false, externalFactor = false
            });
        
        BottleData.BottleAlchemyDataEntry cyData = _bottleLibrary.GetPartForSpritePath(capColorSprites.PrimarySprites[CapIndex]);
        data.CapCost = cyData.PricePerBatch;

        data.Quality = byData.BaseQuality;
        BottleStyleData.BottleStyleDataEntry bsData = _bottleLibrary.GetStyleData(_bodyStyle.NameKey);
        if (bsData != null)
            data.BodyOnTop = bsData.BodyOnTop;
        
        if (DecalStyleIndex != -1)
        {
            data.DecalSprite = _decalStyle.Sprites[DecalIndex];
            BottleData.BottleAlchemyDataEntry layerData = _bottleLibrary.GetPartForSpritePath(_decalStyle.Sprites[DecalIndex]);
            data.TrinketCost = layerData.PricePerBatch;
            data.Quality += layerData.BaseQuality;
            QualityBreakdownText.Add(_decalStyle.NameKey,
                new StatBreakdownTextEntry()
                {
                    value = layerData.BaseQuality, isMultiplier = false, externalFactor = false
                });
        }

        data.Quality += cyData.BaseQuality;

        data.Quality *= cyData.QualityModifier;
        // Scaling by ten before rounding to an int, then dividing back, keeps one decimal place.
        data.Quality = Utils.RoundToInt(data.Quality * 10f) / 10f;
        QualityBreakdownText.Add(_capStyle.NameKey,
            new StatBreakdownTextEntry()
            {
                value = cyData.QualityModifier, isMultiplier = true, externalFactor = false
            });

        // DisableCallback lets a caller change the editor without a notification.
        if (!DisableCallback)
            OnBottleUpdated?.Invoke(data);
    }

    private void OnBodyColorButton(int index)
    {
        BodyColorIndex = index;
        UpdateBottle();
        AudioManager.PlayAudio("ui_bottle_style_color_customization", gameObject);
        capChanged = true;
        bottleChanged = true;
        colorChanged = true;

        // The tutorial state is raised but never lowered: the cap, neck, body and colour buttons
        // lift it to 1, 2, 3 and 4 respectively.
        if (GameManager.Tutorial.GetBarkGraphicState("TB_02C.3") < 4)
            GameManager.Tutorial.SetBarkGraphicState("TB_02C.3", 4, -1, -1);
    }

    private void OnCapColorButton(int index)
    {
        CapColorIndex = index;
        UpdateBottle();
        AudioManager.PlayAudio("ui_bottle_style_color_customization", gameObject);
        capChanged = true;
        bottleChanged = true;
        colorChanged = true;

        if (GameManager.Tutorial.GetBarkGraphicState("TB_02C.3") < 4)
            GameManager.Tutorial.SetBarkGraphicState("TB_02C.3", 4, -1, -1);
    }

    /// <summary>
    /// Steps through the body sprites of the current colour and wraps at either end. With three
    /// sprites, index 2 + 1 becomes 0 and 0 − 1 becomes 2. The neck, cap and decal buttons use the
    /// same wrap.
    /// </summary>
    public void OnChangeBodyButton(int direction)
    {
        AudioManager.PlayAudio("ui_bottle_style_neck_customization");

        BodyIndex += direction;

        string colorKey = _bodyStyle.Colors[BodyColorIndex];
        if (BodyIndex < 0)
            BodyIndex = _bodyStyle.Sprites[colorKey].PrimarySprites.Count-1;
        else if (BodyIndex >= _bodyStyle.Sprites[colorKey].PrimarySprites.Count)
            BodyIndex = 0;
        
        UpdateBottle();

        if (GameManager.Tutorial.GetBarkGraphicState("TB_02C.3") < 3)
            GameManager.Tutorial.SetBarkGraphicState("TB_02C.3", 3, -1, -1);
        
        capChanged = true;
        bottleChanged = true;
    }

    public void OnChangeNeckButton(int direction)
    {
        NeckIndex += direction;

        string colorKey = _bodyStyle.Colors[BodyColorIndex];
        if (NeckIndex < 0)
            NeckIndex = _bodyStyle.Sprites[colorKey].SecondarySprites.Count-1;
        else if (NeckIndex >= _bodyStyle.Sprites[colorKey].SecondarySprites.Count)
            NeckIndex = 0;
        
        UpdateBottle();
        
        AudioManager.PlayAudio("ui_bottle_style_neck_customization", gameObject);

        if (GameManager.Tutorial.GetBarkGraphicState("TB_02C.3") < 2)
            GameManager.Tutorial.SetBarkGraphicState("TB_02C.3", 2, -1, -1);

        capChanged = true;
        bottleChanged = true;
    }

    public void OnChangeCapButton(int direction)
    {
        CapIndex += direction;

        string colorKey = _capStyle.Colors[CapColorIndex];
        if (CapIndex < 0)
            CapIndex = _capStyle.Sprites[colorKey].PrimarySprites.Count-1;
        else if (CapIndex >= _capStyle.Sprites[colorKey].PrimarySprites.Count)
            CapIndex = 0;
        
        UpdateBottle();
        
        AudioManager.PlayAudio("ui_bottle_style_cork_customization", gameObject);

        if (GameManager.Tutorial.GetBarkGraphicState("TB_02C.3") < 1)
            GameManager.Tutorial.SetBarkGraphicState("TB_02C.3", 1, -1, -1);
        
        capChanged = true;
    }

    public void OnChangeDecalButton(int direction)
    {
        // With no decal chosen there is nothing to step through.
        if (DecalStyleIndex == -1)
            return;
        
        AudioManager.PlayAudio("ui_bottle_style_neck_customization");

        DecalIndex += direction;
        
        if (DecalIndex < 0)
            DecalIndex = _decalStyle.Sprites.Count-1;
        else if (DecalIndex >= _decalStyle.Sprites.Count)
            DecalIndex = 0;
        
        UpdateBottle();
    }

    /// <summary>
    /// Receives a part index, or -1 from a list that allows no selection.
    /// </summary>
    public void OnBodyStyleSelected(int index)
    {
        BodyStyleIndex = index;

        // Keys are read before FilterOnBody changes the filtered lists, so the stale indices can
        // still be turned into the styles they named. The rebuilt lists then reselect them, or
        // fall back when they no longer fit.
        string capStyleKey = null;
        string decalStyleKey = null;
        
        if (CapStyleIndex >= 0 && CapStyleIndex < _bottleLibrary.FilteredCapStyles.Count)
            capStyleKey = _bottleLibrary.FilteredCapStyles[CapStyleIndex].NameKey;

        if (DecalStyleIndex >= 0 && DecalStyleIndex < _bottleLibrary.FilteredDecalStyles.Count)
            decalStyleKey = _bottleLibrary.FilteredDecalStyles[DecalStyleIndex].NameKey;
        
        _bottleLibrary.FilterOnBody(index);

        CapStyleIndex = capStylesList.SetContent(_bottleLibrary.FilteredCapStyles, capStyleKey, _bottleLibrary);
        DecalStyleIndex = decalStylesList.SetContent(_bottleLibrary.FilteredDecalStyles, decalStyleKey, _bottleLibrary);
        
        UpdateBodyStyle();
        UpdateCapStyle();
        UpdateDecalStyle();

        UpdateBottle();
    }

    public void OnCapStyleSelected(int index)
    {
        CapStyleIndex = index;

        UpdateCapStyle();

        UpdateBottle();
    }

    public void OnDecalStyleSelected(int index)
    {
        // -1 from the decal list clears the decal.
        DecalStyleIndex = index;

        UpdateDecalStyle();

        UpdateBottle();
    }
}
