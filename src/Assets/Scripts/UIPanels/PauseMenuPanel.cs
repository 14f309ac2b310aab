/*
 * A pause menu that records the UI blocking flags and the time pause state on Show and restores
 * them on Hide. Show pauses time only if it was running and enables save and load as SaveManager
 * allows. Hide closes any child panel still open. Going to the main menu hides it without
 * resuming, keeps time paused, updates the default autosave and shows the main menu.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuPanel : MonoBehaviour
{
    public bool IsVisible { get; private set; }

    public MainMenuPanel mainMenuPanel;
    public LoadGamePanel loadPanel;
    public SaveGamePanel savePanel;
    public GameSettingsPanel settingsPanel;
    public InfoPanel infoPanel;

    /// <summary>
    /// These hold the state seen at Show, so Hide can put back what the menu changed.
    /// </summary>
    private bool _blockEntityPanels = false;
    private bool _blockTime = false;
    private bool _wasPaused = false;

    public Button saveButton;
    public Button loadButton;

    void Start()
    {

    }

    public void Show()
    {
        AudioManager.PlayAudio("PauseMenuOn", gameObject);

        _blockEntityPanels = GameManager.UIManager.BlockEntityPanels;
        _blockTime = GameManager.UIManager.BlockTimeControl;
        GameManager.UIManager.BlockEntityPanels = true;
        GameManager.UIManager.BlockTimeControl = true;

        GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        // This records whether the game was already paused. For example, if the player paused
        // first and then opened the menu, closing it leaves the game paused.
        _wasPaused = timeSystem.IsPaused;
        
        if (!_wasPaused)
            timeSystem.PauseGame(true);

        EnableSaveLoad(GameManager.SaveManager.EnableSaveLoad);

        gameObject.SetActive(true);
        IsVisible = true;

    }

    /// <summary>
    /// With noResume true, time stays as it is. Child panels are closed before the blocking flags
    /// go back to their values from Show.
    /// </summary>
    public void Hide(bool noResume = false)
    {
        AudioManager.PlayAudio("PauseMenuOff", gameObject);

        if (!noResume)
        {
            GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
            if (!_wasPaused)
                timeSystem.Resume();
        }

        if (savePanel.IsVisible)
            savePanel.Hide();

        if (loadPanel.IsVisible)
            loadPanel.Hide();

        if (settingsPanel.IsVisible)
            settingsPanel.Hide();

        if (infoPanel.IsVisible)
            infoPanel.Hide();

        gameObject.SetActive(false);
        IsVisible = false;

        // The flags are restored, not cleared, so a block already on before Show stays on.
        GameManager.UIManager.BlockEntityPanels = _blockEntityPanels;
        GameManager.UIManager.BlockTimeControl = _blockTime;
    }

    public void EnableSaveLoad(bool enable)
    {
        saveButton.interactable = enable;
        loadButton.interactable = enable;
    }

    public void OnResumeButton()
    {
        Hide();
    }

    public void OnLoadButton()
    {
        if (loadPanel.IsVisible)
        {
            loadPanel.Hide();
        }
        else
        {
            loadPanel.Show();
        }
    }

    public void OnSaveButton()
    {
        if (savePanel.IsVisible)
        {
            savePanel.Hide();
        }
        else
        {
            savePanel.Show();
        }
    }

    public void OnSettingsButton()
    {
        if (settingsPanel.IsVisible)
        {
            settingsPanel.Hide();
        }
        else
        {
            settingsPanel.Show();
        }
    }

    public void OnHouseSigilButton()
    {
        GameManager.Instance.CustomizeHouse();
    }
    
    public void OnInfoButton()
    {
        if (infoPanel.IsVisible)
        {
            infoPanel.Hide();
        }
        else
        {
            infoPanel.Show();
        }
    }

    /// <summary>
    /// The views are closed and building is cancelled so nothing from the session stays open behind
    /// the main menu.
    /// </summary>
    public void OnMainMenuButton()
    {
        if (GameManager.UIManager.alchemyView.IsVisible)
            GameManager.UIManager.alchemyView.Hide();

        if (GameManager.UIManager.alchemyView.productView.IsVisible)
            GameManager.UIManager.alchemyView.productView.Hide();

        if (GameManager.UIManager.researchTree.IsVisible)
            GameManager.UIManager.researchTree.Hide();

        GameManager.ConstructionManager.CancelBuild();

        // Hide(true) skips the resume, and the explicit pause after it keeps time stopped whatever
        // state the menu recorded.
        Hide(true);
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);

        gameObject.SetActive(false);
        IsVisible = false;

        // The default autosave is updated before the main menu opens, so its Continue check sees
        // the current files.
        GameManager.SaveManager.UpdateDefaultAutosave();
        mainMenuPanel.Show();
    }

    public void OnExitButton()
    {
        GameManager.Instance.AutosaveAndExit();
    }
}
