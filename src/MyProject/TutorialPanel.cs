/*
 * Drives the tutorial speech panel for one bark. Show caches the module and bark, then sets the
 * portrait, the width and the next/OK buttons. It builds the localized text, positions the panel
 * and video, activates itself and rechecks the height one frame later. Button handlers forward to
 * GameManager.Tutorial. ToggleVideoPanel, SetVideoSize and ResetPanel read the cached _bark, so
 * Show must run before them. Video size cycles through a configured list, and a per-bark override
 * is used once per Show.
 */
using BrunoMikoski.AnimationSequencer;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

using ProcessingBlock = Equipment.ProcessingBlock;
using TMPro;
using Unity.Transforms;

public class TutorialPanel : MonoBehaviour
{    
    private TutorialData.TutorialModule _module;
    private TutorialData.TutorialBark _bark;
    /// <summary>
    /// -1 means no size has been chosen yet. Show replaces it with the configured default only
    /// then, so later barks keep the size the player cycled to.
    /// </summary>
    private int _videoIndex = -1;
    /// <summary>
    /// Set once the bark's size override has been applied, so the next size change uses the
    /// configured list. Show clears it for each bark.
    /// </summary>
    private bool _videoOverrideUsed;

    public GameObject portait;
    public GameObject nextButton;
    public GameObject okButton;

    public RectTransform descriptionPanel;
    public LayoutElement layoutElement;
    public ContentSizeFitter contentSizeFitter;
    public TextMeshProUGUI descriptionText;

    public GameObject minimizeButton;

    public LocalizeStringEvent descriptionStringEvent;
    private Dictionary<string, string> _processLocalization = new Dictionary<string, string>();

    public Transform goalsPanel;
    public GameObject goalsTextPrefab;
    public GameObject goalsSeparator;

    public RectTransform videoPanel;

    public GameObject maximizeVideoButton;

    public bool beenDragged;
    public bool tempHidden;

    /// <summary>
    /// Contextual panels force the OK button on, hide the minimize button and skip the
    /// last-in-module button rules.
    /// </summary>
    public bool contextual;

    public void Show(TutorialData.TutorialModule module_, TutorialData.TutorialBark bark_)
    {
        _module = module_;
        _bark = bark_;
        portait.SetActive(_bark.showPortrait);
        // A positive bark width wins, and zero or negative falls back to the configured default.
        // Min and preferred width both get the same value, so the layout settles on exactly that
        // width.
        layoutElement.minWidth = _bark.barkWidthOffset > 0 ? _bark.barkWidthOffset : GameManager.Config.tutorial.tutorialData.defaultBarkWidth;
        layoutElement.preferredWidth = _bark.barkWidthOffset > 0 ? _bark.barkWidthOffset : GameManager.Config.tutorial.tutorialData.defaultBarkWidth;
        nextButton.gameObject.SetActive(_bark.showNextButton);

        // Replays the next button's animation sequence only when the button was just enabled; the
        // null-conditional skips buttons that have no sequencer.
        if (nextButton.gameObject.activeSelf)
        {
            nextButton.GetComponent<AnimationSequencerController>()?.Play();
        }

        if (contextual)
        {
            okButton.SetActive(true);
        }
        else
        {
            // Only the last bark of the current module gets special handling. dontShowButtons
            // hides both buttons. A bark with neither an OK button nor a timer still shows OK if
            // OkButtonExceptions lists its id.
            if (GameManager.Tutorial.IsLastInCurrentModule(_bark.id))
            {
                if (_bark.dontShowButtons)
                {
                    okButton.SetActive(false);
                    nextButton.gameObject.SetActive(false);
                }
                else
                {
                    if (!_bark.showOKButton && !_bark.useTimer)
                    {
                        okButton.SetActive(OkButtonExceptions());
                    }
                    else
                    {
                        okButton.SetActive(_bark.showOKButton);
                    }
                }
            }
            else
            {
                okButton.SetActive(_bark.showOKButton);
            }
        }

        // Cleared for every Show so a previous bark's variables do not linger; when new ones
        // arrive below, the field is replaced with a copy.
        _processLocalization.Clear();

        string baseText = Localize.GetText(_bark.id);
        //For the repair table tutorial we swap out the generic {potion} for the potion needed at that tutorial.
        if (_bark.id == "TB_01.9")
        {
            baseText = Localize.GetText(_bark.id, GameManager.Tutorial.CustomerPotionTitle);
        }
        //if there is also an expand variable add that here.
        if (GameManager.Tutorial.localizationValue != null && GameManager.Tutorial.localizationValue.Count > 0)
        {
            baseText = Utils.ExpandVariables(Localize.GetText(_bark.id), GameManager.Tutorial.localizationValue);
            // A copy is kept because the shared dictionary is cleared on the next line, so those
            // values apply to this bark only.
            _processLocalization = new Dictionary<string, string>(GameManager.Tutorial.localizationValue);
            GameManager.Tutorial.localizationValue.Clear();
        }

        // Removes every skip block. The lazy match stops at the first closing tag, and Singleline
        // lets a block span lines, so "A<skip>x</skip>B<skip>y</skip>C" becomes "ABC".
        baseText = Regex.Replace(baseText, "<skip>(.*?)</skip>", "", RegexOptions.Singleline);
        baseText = baseText.Replace("<EndingClause>", Localize.GetText("Tutorial/EndingClause"));
        descriptionText.SetText(baseText);


        descriptionPanel.SetPosition(_bark.position, _bark.positionOffset);
        minimizeButton.SetActive(!contextual);
        GameManager.Tutorial.PlayVideo(_bark.video);
        // Reset before SetVideoSize so this bark's size override can take effect once.
        _videoOverrideUsed = false;

        if (_videoIndex < 0)
        {
            _videoIndex = GameManager.Config.tutorial.tutorialData.defaultVideoSize;
        }

        SetVideoSize();
        ToggleVideoPanel(_bark.video != null);

        gameObject.SetActive(true);

        // The height check runs a frame later, after the layout has had a chance to size the panel
        // to the new text.
        StartCoroutine(ResizeDelay());

        GameManager.Input.Actions.MainView.TutorialMove.performed += ResetPanel;
    }

