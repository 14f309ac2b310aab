/*
 * Clickable newspaper icon that holds a NewspaperContent and opens it in the shared Newspaper
 * panel. Initialize plays the arrival animation. If ForceOpen was set beforehand, Initialize also
 * opens the paper by itself once no dialogue conversation is running.
 */
using System;
using System.Collections;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.UI;

public class NewspaperIcon : MonoBehaviour
{
    public bool             showOnly;
    public bool             ForceOpen { get; set; }
    public NewspaperContent content;

    public void Initialize()
    {
        RectTransform newspaperRt = (RectTransform)transform;

        // Create a scaling and rotating DOTween sequence.
        Sequence seq = DOTween.Sequence();
        // Scaling down from double size and fading in from transparent run together over 0.75 s,
        // then the icon shakes for 1 s.
        seq.Append(newspaperRt.DOScale(2.0f, 0.75f).From().SetEase(Ease.InQuint));
        seq.Insert(0.0f, GetComponent<Image>().DOFade(0.0f, 0.75f).From().SetEase(Ease.InQuint));
        seq.Append(newspaperRt.DOShakeAnchorPos(1.0f, 5.0f, 15, 90, false, true));
        
        GameManager.Tutorial.ActivateTutorial("CB_04");
        
        if (ForceOpen)
        {
            StartCoroutine(AutoOpen());
        }
    }

    private IEnumerator AutoOpen()
    {
        yield return null;

        while (DialogueManager.IsConversationActive)
        {
            yield return null;
        }
        
        OnClick();
    }
    
    /// <summary>
    /// Ignored during a conversation. A showOnly icon opens the paper without animation and stays
    /// for reopening. Other icons mark their event news as read when EventId is set, then destroy
    /// themselves.
    /// </summary>
    public void OnClick()
    {
        if (DialogueManager.IsConversationActive)
        {
            return;
        }

        GameManager.UIManager.newspaper.Show(ref content, !showOnly);
        
        if (showOnly)
        {
            return;
        }

        // Mark price article as read (if one is attached).
        if (content.EventId != Guid.Empty)
        {
            GameManager.QuestManager.MarkNewsAsRead(content.EventId, content.ElementIndex);
        }

        // Destroy the newspaper after reading.
        Destroy(gameObject);
    }
}
