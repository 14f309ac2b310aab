/*
 * Drives the title screen: fade-in and fade-out, new game, continue, load, settings, credits,
 * links and exit. Show and Hide each start a coroutine, so IsVisible turns true at once on show
 * but turns false only after the slide-out ends. Starting a new game rebuilds the entity world
 * from scratch and loads the themed scene before hiding the menu. Continue depends on _saveFiles,
 * which is filled by CheckContinueButton. Whether a session is running is tracked in
 * GameManager.IsGameRunning: it is cleared when the menu opens and set when the menu hides.
 */
using System;
using System.Collections;
using DG.Tweening;
using Unity.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuPanel : MonoBehaviour
{
    public bool IsVisible { get; private set; }

    public LoadGamePanel loadPanel;
    public GameSettingsPanel settingsPanel;

    public GameObject creditsPrefab;
    public TextMeshProUGUI versionText;

    public GameObject feedbackButton;
    public GameObject greetingOverlay;
    public GameObject logosAndText;

    public RectTransform newGameButton;

    public string privacyPolicyUrl;
    public string feedbackUrl;
    public string steamAppUrl;

    public Image blackImage;
    public Image backgroundImage;

    public CanvasGroup bannerCanvas;

    public RectTransform buttonPanel;

    public GameObject inputBlocker;

    public Button continueButton;

    private Vector3 _buttonPanelOrigin;
    private bool _greetingShown = false;

    private void Start()
    {
        // The menu shows itself as soon as the scene starts.
        Show();
    }

    public void Show()
    {
        AudioManager.SetGameState("None");
        AudioManager.SetGameState("MainMenu");
        AudioManager.SetAmbience("MainMenuAmbience");

        GameManager.UIManager.ledgerPanel.ResetLedger();
        GameManager.InfoMode.infoModePanel.HideButton(true);
        
        gameObject.SetActive(true);
        
        StartCoroutine(ShowMenu());
    }

    /// <summary>
    /// skipMusic keeps the current music instead of starting the main session track. resume set to
    /// false leaves game time paused, as StartNewGame needs.
    /// </summary>
    public void Hide(bool skipMusic = false, bool resume = true)
    {
        GameManager.InfoMode.infoModePanel.HideButton(false);
        AudioManager.SetGameState("MainSession");
        
        if (!skipMusic)
            AudioManager.PlayMusic("MainSession");

        StartCoroutine(HideMenu());

        if (resume)
        {
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
        }

        // This is set before the HideMenu animation finishes. Exit checks it to choose between an
        // autosave and a plain quit.
        GameManager.IsGameRunning = true;
    }

    IEnumerator ShowMenu()
    {
        // Reset everything
        IsVisible = true;
        // Clearing this makes Exit quit directly while the menu is open instead of autosaving.
        GameManager.IsGameRunning = false;
        
        // Each line below uses GameManager subsystems, so nothing runs until the game manager
        // reports it is initialized.
        while (!GameManager.IsInitialized)
        {
            yield return null;
        }
        
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        GameManager.SaveManager.EnableSaveLoad = true;
        GameManager.UIManager.BlockEntityPanels = false;
        GameManager.UIManager.BlockPopups = false;
        GameManager.UIManager.BlockTimeControl = true;
        GameManager.UIManager.BlockPauseMenu = false;
        blackImage.gameObject.SetActive(true);
        feedbackButton.SetActive(false);
        logosAndText.SetActive(false);
        inputBlocker.SetActive(true);

        // Forcing alpha to 1 makes the screen start fully black, whatever fade was left on the
        // image before.
        Color c = blackImage.color;
        c.a = 1;
        blackImage.color = c;
        
        while (!GameManager.IsInitialized)
        {
            yield return null;
        }
        
        blackImage.color = Color.black;
        blackImage.DOColor(Color.clear, 0.5f);
        
        bannerCanvas.gameObject.SetActive(true);
        bannerCanvas.alpha = 0;
        bannerCanvas.DOFade(1, 0.5f);

        logosAndText.SetActive(true);
        CanvasGroup cg = logosAndText.GetComponent<CanvasGroup>();
        cg.alpha = 0;
        cg.DOFade(1, 0.5f);

        EffectsManager.Instance.ResetEffects();
        // The version text and button slide wait for the background to reach full white.
        yield return backgroundImage.DOColor(Color.white, 0.5f).WaitForCompletion();

        GameManager.Tutorial.ResetTutorial(true);
        versionText.gameObject.SetActive(true);
        versionText.text = "1.0.6";
        
        AudioManager.PlayAudio("ui_main_menu_intro_list_open");
        // The panel's starting position is stored before it slides to y 0, so HideMenu can slide
        // it back to the same spot.
        _buttonPanelOrigin = buttonPanel.anchoredPosition;
        yield return buttonPanel.DOAnchorPosY(0f, 0.75f).WaitForCompletion();
        // The Continue button is checked only once the buttons have finished sliding in.
        CheckContinueButton();
    }

    IEnumerator HideMenu()
    {
        feedbackButton.SetActive(false);
        // Each element fades over 0.75 s and is then deactivated. The menu object itself turns off
        // only after the button panel has slid back.
        logosAndText.GetComponent<CanvasGroup>().DOFade(0, 0.75f).OnComplete(() => logosAndText.SetActive(false));
        backgroundImage.color = Color.white;
        backgroundImage.DOColor(new Color(1, 1, 1, 0), 0.75f);
        bannerCanvas.DOFade(0, 0.75f).OnComplete(() => bannerCanvas.gameObject.SetActive(false));
        yield return buttonPanel.DOAnchorPosY(_buttonPanelOrigin.y, 0.75f).WaitForCompletion();
        blackImage.gameObject.SetActive(false);
        gameObject.SetActive(false);
        IsVisible = false;
    }

    public void OnGreetingButton()
    {
        greetingOverlay.SetActive(false);
    }

    /// <summary>
    /// This flag blocks a second dialog until its callback runs, because the dialog loads
    /// asynchronously from Addressables.
    /// </summary>
    private bool _isNewGameDialogActive;
    public void OnNewGameButton()
    {
        if (settingsPanel.IsVisible || _isNewGameDialogActive)
        {
            return;
        }

        _isNewGameDialogActive = true;
        GameManager.UIManager.ShowModalDimmer(true, true);
        // WaitForCompletion blocks the frame until the addressable dialog has loaded, so it can be
        // parented and shown at once.
        NewGameOptionsDialog panel = Addressables.InstantiateAsync("UI/NewGameOptions").WaitForCompletion().GetComponent<NewGameOptionsDialog>();
        panel.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        panel.Show(OnNewGameSelected);
    }

    public void OnNewGameSelected(bool isValid, NewGameOptions options)
    {
        _isNewGameDialogActive = false;
        if (!isValid)
        {
            // The dimmer is removed here only for a cancelled dialog. On a valid choice it stays
            // up while the new game starts.
            GameManager.UIManager.ShowModalDimmer(false, true);
            return;
        }
        
        StartCoroutine(StartNewGame(options));
    }
    
    /// <summary>
    /// The order matters here. GameInitialized is destroyed so the game is not treated as already
    /// set up. The config is then swapped, before-load actions run, every entity is destroyed,
    /// entities are rebuilt and after-load actions run. Time is then reset and paused, the scene
    /// loads, and the menu hides without resuming time before GameManager starts the game.
    /// </summary>
    IEnumerator StartNewGame(NewGameOptions options)
    {
        GameManager.Tutorial.TutorialStarting = true;
        
        // Destroy GameInitialized to make the game start from zero
        World world = World.DefaultGameObjectInjectionWorld;
        EntityQuery query = world.EntityManager.CreateEntityQuery(typeof(GameInitialized));
        world.EntityManager.DestroyEntity(query);

        // Load new game configuration
        GameManager.Instance.ChangeConfiguration(options.difficulty, options.sceneId, options.scenarioConfig);

        GameManager.SaveManager.RunBeforeLoadActions();
        // UniversalQuery matches every entity, so this wipes the whole world before StartEntities
        // recreates it.
        world.EntityManager.DestroyEntity(world.EntityManager.UniversalQuery);
        
        yield return GameManager.Instance.StartEntities();
        
        GameManager.SaveManager.RunAfterLoadActions(null);
        
        // Disable game time
        GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        timeSystem.ResetTime();
        timeSystem.PauseGame(true);
        
        GameManager.UIManager.ShowLoadingSpinner(true);

        // Use the scene variant of the selected graphics theme
        string theme = (string)GameManager.Settings.GetValue("Video/Graphics Theme");
        string sceneId = options.sceneId;
        // For example, sceneId "Map" with theme "Winter" loads "Map/Winter". A null, empty or
        // "Default" theme keeps the plain scene id.
        if (!string.IsNullOrEmpty(theme) && theme != "Default")
        {
            sceneId = options.sceneId + "/" + theme;
        }
       
        // Need to wait to show everything so it's rebuilt appropriately
        yield return GameManager.HouseSceneManager.SetScene(sceneId);

        GameState.ResetCustomerGroups(GameManager.Instance.GetGameStateEntity());
        GameManager.UIManager.ledgerPanel.workersPanel.ResetWorkers();

        GameManager.UIManager.bankModule.ClearLoans();

        GameManager.UIManager.BlockTimeControl = false;
        GameManager.UIManager.BlockCameraControls = false;
        
        // resume is false because time was paused at 576. Starting the game is left to
        // GameManager.Instance.StartNewGame.
        Hide(false, false);

        GameManager.UIManager.ShowLoadingSpinner(false);

        GameManager.Instance.StartNewGame();
    }

    public void CheckContinueButton()
    {
        GetSaveFiles();
        // Continue is enabled only when at least one save file name exists.
        continueButton.interactable = _saveFiles.Length > 0;
    }

    // So continuing checks the autosave timestamp and last used save timestamp
    // And loads the one that has more recent time
    // So, autosave can still be overwritten by an earlier save
    // (Which handles "loading" into an earlier game state)
    // Files are sorted by timestamp so we can compare first and second
    string[] _saveFiles;

    /// <summary>
    /// This refreshes the names that OnContinueButton reads, so it must run first;
    /// CheckContinueButton calls it.
    /// </summary>
    void GetSaveFiles()
    {
        // Read file list
        _saveFiles = GameManager.SaveManager.Backend.GetAllSaveFileNames();
    }

    public void OnContinueButton()
    {
        if (settingsPanel.IsVisible)
        {
            return;
        }
        // A default DateTime is the earliest possible value, so with no autosave file any real
        // save timestamp is newer.
        DateTime autosaveTime = new DateTime();

        if (GameManager.SaveManager.Backend.FileExists(GameConfiguration.DefaultAutosaveName))
            autosaveTime = GameManager.SaveManager.Backend.GetFileTimestamp(GameConfiguration.DefaultAutosaveName);

        string fileName = null;
        DateTime timeStamp = new DateTime();
        
        if (_saveFiles.Length > 0)
        {
            // First one is autosave? load second
            if (_saveFiles[0] == GameConfiguration.DefaultAutosaveName && _saveFiles.Length > 1)
            {
                fileName = _saveFiles[1];
            }
            // Not an autosave, load it
            else
            {
                fileName = _saveFiles[0];
            }

            if (fileName != null)
            {
                timeStamp = GameManager.SaveManager.Backend.GetFileTimestamp(fileName);
            }
        }

        // Autosave is more recent, load that
        if (autosaveTime > timeStamp)
        {
            GameManager.SaveManager.Load(GameConfiguration.DefaultAutosaveName, OnGameLoaded);
        }
        // New save is more recent, load that
        else if (fileName != null && timeStamp >= autosaveTime)
        {
            GameManager.SaveManager.Load(fileName, OnGameLoaded);
        }
    }
    
    void OnGameLoaded(SaveManager.LoadGameResult result)
    {
        if (result.Result == SaveManager.Result.Ok)
        {
            // After a load, Hide resumes time and plays the main session music.
            Hide(false, true);
        }
        else
        {
            GameManager.SaveManager.ShowLoadErrorDialog(result);
        }
    }

    public void OnLoadButton()
    {
        if (settingsPanel.IsVisible)
        {
            return;
        }

        if (loadPanel.IsVisible)
        {
            loadPanel.Hide();
        }
        else
        {
            loadPanel.Show();
        }
    }

    public void OnSettingsButton()
    {
        if (settingsPanel.IsVisible)
        {
            return;
        }
        
        settingsPanel.Show();
    }

    public void OnCreditsButton()
    {
        if (settingsPanel.IsVisible)
        {
            return;
        }

        // The dimmer goes up first, then the credits panel is placed on the modal canvas above it.
        GameManager.UIManager.ShowModalDimmer(true, true);
        GameCreditsPanel cr = Instantiate(creditsPrefab).GetComponent<GameCreditsPanel>();
        cr.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        cr.Show();
    }

    public void OnPrivacyPolicyButton()
    {
        Application.OpenURL(privacyPolicyUrl);
    }

    public void OnExitButton()
    {
        Debug.Log("ONEXIT");
        // While a session is running, exit goes through GameManager's autosave path; from the
        // title screen the application quits at once.
        if (GameManager.IsGameRunning)
        {
            GameManager.Instance.AutosaveAndExit();
        }
        else
        {
            Application.Quit();
        }
    }

    public void OnFeedbackButton()
    {
        Application.OpenURL(feedbackUrl);
    }
}
