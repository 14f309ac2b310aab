/*
 * Lets the player step through the tilesets and backgrounds available for one room and reports
 * each new pair through OnStyleChanged. SetRoom picks the staircase, underground or overground
 * lists for the room, finds the room's current look and background in them, shows 1-based
 * positions and enables the arrows only when a list has more than one choice. Each arrow handler
 * plays a click sound, moves its index with wraparound, invokes the callback with both current
 * names and refreshes the labels.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Entities;

public class RoomStyleSelector : MonoBehaviour
{
    public TextMeshProUGUI wallName;
    public TextMeshProUGUI backgroundName;

    public Button previousStyleButton, nextStyleButton;
    public Button previousBgButton, nextBgButton;

    /// <summary>
    /// Receives (tileset name, background name) after each arrow press; RoomPopup binds it to
    /// SetRoomStyle when first shown.
    /// </summary>
    public System.Action<string, string> OnStyleChanged;

    int _styleIndex;
    int _bgIndex;
    List<string> _selectedStyles;
    List<string> _selectedBackgrounds;
    RoomPopupManager.TargetRoom _room;

    public void SetRoom(RoomPopupManager.TargetRoom room)
    {
        _room = room;
        
        if (_room.room.IsStaircase)
        {
            _selectedStyles = GameManager.RoomManager.GetStaircaseTilesets();
            _selectedBackgrounds = GameManager.RoomManager.GetBackgroundNames(RoomManager.BackgroundAtlasType.Staircase);
        } else if (_room.room.IsUnderground()) 
        {
            _selectedStyles = GameManager.RoomManager.GetUndergroundTilesets();
            _selectedBackgrounds = GameManager.RoomManager.GetBackgroundNames(RoomManager.BackgroundAtlasType.Underground);
        }
        else 
        {
            _selectedStyles = GameManager.RoomManager.GetOvergroundTilesets();
            _selectedBackgrounds = GameManager.RoomManager.GetBackgroundNames(RoomManager.BackgroundAtlasType.Overground);
        }

        // Copy the CeilingStyleId over to RoomLookId for old rooms
        if (_room.room.RoomLookId.IsEmpty)
        {
            _room.room.RoomLookId = _room.room.CeilingStyleId;
        }
        
        string wallStyle = _room.room.RoomLookId.ToString();
        // Only the last path segment of the look id is searched for in the tileset list; a value
        // not found falls back to the first entry.
        wallStyle = Path.GetFileName(wallStyle);
        _styleIndex = _selectedStyles.IndexOf(wallStyle);
        if (_styleIndex == -1) _styleIndex = 0;
        
        _bgIndex = _selectedBackgrounds.IndexOf(_room.room.BackgroundId.ToString());
        if (_bgIndex == -1) _bgIndex = 0;
        
        UpdateText();

        previousStyleButton.interactable = _selectedStyles.Count > 1;
        nextStyleButton.interactable = _selectedStyles.Count > 1;
        previousBgButton.interactable = _selectedBackgrounds.Count > 1;
        nextBgButton.interactable = _selectedBackgrounds.Count > 1;
    }

    public void UpdateText()
    {
        // Labels are 1-based, so index 0 shows "1".
        wallName.text = (_styleIndex + 1).ToString();
        backgroundName.text = (_bgIndex + 1).ToString();
    }

    public void OnPreviousStyle()
    {
        AudioManager.PlayAudio("ui_divide_ingridient", this.gameObject);
        _styleIndex--;
        if (_styleIndex < 0)
        {
            // Stepping back from the first entry wraps to the last, e.g. index 0 in a list of 3
            // becomes 2.
            _styleIndex = _selectedStyles.Count - 1;
        }        
        OnStyleChanged?.Invoke(_selectedStyles[_styleIndex], _selectedBackgrounds[_bgIndex]);
        UpdateText();
    }

    public void OnNextStyle()
    {
        AudioManager.PlayAudio("ui_divide_ingridient", this.gameObject);
        _styleIndex++;
        if (_styleIndex >= _selectedStyles.Count)
        {
            // Stepping past the end wraps to 0.
            _styleIndex = 0;
        }
        OnStyleChanged?.Invoke(_selectedStyles[_styleIndex], _selectedBackgrounds[_bgIndex]);
        UpdateText();
    }


    public void OnPreviousBg()
    {
        AudioManager.PlayAudio("ui_divide_ingridient", this.gameObject);
        _bgIndex--;
        if (_bgIndex < 0)
        {
            _bgIndex = _selectedBackgrounds.Count - 1;
        }        
        OnStyleChanged?.Invoke(_selectedStyles[_styleIndex], _selectedBackgrounds[_bgIndex]);
        UpdateText();
    }

    public void OnNextBg()
    {
        AudioManager.PlayAudio("ui_divide_ingridient", this.gameObject);
        _bgIndex++;
        if (_bgIndex >= _selectedBackgrounds.Count)
        {
            _bgIndex = 0;
        }        
        OnStyleChanged?.Invoke(_selectedStyles[_styleIndex], _selectedBackgrounds[_bgIndex]);
        UpdateText();
    }
}
