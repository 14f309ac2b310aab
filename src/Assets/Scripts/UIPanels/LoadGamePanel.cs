/*
 * Lists every save with a readable header, newest first, as pooled rows that the player picks to
 * load. Show starts the ReadFileList coroutine, which waits out any running save, frees the old
 * rows and builds new ones. Hide returns the rows to the pool. GameLoaded is the load callback: on
 * success it closes this panel and whichever of the main or pause menu is open, and on failure it
 * shows the load error dialog.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class LoadGamePanel : MonoUIPanel, IHideable
{
    public bool IsVisible { get; private set; }
    private bool IsInitialized = false;
    
    public GameObject noSaves;
    public GameObject savePrefab;
    public Transform layoutContent;
    
    public MainMenuPanel mainMenuPanel;
    public PauseMenuPanel pauseMenuPanel;
    
    private List<GameObject> _elements = new();

    public override void Show()
    {
        // The guard keeps a second Show from starting a second rebuild and replaying the open
        // sound.
        if (IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("ui_menu_option_open", gameObject);
        
        if (!IsInitialized) Initialize();
        
        gameObject.SetActive(true);

        LoadFileList();
        
        IsVisible = true;
        
        base.Show();
    }

    public override void Hide()
    {
        if (IsVisible)
        {
            AudioManager.PlayAudio("ui_menu_option_close", gameObject);

            // Rows come from ObjectPool, so they are freed back to it rather than destroyed. The
            // list is then cleared so the same rows are not freed twice.
            foreach (GameObject element in _elements)
            {
                ObjectPool.FreeObject(element);
            }
            
            _elements.Clear();

            gameObject.SetActive(false);
            IsVisible = false;
            
            base.Hide();
        }
    }
    
    void Initialize()
    {
        if (!IsInitialized)
        {
            Debug.Log("Load Game panel initialized");
            IsInitialized = true;
        }
    }

    public void EnableHide(bool enabled)
    {
        GetComponent<HideOnOutsideClick>().enabled = enabled;
    }
    
    public void LoadFileList()
    {
        StartCoroutine(ReadFileList());
    }

    IEnumerator ReadFileList()
    {
        // A file still being written would otherwise be missing or half-read, so the list is built
        // only after the save finishes.
        while (GameManager.SaveManager.IsSaveInProgress())
        {
            yield return null;
        }

        // The panel may already hold rows from an earlier call, so they are freed before a rebuild
        // to avoid showing them twice.
        foreach (GameObject element in _elements)
        {
            ObjectPool.FreeObject(element);
        }
            
        _elements.Clear();
        
        // Read file list
        string[] files = GameManager.SaveManager.Backend.GetAllSaveFileNames();

        // Read file timestamps and sort them by time
        List<SaveHeader> saveHeaders = new List<SaveHeader>();
        foreach (string file in files)
        {
            SaveHeader header = GameManager.SaveManager.Backend.ReadSaveHeaderFromFile(file);
            // Files whose header cannot be read come back null and are left out of the list.
            if (header != null)
            {
                saveHeaders.Add(header);
            }
        }
        
        // Comparing b to a sorts in descending order: a 12:00 save is listed above a 10:00 save.
        saveHeaders.Sort((SaveHeader a, SaveHeader b) => b.Timestamp.CompareTo(a.Timestamp));

        // Do the stuff
        string autosaveString = Localize.GetText("UI/IsAutosave");
        string easyString = Localize.GetText("Menu/NewGame/Easy");
        string hardString = Localize.GetText("Menu/NewGame/Hard");
        string customString = Localize.GetText("Menu/NewGame/Custom");
        // The flag passed to each row flips every time, so the rows get false, true, false, and so
        // on, starting from the newest.
        bool toggle = false;
        foreach (SaveHeader header in saveHeaders)
        {
            GameObject newSave = ObjectPool.GetObject(savePrefab);
            newSave.transform.SetParent(layoutContent, false);

            SavePrefab save = newSave.GetComponent<SavePrefab>();
            if (save != null)
            {
                string timeStamp = header.Timestamp.ToString();
                string gameTime = GameTime.GetDayHourString(GameTime.GetWorldTime(header.GameTime));
                string fileText;
                string prefabText = null;
                // Easy plus autosave gives "(Easy, Autosave)" in the localized words. An unlisted
                // difficulty that is not an autosave gives no parentheses and falls to the plain
                // title at 329.
                if (header.Difficulty == GameDifficulty.Easy)
                {
                    prefabText = header.IsAutosave ? $"({easyString}, {autosaveString})" : $"({easyString})";
                }
                else if (header.Difficulty == GameDifficulty.Veteran)
                {
                    prefabText = header.IsAutosave ? $"({hardString}, {autosaveString})" : $"({hardString})";
                }
                else if (header.Difficulty == GameDifficulty.Custom)
                {
                    prefabText = header.IsAutosave ? $"({customString}, {autosaveString})" : $"({customString})";
                }
                else if (header.IsAutosave)
                {
                    prefabText = $"({autosaveString})";
                }

                if (prefabText != null)
                {
                    fileText = $"{header.Title} {prefabText} - {gameTime}";
                }
                else
                {
                    fileText = $"{header.Title} - {gameTime}";
                }

                // With this debug flag the label becomes the bare file name plus game time,
                // dropping the title and the tags.
                if (GameManager.Config.debug.showSaveFileNames)
                {
                    fileText = $"{Path.GetFileName(header.Filename)} - {gameTime}";
                }
                
                save.Initialize(fileText,timeStamp.ToString(),header.Filename,fileText, header.Sigil, header.Color, toggle, this);
                toggle = !toggle;
            }

            // The row is tracked even without a SavePrefab component, so Hide still returns it to
            // the pool.
            _elements.Add(newSave);
        }

        // The file list may have changed, so the main menu's Continue button is re-evaluated while
        // it is on screen.
        if (GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible)
        {
            GameManager.UIManager.menuPanel.mainMenuPanel.CheckContinueButton();
        }
    }

    public void GameLoaded(SaveManager.LoadGameResult result)
    {
        if (result.Result == SaveManager.Result.Ok)
        {
            GameManager.UIManager.ledgerPanel.ResetLedger();
            
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // A non-empty query means an entity with ActiveRandomEvent.OverrideAudioState exists
            // in the loaded world. That value is passed to the main menu as skipMusic, so the main
            // session music is not started over that event's audio.
            EntityQuery query = entityManager.CreateEntityQuery(typeof(ActiveRandomEvent.OverrideAudioState));

            var isEventAlive = !query.IsEmpty;
            
            Hide();
            if (mainMenuPanel.IsVisible) mainMenuPanel.Hide(isEventAlive);
            // Passing false lets the pause menu resume time, but only if the game was not already
            // paused when the pause menu opened.
            if (pauseMenuPanel.IsVisible) pauseMenuPanel.Hide(false);
        }
        else
        {
            GameManager.SaveManager.ShowLoadErrorDialog(result);
        }
    }
}
