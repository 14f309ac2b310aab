/*
 * Shows manual saves as pooled rows offering to overwrite them, and creates new numbered saves.
 * ReadFileList waits out any running save, stores every file name in _files, and lists only
 * non-autosave headers, newest first. OnNewSave picks an unused name from _files, saves, then
 * closes this panel and the pause menu. _files is set only by ReadFileList, so a new save relies
 * on the list having been read since the panel opened.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class SaveGamePanel : MonoUIPanel, IHideable
{
    public bool IsVisible { get; private set; }
    private bool IsInitialized = false;
    
    public GameObject noSaves;
    public GameObject savePrefab;
    public Transform layoutContent;

    /// <summary>
    /// _files holds every name from the last read, autosaves included, so a new name never clashes
    /// with any existing file.
    /// </summary>
    private string[] _files;
    /// <summary>
    /// _saveIndex is an offset added to the file count while searching for a free name. OnNewSave
    /// resets it to 0.
    /// </summary>
    private int _saveIndex = 0;

    public MainMenuPanel mainMenuPanel;
    public PauseMenuPanel pauseMenuPanel;
    
    private List<GameObject> _elements = new();

    public override void Show()
    {
        // The guard keeps a second Show from starting a second list rebuild and replaying the open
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
            
            // The rows are pooled, so they go back to ObjectPool, and the list is cleared so they
            // are not freed twice.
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
        // The list is read only after any running save finishes, so the file it writes appears
        // complete.
        while (GameManager.SaveManager.IsSaveInProgress())
        {
            yield return null;
        }

        // Rows from an earlier rebuild are freed first, so calling LoadFileList again does not
        // duplicate them.
        foreach (GameObject element in _elements)
        {
            ObjectPool.FreeObject(element);
        }
            
        _elements.Clear();
        
        // Read file list
        _files = GameManager.SaveManager.Backend.GetAllSaveFileNames();

        // Read file timestamps and sort them by time
        List<SaveHeader> saveHeaders = new List<SaveHeader>();
        foreach (string file in _files)
        {
            SaveHeader header = GameManager.SaveManager.Backend.ReadSaveHeaderFromFile(file);
            
            // Unreadable headers and autosaves are skipped, so only manual saves are offered for
            // overwriting.
            if (header != null && !header.IsAutosave)
            {
                saveHeaders.Add(header);
            }
        }
        
        // This sorts newest first, because b is compared with a.
        saveHeaders.Sort((SaveHeader a, SaveHeader b) => b.Timestamp.CompareTo(a.Timestamp));
        
        // Do the stuff
        bool toggle = false;
        string easyString = Localize.GetText("Menu/NewGame/Easy");
        string hardString = Localize.GetText("Menu/NewGame/Hard");
        string customString = Localize.GetText("Menu/NewGame/Custom");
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
                // An Easy save titled "Keep" shows as "Keep (Easy) - " plus its game time. Any
                // difficulty not listed gets no parentheses.
                if (header.Difficulty == GameDifficulty.Easy)
                {
                    fileText = $"{header.Title} ({easyString}) - {gameTime}";
                }
                else if (header.Difficulty == GameDifficulty.Veteran)
                {
                    fileText = $"{header.Title} ({hardString}) - {gameTime}";
                }
                else if (header.Difficulty == GameDifficulty.Custom)
                {
                    fileText = $"{header.Title} ({customString}) - {gameTime}";
                }
                else
                {
                    fileText = $"{header.Title} - {gameTime}";
                }
                
                if (GameManager.Config.debug.showSaveFileNames)
                {
                    fileText = $"{Path.GetFileName(header.Filename)} - {gameTime}";
                }
                
                string fileName = header.Filename;
                string overwriteText = Localize.GetText("Menu/SaveGame/Overwrite");
                // The first text carries the localized overwrite prefix and the quoted label; the
                // plain label is passed separately.
                save.Initialize($"{overwriteText} '{fileText}'", timeStamp.ToString(),fileName,fileText, header.Sigil, header.Color, toggle, this);
                // The row flag flips for each row, giving false, true, false, and so on.
                toggle = !toggle;
            }

            _elements.Add(newSave);
        }
        
        // A new or overwritten file can change whether the main menu's Continue button should be
        // enabled.
        if (GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible)
        {
            GameManager.UIManager.menuPanel.mainMenuPanel.CheckContinueButton();
        }
    }
    
    public void GameSaved()
    {
        Hide();
        if (pauseMenuPanel.IsVisible)
        {
            // Hiding the pause menu resumes time unless the game was paused before it opened.
            pauseMenuPanel.Hide();
        }
    }

    public void OnNewSave()
    {
        _saveIndex = 0;
        
        string nameToSave = "";
        bool forceSave = false;

        // The loop tries names until one is absent from _files. For example, with 3 files
        // including "SavedGame_4.sav", it tries SavedGame_4 (taken) and then picks SavedGame_5. It
        // ends because _files is finite.
        while (!forceSave)
        {
            nameToSave = NewSaveName();
            forceSave = !NameFound(nameToSave);
        }

        // NewSaveName always returns a non-empty name, so this check passes whenever the loop has
        // run.
        if (!string.IsNullOrEmpty(nameToSave))
        {
            GameManager.SaveManager.Save(nameToSave);
            GameSaved();
        }
    }

    string NewSaveName()
    {
        _saveIndex++;
        // The count starts above the number of files, so with 3 files the first candidate is
        // number 4.
        int number = _files.Length + _saveIndex;
        return "SavedGame_" + number.ToString() + ".sav";
    }

    bool NameFound(string name)
    {
        // This is an exact, case-sensitive comparison against the stored names.
        for (int i = 0; i < _files.Length; i++)
        {
            if (_files[i] == name)
                return true;
        }

        return false;
    }
}
