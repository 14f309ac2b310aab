/*
 * Drives the construction menu bar. The start button switches construction mode on or off through
 * ConstructionManager. Opening the panel grows the button layout with a horizontal scale tween and
 * gives the start button its cancel sprites, and closing reverses both. Each category handler
 * opens its ConstructionManager menu and then highlights its own button through SetActiveButton by
 * a fixed index. Show and Hide share one tweener, and each kills a running tween before starting
 * its own. Both also push tutorial bark graphic states.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class ConstructionButtonPanel : MonoBehaviour
{
    /// <summary>
    /// Category buttons are indexed by the handlers below, from 0 (rooms) to 9 (artifacts). Each
    /// one must carry a ToggleSwapButton for SetActiveButton.
    /// </summary>
    public Button[] buttons;
    public Button startButton;

    [Header("Start button")]
    public SpriteState startButtonNormal;

    [Header("Cancel button")]
    public SpriteState startButtonCancel;

    public Transform buttonLayout;

    public ConstructionTooltip tooltip;

    public bool IsVisible { get; private set; }

    /// <summary>
    /// The single scale tween on buttonLayout that is in flight. Show and Hide replace it so two
    /// tweens never fight over localScale.
    /// </summary>
    private Tweener _tweener;

    public void Show()
    {
        IsVisible = true;

        // Killing an unfinished close tween also drops its OnComplete. Without this, a reopened
        // layout could be deactivated when the old shrink finishes.
        if(_tweener != null && _tweener.IsActive())
        {
            _tweener.Kill();
        }

        startButton.spriteState = startButtonCancel;
        // Setting spriteState alone doesn't change the sprite the Image shows right now, so the
        // image is set directly as well.
        startButton.GetComponent<Image>().sprite = startButtonCancel.selectedSprite;

        buttonLayout.gameObject.SetActive(true);
        // The layout starts collapsed on x and grows to full size with an OutBack overshoot.
        // Tutorial graphics are refreshed only when the grow finishes.
        buttonLayout.localScale = new Vector3(0,1,1);

        _tweener = buttonLayout.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack).OnComplete(() =>
        {
            GameManager.Tutorial.Graphics.UpdateGraphics();
        });

        // Opening construction closes the ledger panel unless the player has pinned it.
        if(GameManager.UIManager.ledgerPanel.IsVisible && !GameManager.UIManager.ledgerPanel.IsPinned)
        {
            GameManager.UIManager.ledgerPanel.Hide();
        }

        AudioManager.PlayAudio("ui_construction_menu_open", gameObject);

        // Sets bark graphic states for these tutorial keys on opening. Hide sets the same keys
        // again with other values.
        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 1, 0, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 1, 0, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 1, 0, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 2, 0, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 1, 0, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 1, 0, -1);
    }

    public void Hide()
    {
        IsVisible = false;

        startButton.spriteState = startButtonNormal;
        startButton.GetComponent<Image>().sprite = startButtonNormal.selectedSprite;

        if (_tweener != null && _tweener.IsActive())
        {
            _tweener.Kill();
        }

        // The layout is deactivated only in OnComplete, so it stays visible while it shrinks. A
        // later Show kills this tween before the deactivation runs.
        _tweener = buttonLayout.DOScale(new Vector3(0,1,1), 0.3f).SetEase(Ease.InBack).OnComplete(() =>
        {
            buttonLayout.gameObject.SetActive(false);
        });

        // No close sound plays while the main menu panel is visible.
        if(!GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible)
        {
            AudioManager.PlayAudio("ui_construction_menu_close", gameObject);
        }

        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 0, 2, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 0, 3, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 0, 2, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 0, 3, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 0, 2, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 0, 3, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 0, 1, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 0, 2, -1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 0, 3, -1);
    }

    public void SetEnabled(bool enabled)
    {
        // The start button has its component enabled flag switched, while the category buttons
        // have interactable switched.
        startButton.enabled = enabled;

        foreach(var button in buttons)
        {
            button.interactable = enabled;
        }
    }

    public void OnStartConstructionButton()
    {
        // Acts as a toggle. While construction is active it asks ConstructionManager to confirm
        // the cancel. Otherwise it opens the panel, starts modify mode and refreshes the info mode
        // panels.
        if(GameManager.ConstructionManager.IsActive)
        {
            GameManager.ConstructionManager.ConfirmCancel();
        }
        else
        {
            Show();
            GameManager.ConstructionManager.StartModify();
            GameManager.InfoMode.UpdatePanels();
        }
    }

    private void OnCancelConstructionDialogComplete(ConfirmDialogResult result)
    {
        if (result == ConfirmDialogResult.Ok)
        {
            GameManager.ConstructionManager.CancelBuild();
        }
    }

    /// <summary>
    /// Each button is turned on only when its index matches. An index outside 0..Length-1, such as
    /// -1, turns every button off.
    /// </summary>
    public void SetActiveButton(int button)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].GetComponent<ToggleSwapButton>().SetState(i == button);
        }
    }

    public void OnRoomButton()
    {
        // Before the room style menu opens, any room build in progress or any content placement in
        // progress is cancelled.
        if (GameManager.ConstructionManager.roomBuilder.State != RoomBuilder.BuildState.None)
            GameManager.ConstructionManager.roomBuilder.CancelBuild(false);

        if (GameManager.ConstructionManager.roomContentBuilder.IsBuilding)
            GameManager.ConstructionManager.roomContentBuilder.CancelPlacement();

        GameManager.ConstructionManager.ShowRoomStyleMenu();
        SetActiveButton(0);
    }

    public void OnEquipmentButton()
    {
        GameManager.ConstructionManager.ShowEquipmentMenu();
        SetActiveButton(1);
    }

    public void OnProcessingEquipmentButton()
    {
        GameManager.ConstructionManager.ShowProcessingEquipmentMenu();
        SetActiveButton(2);
    }

    public void OnProductionUtilitiesButton()
    {
        GameManager.ConstructionManager.ShowProductionUtilitiesMenu();
        SetActiveButton(3);
    }

    public void OnShopButton()
    {
        GameManager.ConstructionManager.ShowShopMenu();
        SetActiveButton(4);
    }

    public void OnOfficeButton()
    {
        GameManager.ConstructionManager.ShowOfficeMenu();
        SetActiveButton(5);
    }

    public void OnResearchButton()
    {
        GameManager.ConstructionManager.ShowResearchMenu();
        SetActiveButton(6);
    }

    public void OnCrewQuartersButton()
    {
        GameManager.ConstructionManager.ShowCrewQuartersMenu();
        SetActiveButton(7);
    }

    public void OnDecorButton()
    {
        GameManager.ConstructionManager.ShowDecorMenu();
        SetActiveButton(8);
    }

    public void OnArtifactsButton()
    {
        // The artifacts button also activates and sets a tutorial before showing its menu.
        GameManager.Tutorial.ActivateTutorial("TB_04.3.1");
        GameManager.Tutorial.SetBarkGraphicState("TB_04.3.1", 0, -1, -1);
        GameManager.ConstructionManager.ShowArtifactsMenu();
        SetActiveButton(9);
    }
}