    private bool OkButtonExceptions()
    {
        if (_bark.id == "TB_02A.1") return true;
        if (_bark.id == "TB_02B.8") return true;

        return false;
    }

    private IEnumerator ResizeDelay()
    {
        // Waits one frame so descriptionPanel.sizeDelta reflects the text just set.
        yield return null;

        //very large tutorial barks pop out of the screen so fit the height to the screen size if we exceed some black edge boundaries.
        if (descriptionPanel.sizeDelta.y > Screen.height - 200f)
        {
            contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            // With vertical fitting off the height can be pinned: on a 1080-pixel screen, a panel
            // taller than 880 is set to exactly 880. Otherwise the fitter returns to preferred
            // height.
            descriptionPanel.sizeDelta = new Vector2(descriptionPanel.sizeDelta.x, Screen.height - 200f);
        }
        else
        {
            contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
    
    public void OnMinimizeButton()
    {
        GameManager.Tutorial.OnMinimizeButton();
    }

    public void OnNextButton()
    {
        GameManager.Tutorial.OnNextButton(this);
    }


    public void OnOKButton()
    {
        GameManager.Tutorial.OnOKButton(this);
    }

    /// <summary>
    /// Does nothing while the tutorial is disabled or before any bark was shown. Otherwise it
    /// restores the bark's configured position and clears beenDragged.
    /// </summary>
    private void ResetPanel(InputAction.CallbackContext ctx)
    {
        if (!GameManager.Tutorial.IsTutorialEnabled())
        {
            return;
        }

        if (_bark != null)
        {
            descriptionPanel.SetPosition(_bark.position, _bark.positionOffset);
            beenDragged = false;
        }
    }

    public void OnDrag(Transform panel = null)
    {
        // Only records that the player moved the panel; ResetPanel clears the flag.
        beenDragged = true;
    }

    public void ToggleVideoPanel(bool toggle)
    {
        // Tutorial testing mode forces the video panel off whatever the toggle, which leads to
        // StopVideo below. The maximize button appears only when the bark has a video but the
        // panel was toggled off.
        videoPanel.gameObject.SetActive(GameManager.Config.debug.tutorialTestingMode ? false : toggle);
        maximizeVideoButton.SetActive(!toggle && _bark.video != null);

        if (videoPanel.gameObject.activeSelf)
        {
            // Each case anchors to a point on the parent and puts the pivot on the opposite side,
            // so the video sits outside the parent next to that point. For example, TopCenter
            // anchors at (0.5, 1) with pivot (0.5, 0), placing the video's bottom edge on the
            // parent's top middle. None uses the same values as LeftCenter.
            switch (_bark.videoPosition)
            {
                case TutorialVideoPositions.None:
                    videoPanel.anchorMin = new Vector2(0f, 0.5f);
                    videoPanel.pivot = new Vector2(1f, 0.5f);
                    break;
                case TutorialVideoPositions.TopLeft:
                    videoPanel.anchorMin = new Vector2(0f, 1);
                    videoPanel.pivot = new Vector2(0f, 0f);
                    break;
                case TutorialVideoPositions.TopCenter:
                    videoPanel.anchorMin = new Vector2(0.5f, 1);
                    videoPanel.pivot = new Vector2(0.5f, 0f);
                    break;
                case TutorialVideoPositions.TopRight:
                    videoPanel.anchorMin = new Vector2(1f, 1);
                    videoPanel.pivot = new Vector2(1, 0f);
                    break;
                case TutorialVideoPositions.BottomLeft:
                    videoPanel.anchorMin = new Vector2(0f, 0f);
                    videoPanel.pivot = new Vector2(0f, 1f);
                    break;
                case TutorialVideoPositions.BottomCenter:
                    videoPanel.anchorMin = new Vector2(0.5f, 0f);
                    videoPanel.pivot = new Vector2(0.5f, 1f);
                    break;
                case TutorialVideoPositions.BottomRight:
                    videoPanel.anchorMin = new Vector2(1f, 0f);
                    videoPanel.pivot = new Vector2(1f, 1f);
                    break;
                case TutorialVideoPositions.LeftTop:
                    videoPanel.anchorMin = new Vector2(0f, 1f);
                    videoPanel.pivot = new Vector2(1f, 1f);
                    break;
                case TutorialVideoPositions.LeftCenter:
                    videoPanel.anchorMin = new Vector2(0f, 0.5f);
                    videoPanel.pivot = new Vector2(1f, 0.5f);
                    break;
                case TutorialVideoPositions.LeftBottom:
                    videoPanel.anchorMin = new Vector2(0f, 0f);
                    videoPanel.pivot = new Vector2(1f, 0f);
                    break;
                case TutorialVideoPositions.RightTop:
                    videoPanel.anchorMin = new Vector2(1f, 1f);
                    videoPanel.pivot = new Vector2(0f, 1f);
                    break;
                case TutorialVideoPositions.RightCenter:
                    videoPanel.anchorMin = new Vector2(1f, 0.5f);
                    videoPanel.pivot = new Vector2(0f, 0.5f);
                    break;
                case TutorialVideoPositions.RightBottom:
                    videoPanel.anchorMin = new Vector2(1f, 0f);
                    videoPanel.pivot = new Vector2(0f, 0f);
                    break;
            }
            // Collapsing both anchors to one point makes anchoredPosition an offset from that
            // point.
            videoPanel.anchorMax = videoPanel.anchorMin;
            videoPanel.anchoredPosition = _bark.videoPositionOffset;
            GameManager.Tutorial.PlayVideo();
        }
        else
        {
            GameManager.Tutorial.StopVideo();
        }
    }

    public void CycleVideoSizes()
    {
        // Wraps around: with three configured sizes the index goes 0, 1, 2, 0.
        _videoIndex++;

        if (_videoIndex >= GameManager.Config.tutorial.tutorialData.videoSizes.Count)
        {
            _videoIndex = 0;
        }

        SetVideoSize();
    }

    private void SetVideoSize()
    {
        // A non-zero override is applied only on the first size change after Show; later changes
        // use the list entry at _videoIndex.
        if (_bark.videoSizeOverride != Vector2.zero && !_videoOverrideUsed)
        {
            videoPanel.sizeDelta = _bark.videoSizeOverride;
            _videoOverrideUsed = true;
        }
        else
        {
            videoPanel.sizeDelta = GameManager.Config.tutorial.tutorialData.videoSizes[_videoIndex];
        }
    }

    public void ToggleNextButton(bool value)
    {
        nextButton.gameObject.SetActive(value);
    }
}
