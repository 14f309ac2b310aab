/*
 * Side panel that lists every room style from the construction config; picking one hides the panel
 * and starts building a room in that style. Show and Hide return early when the panel is already
 * in the requested state, so the open sound and fade don't repeat. The list is built on the first
 * Show.
 */
using BrunoMikoski.AnimationSequencer;
using System.Collections.Generic;
using UnityEngine;

public class RoomStylePicker : MonoUIPanel, IHideable
{
    public GameObject listElementPrefab;
    bool _isInitialized = false;
    List<GameObject> _elements;

    public bool IsVisible { get; private set; } = false;

    public override void Show()
    {
        if (IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("ui_construction_menu_side_submenu_open", gameObject);

        base.Show();
        IsVisible = true;
        GetComponent<PanelFader>().Show(true);

        if (!_isInitialized)
        {
            BuildList();
        }
    }

    public override void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        base.Hide();
        IsVisible = false;
        GetComponent<PanelFader>().Show(false);
    }

    public void BuildList()
    {
        _isInitialized = true;

        foreach (RoomStyle roomStyle in GameManager.Config.construction.roomStyles)
        {
            Transform element = Instantiate(listElementPrefab).transform;
            element.SetParent(transform, false);

            UnityEngine.UI.Button button = element.GetComponentInChildren<UnityEngine.UI.Button>();
            // The name is copied to a local so each button's listener keeps its own style.
            string styleName = roomStyle.name;
            button.onClick.AddListener(() => OnListButton(styleName));

            element.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = roomStyle.LocalizedName;
            // Tooltip text is looked up under the style's nameKey followed by /Tooltip.
            element.GetComponentInChildren<Tooltip>().SetText(Localize.GetText(roomStyle.nameKey + "/Tooltip"), null, TMPro.TextAlignmentOptions.Center);
        }
    }

    public void OnListButton(string styleName)
    {
        Debug.Log("*** " + styleName);
        Hide();
        // The style is fetched by name through the room manager before building starts.
        GameManager.ConstructionManager.BuildRoom(GameManager.RoomManager.GetRoomStyle(styleName));
    }
}
