/*
 * Lists pending construction changes with a cost for each and a total, and controls the OK button.
 * UpdateStatus rebuilds the rows from the changed rooms and contents, sums TotalCost, and plays a
 * sound when the total rises or falls against _previousCost. Update then checks the room
 * construction states and the available credits every frame to set whether OK can be pressed and
 * what its tooltip says. Each row's delete routes back to OnDeleteItem, which removes the room or
 * content through its builder. Cancel and OK reset _previousCost and call OnCancel or OnAccept.
 */
using BovineLabs.Event;
using BovineLabs.Event.Systems;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class ConstructionStatusPanel : MonoBehaviour
{
    public AssetReference elementPrefab;

    public Button cancelButton;
    public Button okButton;
    public RectTransform contentLayout;
    public TextMeshProUGUI totalCost;

    public System.Action OnCancel;
    public System.Action OnAccept;

    public int TotalCost { get; set; }

    public void EnableOkButton(bool enabled)
    {
        // Switches the component's enabled flag. Update sets interactable separately every frame.
        okButton.enabled = enabled;
    }

    public void OnCancelButton()
    {
        // Resetting to zero means the first UpdateStatus of the next session compares its total
        // against zero.
        _previousCost = 0;
        OnCancel?.Invoke();
    }

    public void OnOkButton()
    {
        _previousCost = 0;
        OnAccept?.Invoke();

        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 5, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 5, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 4, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 5, -1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 5, -1, -1);
    }

    public void UpdateStatus()
    {
        // The first update after the panel was hidden shows it again and re-enables OK.
        if (!this.gameObject.activeSelf)
        { 
            this.gameObject.SetActive(true);
            EnableOkButton(true);
        }

        // Clear
        foreach (var child in contentLayout)
        {
            // Rows were created by Addressables.InstantiateAsync in AddElement, so they are
            // released through Addressables.
            Addressables.ReleaseInstance(((Transform)child).gameObject);
        }

        // Add rooms
        TotalCost = 0;
        var discount = Stats.GetGlobalModifier(GlobalModifierType.ConstructionDiscount);

        foreach(var room in GameManager.ConstructionManager.roomBuilder.Rooms.Values)
        {
            if(room.isNew || room.isRemoved || room.isResized)
            {
                // A room row shows the discounted cost, while TotalCost takes the undiscounted
                // cost. For example, GetCost 1000 with a discount of 20 shows 800 on the row and
                // adds 1000 to the total.
                var cost = Utils.RoundToInt(room.GetCost() * (1 - discount / 100f));
                AddElement(room.roomId, room.entity, Localize.GetText(room.room.NameKey.ToString()), cost);
                TotalCost += room.GetCost(); //Adds the full cost of the room
            }
        }

        foreach(var content in GameManager.ConstructionManager.roomContentBuilder.Contents.Values)
        {
            if(content.isNew)
            {
                AddElement(-1, content.entity, Localize.GetText(content.prefabName + "/Name"), content.data.Cost); // Always show purchase cost
                TotalCost += content.data.Cost;

                // Names are matched as lowercase substrings, and only the first match sets its
                // tutorial state.
                if(content.prefabName.ToLower().Contains("cooker"))
                {
                    GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 4, -1, -1);
                }
                else if(content.prefabName.ToLower().Contains("pallet"))
                {
                    GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 4, -1, -1);
                }
                else if(content.prefabName.ToLower().Contains("laboratorykit"))
                {
                    GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 4, -1, -1);
                }
                else if(content.prefabName.ToLower().Contains("marketing"))
                {
                    GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 4, -1, -1);
                }
            }
            else if (content.isRemoved)
            {
                // A removed content gives a negative refund. For example, Cost 500 with a return
                // percentage of 50 gives -250. The cast truncates toward zero, so -250.5 would
                // become -250.
                int cost = (int)(-content.data.Cost * GameManager.Config.construction.constructionCostReturnPercentage / 100f);
                AddElement(-1, content.entity, Localize.GetText(content.prefabName + "/Name"), cost);// Display the refund amount
                TotalCost += cost;
            }
        }

        totalCost.text = Localize.FormatCredits(TotalCost);

        // Equal totals play no sound.
        if (TotalCost > _previousCost)
        {
            AudioManager.PlayAudio("ui_price_going_up");
        }
        else if (TotalCost < _previousCost)
        {
            AudioManager.PlayAudio("ui_price_going_down");
        }
        _previousCost = TotalCost;
    }

    /// <summary>
    /// The total from the last UpdateStatus. Cancel and OK set it back to 0.
    /// </summary>
    private int _previousCost = 0;

    void Update()
    {
        // Any out-of-bounds room takes priority over an inaccessible one, and both take priority
        // over the credit check. Each case sets its own tooltip, and a null text clears it when OK
        // can be pressed.
        bool anyOutOfBounds = false;
        bool anyInaccessible = false;

        foreach (var room in GameManager.ConstructionManager.roomBuilder.Rooms.Values)
        {
            RoomConstructionState constructionState = GameManager.RoomManager.GetRoomConstructionState(room.roomId);

            if (constructionState == RoomConstructionState.OutOfBounds)
            {
                anyOutOfBounds = true;
            }

            if (constructionState == RoomConstructionState.Inaccessible)
            {
                anyInaccessible = true;
            }
        }

        if (anyOutOfBounds)
        {
            okButton.interactable = false;
            
            var cantConfirm = Localize.GetText("UI/Construction/CantConfirm");
            var boarderBreach = Localize.GetText("UI/Construction/BorderBreach");
            okButton.GetComponent<Tooltip>().SetText($"{cantConfirm} {boarderBreach}");
        }
        else if (anyInaccessible)
        {
            okButton.interactable = false;
            
            var cantConfirm = Localize.GetText("UI/Construction/CantConfirm");
            var accessible = Localize.GetText("UI/Construction/MustBeAccessible");
            okButton.GetComponent<Tooltip>().SetText($"{cantConfirm} {accessible}");
        }
        else if (GameManager.Instance.GetGameState().HasEnoughCredits(TotalCost))
        {
            okButton.interactable = true;
            okButton.GetComponent<Tooltip>().SetText(null);
        }
        else
        {
            okButton.interactable = false;
            okButton.GetComponent<Tooltip>().SetText(Localize.GetText("UI/OutOfMoney"));
        }

    }

    private void AddElement(int roomId, Entity content, string name, int cost)
    {
        // WaitForCompletion blocks until the row exists, so it can be set up right away. SetParent
        // with false keeps the prefab's local layout values.
        var element = Addressables.InstantiateAsync(elementPrefab).WaitForCompletion().GetComponent<ConstructionStatusElement>();
        element.transform.SetParent(contentLayout, false);

        element.Initialize(roomId, content, name, Localize.FormatCredits(cost));
        // The handler is assigned rather than added, so each row has exactly one delete handler.
        element.OnDeleteItem = OnDeleteItem;
    }

    private void OnDeleteItem(int roomId, Entity content)
    {
        if(roomId != -1)
        {
            GameManager.ConstructionManager.roomBuilder.RemoveRoom(roomId);
        }
        else
        {
            GameManager.ConstructionManager.roomContentBuilder.OnRemoveButton(content);
        }
    }
}
