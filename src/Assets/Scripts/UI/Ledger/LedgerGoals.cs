/*
 * Holds and displays one row of the ledger goals list. LedgerGoalsData carries a goal, its status
 * and its display text. LedgerGoalsElement draws that data with status icons and odd/even
 * striping, and shows its owner's hover popup while the pointer is over it. On click, it marks the
 * goal done, asks the owner to re-read goals and shows a notice banner. Clear empties the row and
 * blocks hover popups until Initialize is called again.
 */
using System;
using Galaxy;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using TMPro;
using DG.Tweening;
using Unity.Collections;

public class LedgerGoalsData
{
    public Database.Goal goal;
    public Database.Goal.Status status;
    public Guid id;
    public string title;
    public string titleKey;
    public string description;
    public string prizeKey;
    public string numeral;
    public bool disabled;
}

public class LedgerGoalsElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private LedgerGoalsPanel owner;

    public GameObject content;

    public RectTransform rectTransform;
    
    public GameObject lockedImage;
    public GameObject unlockedImage;
    public GameObject doneImage;

    public TextMeshProUGUI title;
    public TextMeshProUGUI description;

    public GameObject highlight;

    private LedgerGoalsData data;

    public Image background;
    public Sprite backgroundOdd;
    public Sprite backgroundEven;

    /// <summary>
    /// _isCleared stops hover popups on an empty row; _hasFocus remembers that the pointer is over
    /// the row, so Initialize can re-show the popup after a redraw.
    /// </summary>
    private bool _isCleared, _hasFocus;

    public void Initialize(LedgerGoalsPanel owner_, LedgerGoalsData data_, bool odd)
    {
        _isCleared = false;
        
        content.SetActive(true);

        owner = owner_;
        data = data_;

        // Disabled rows are greyed, italic and half transparent; enabled rows get full alpha back,
        // since the element may be reused for another goal.
        if (data.disabled)
        {
            title.SetText("<color=#626160><i>" + data.numeral + " - " + data.title + "</i></color>");
            title.color = FadeOut(title.color);
            description.color = FadeOut(description.color);
            background.color = FadeOut(background.color);
        }
        else
        {
            title.color = FadeIn(title.color);
            description.color = FadeIn(description.color);
            background.color = FadeIn(background.color);

            var text = data.numeral + " - " + data.title;
            // Locked goals keep full alpha but show greyed text.
            title.SetText(data.status == Database.Goal.Status.Locked ? "<color=#626160>" + text + "</color>" : text);
        }
        
        description.SetText(data.status == Database.Goal.Status.Locked ? "<color=#626160>" + data.description + "</color>" : data.description);

        // Exactly one status icon is shown, for Locked, Unlocked or Done.
        lockedImage.SetActive(data.status == Database.Goal.Status.Locked);
        unlockedImage.SetActive(data.status == Database.Goal.Status.Unlocked);
        doneImage.SetActive(data.status == Database.Goal.Status.Done);

        background.sprite = odd ? backgroundOdd : backgroundEven;
        
        if (_hasFocus)
        {
            ShowHoverPopup();
        }
    }

    public void Clear()
    {
        _isCleared = true;
        
        content.SetActive(false);
        
        title.SetText("");
        description.SetText("");

        // Empty rows show the locked icon.
        lockedImage.SetActive(true);
        unlockedImage.SetActive(false);
        doneImage.SetActive(false);

        data = null;
    }

    /// <summary>
    /// Color is a struct, so only the returned copy has the new alpha, and callers must assign it
    /// back.
    /// </summary>
    private Color FadeIn(Color color)
    {
        color.a = 1;
        return color;
    }

    private Color FadeOut(Color color)
    {
        color.a = 0.5f;
        return color;
    }

    public void OnClickButton()
    {
        // The status is set before the refresh so the owner's re-read sees the goal as Done; the
        // banner takes its title and subtitle from the goal's title and prize keys.
        GameManager.Goals.SetGoalStatus(data.id, Database.Goal.Status.Done);
        owner.GetGoals();
        
        var titleKey = data.titleKey;
        var titleValue = "";
        var subtitleKey = data.prizeKey;
        var subtitleValue = "";

        NoticeBannerSystem.ShowBanner(new PendingNoticeBanner()
        {
            TitleKey = titleKey,
            TitleValue = titleValue,
            SubtitleKey = subtitleKey,
            SubtitleValue = subtitleValue,
        });
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        _hasFocus = true;
        ShowHoverPopup();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Focus is dropped even on a cleared row, but the popup and highlight are hidden only for
        // a populated one.
        _hasFocus = false; 
        if (owner != null && !_isCleared)
        {
            owner.HidePopup();
            highlight.SetActive(false);
        }
    }

    private void ShowHoverPopup()
    {
        if (owner != null && !_isCleared)
        {
            owner.ShowPopup(data.goal, transform as RectTransform);
            highlight.SetActive(true);
        }
    }
}
