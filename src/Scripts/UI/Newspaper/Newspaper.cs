/*
 * Holds and displays a newspaper page. NewspaperContent carries three localization keys, with '*'
 * wildcards resolved to random matching keys when it is built, plus optional placeholders and the
 * event it belongs to. Newspaper.Show fills the headline and two columns from those keys, pauses
 * the game and takes over input and entity panels. Hide, reached through Esc, Submit, Cancel or a
 * click, undoes each of those steps and raises OnHide.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using Unity.Entities;
using UnityEngine;

// Populated by Event systems.
public struct NewspaperContent
{
    public float    Timestamp;
    public string   LeadTextKey;
    public string   LeftColumnKey;
    public string   RightColumnKey;
    public Guid     EventId;
    /// <summary>
    /// -1 when no element is set; passed along with EventId when an icon marks the news as read.
    /// </summary>
    public int      ElementIndex;
    public Dictionary<string, string> Placeholders;
    
    public NewspaperContent(float timestamp, string leadKey, string leftKey, string rightKey)
    {
        Timestamp = timestamp;
        LeadTextKey = GetMatchingKey(leadKey);
        LeftColumnKey = GetMatchingKey(leftKey);
        // Make sure same article isn't populated twice.
        RightColumnKey = GetMatchingKey(rightKey, LeftColumnKey);
        EventId = Guid.Empty;
        ElementIndex = -1;
        Placeholders = null;
    }
    
    /// <summary>
    /// Turns '*' into '.*' and uses the result as an unanchored regex over every key of the
    /// localization table, then returns one match at random; other characters act as regex syntax
    /// as written. A key without '*', or one with no match, comes back unchanged. Example: if
    /// 'News/LeadA' and 'News/LeadB' match and avoid is 'News/LeadA', the result is always
    /// 'News/LeadB'. If only the avoided key matches, it is still returned.
    /// </summary>
    public static string GetMatchingKey(string textKey, string avoid = null)
    {
        string value = textKey;

        // If there's a wildcard, try to find a random match.
        if (textKey.Contains("*"))
        {
            // Replace wild with proper regex wildcard.
            var matcher = new System.Text.RegularExpressions.Regex(textKey.Replace("*", ".*"));
            var matches = new List<string>();

            // Query all keys to find a match.
            foreach (var entry in Localize.GetTable().SharedData.Entries)
            {
                if (matcher.Match(entry.Key).Success)
                {
                    matches.Add(entry.Key);
                }
            }

            // Choose a random match.
            if (matches.Count > 0)
            {
                // Try to avoid choosing the same as the other end.
                if (matches.Count > 1 && avoid != null)
                {
                    matches.Remove(avoid);
                }
                
                // The int overload of Random.Range excludes the upper bound, so any index from 0
                // to Count-1 can be picked.
                value = matches[UnityEngine.Random.Range(0, matches.Count)];
            }
        }

        return value;
    }
}

public class Newspaper : MonoBehaviour
{
    public TextMeshProUGUI headline;
    public TextMeshProUGUI subtitle;
    public TextMeshProUGUI breadText;
    public TextMeshProUGUI leftColumnTitle;
    public TextMeshProUGUI rightColumnTitle;
    public TextMeshProUGUI leftColumn;
    public TextMeshProUGUI rightColumn;
    
    public bool IsVisible { get; set; }

    private PanelFader  _fader;
    private bool        _isInitialized;
    public  Action      OnHide;

    private void Initialize()
    {
        Debug.Log("Newspaper.Initialize");
        
        _isInitialized = true;
        _fader = GetComponent<PanelFader>();
    }
    
    /// <summary>
    /// A second Show while visible does nothing, so the pause and input overrides are applied once
    /// and a single Hide undoes them.
    /// </summary>
    public void Show(ref NewspaperContent content, bool animated = false)
    {
        if (!_isInitialized)
        {
            Initialize();
        }
        
        if (IsVisible)
        {
            return;
        }
        IsVisible = true;
        
        // Pause if running.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
        GameManager.UIManager.BlockTimeControl = true;

        // keep from displaying other panels until user closes it
        GameManager.UIManager.BlockEntityPanels = true;
        GameManager.Input.OverrideEsc(true);
        // Esc is routed to OnCancelKey while the paper is up. Hide unsubscribes it, so Show and
        // Hide must stay paired.
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;

        _fader.Show(true);
        if (animated)
        {
            // From() makes the paper grow from a tenth of its size to its current scale, while two
            // linear 0.25 s loops of 360 degrees spin it once per loop.
            _fader.transform.DOScale(new Vector3(0.1f, 0.1f, 0.1f), 0.5f).From();
            _fader.transform.DORotate(new Vector3(0, 0, 360), 0.25f, RotateMode.LocalAxisAdd).SetEase(Ease.Linear).SetLoops(2);
        }

        // Day is 1-based in the paper.
        int wDay = (int)GameTime.GetWorldTime(content.Timestamp).Day + 1;
        subtitle.text = Localize.FormatText("Newspaper/SubtitleFormat", wDay.ToString());
        
        SetParagraphText(content.LeadTextKey, headline, breadText, content.Placeholders);
        SetParagraphText(content.LeftColumnKey, leftColumnTitle, leftColumn, content.Placeholders);
        SetParagraphText(content.RightColumnKey, rightColumnTitle, rightColumn, content.Placeholders);

        AudioManager.PlayAudio("ui_newspaper_whirl_open_notification", gameObject);        
    }
    
    public void OnCancelKey(UnityEngine.InputSystem.InputAction.CallbackContext ctx)
    {
        Hide();
    }
    
    /// <summary>
    /// Reverses each step of Show and then raises OnHide. Calling it while hidden does nothing, so
    /// Esc and a click in the same frame resume the game only once.
    /// </summary>
    public void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;
        _fader.Show(false);

        GameManager.UIManager.BlockEntityPanels = false;
        GameManager.Input.OverrideEsc(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;

        // Resume game if paused.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
        GameManager.UIManager.BlockTimeControl = false;
        
        OnHide?.Invoke();
    }
    
    private void Update()
    {
        // _fader is only set on the first Show, and IsVisible stays false until then, so this
        // order keeps _fader from being read early. Input is ignored while the panel fades.
        if (!IsVisible || _fader.IsFading)
        {
            return;
        }

        // Close on click.
        if (GameManager.Input.Actions.MainView.Submit.WasPerformedThisFrame()
            || GameManager.Input.Actions.MainView.Cancel.WasPerformedThisFrame()
            || GameManager.Input.Actions.MainView.Click.WasPerformedThisFrame())
        {
            Hide();
        }
    }
    
    /// <summary>
    /// Uses the first two non-empty lines of the localized text, the first as the title and the
    /// second as the body; any further lines are dropped. A missing key, or fewer than two lines,
    /// blanks both fields, and the latter also logs an error.
    /// </summary>
    private void SetParagraphText(string textKey, TextMeshProUGUI headline, TextMeshProUGUI content, Dictionary<string, string> placeholders)
    {
        if (string.IsNullOrEmpty(textKey))
        {
            headline.text = null;
            content.text = null;
            return;
        }
        
        string[] lines = Localize.GetText(textKey).Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
        var texts = new List<string>();

        foreach (string line in lines)
        {
            // Remove empty rows.
            string trimmed = line.Trim(' ');
            if (trimmed.Length > 0)
            {
                texts.Add(trimmed);
            }
        }

        if (texts.Count < 2)
        {
            Debug.LogError("Invalid newspaper text format: " + textKey);
            headline.text = null;
            content.text = null;
            return;
        }
       
        // Each '{key}' token is replaced with its value before event variables are expanded, in
        // both title and body.
        if (placeholders != null)
        {   
            foreach (KeyValuePair<string, string> pair in placeholders)
            {
                texts[0] = texts[0].Replace("{" + pair.Key + "}", pair.Value);
                texts[1] = texts[1].Replace("{" + pair.Key + "}", pair.Value);
            }
        }

        headline.text = GameManager.QuestManager.ExpandEventVariables(texts[0]);
        content.text = GameManager.QuestManager.ExpandEventVariables(texts[1]);
    }
}
