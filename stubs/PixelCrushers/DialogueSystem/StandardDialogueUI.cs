// Stand-in for the Pixel Crushers Dialogue System's standard UI (StandardDialogueUI, StandardUIDialogueControls, StandardUISubtitlePanel, StandardUIMenuPanel, StandardUIResponseButton): panels and buttons keep their state; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelCrushers.DialogueSystem.UnityGUI
{
    public class StandardUISubtitlePanel : UIPanel
    {
        public Image portraitImage;

        public Subtitle currentSubtitle { get; private set; }

        /// <summary>
        /// Opens the panel and records the subtitle only. The Dialogue System's panel also writes
        /// the subtitle text, speaker name and portrait into its UI elements.
        /// </summary>
        public virtual void ShowSubtitle(Subtitle subtitle)
        {
            Open();
            currentSubtitle = subtitle;
        }

        public virtual void HideSubtitle(Subtitle subtitle)
        {
            if (currentSubtitle == subtitle)
                currentSubtitle = null;
        }
    }

    // One response in the menu: its text, and a click that chooses it.
    public class StandardUIResponseButton : MonoBehaviour
    {
        public Response response;
        public AbstractDialogueUI target;

        public string text { get; set; } = "";
        public bool isClickable { get; set; } = true;

        public virtual void SetFormattedText(FormattedText formattedText) => text = formattedText?.text ?? "";

        public virtual void OnClick()
        {
            if (isClickable && target != null)
                target.OnClick(response);
        }
    }

    // The response menu: one button object a response, copied from the template when there is one.
    public class StandardUIMenuPanel : UIPanel
    {
        public StandardUIResponseButton buttonTemplate;
        public List<GameObject> instantiatedButtons = new List<GameObject>();

        public virtual void ShowResponses(Subtitle subtitle, Response[] responses, AbstractDialogueUI target)
        {
            ClearResponseButtons();
            Open();
            foreach (var response in responses)
            {
                GameObject buttonObject;
                if (buttonTemplate != null)
                {
                    buttonObject = Instantiate(buttonTemplate.gameObject, buttonTemplate.transform.parent);
                    buttonObject.SetActive(true);
                }
                else
                {
                    buttonObject = new GameObject("Response Button");
                    buttonObject.transform.SetParent(transform, false);
                    buttonObject.AddComponent<StandardUIResponseButton>();
                }
                var button = buttonObject.GetComponent<StandardUIResponseButton>();
                button.response = response;
                button.target = target;
                button.isClickable = response.enabled;
                button.SetFormattedText(response.formattedText);
                instantiatedButtons.Add(buttonObject);
            }
        }

        public virtual void HideResponses()
        {
            foreach (var button in instantiatedButtons)
                if (button != null)
                    button.SetActive(false);
            Close();
        }

        protected void ClearResponseButtons()
        {
            foreach (var button in instantiatedButtons)
                if (button != null)
                    Destroy(button);
            instantiatedButtons.Clear();
        }
    }

    [Serializable]
    public class StandardUIDialogueControls : AbstractDialogueUIControls
    {
        public UIPanel mainPanel;
        public StandardUISubtitlePanel defaultNPCSubtitlePanel;
        public StandardUISubtitlePanel defaultPCSubtitlePanel;
        public StandardUIMenuPanel defaultMenuPanel;

        /// <summary>
        /// Nothing in these stubs sets a panel to Closing, because they close at once, so this
        /// stays false here. Pixel Crushers' panels stay in Closing until their close animation
        /// finishes.
        /// </summary>
        public bool AreAnyPanelsClosing() =>
            IsClosing(mainPanel) || IsClosing(defaultNPCSubtitlePanel) || IsClosing(defaultPCSubtitlePanel) || IsClosing(defaultMenuPanel);

        static bool IsClosing(UIPanel panel) => panel != null && panel.panelState == UIPanel.PanelState.Closing;
    }

    // The standard dialogue UI: a main panel, an NPC and a PC subtitle panel and a response menu (made as child objects when not set).
    public class StandardDialogueUI : AbstractDialogueUI
    {
        public StandardUIDialogueControls conversationUIElements = new StandardUIDialogueControls();

        public override AbstractDialogueUIControls dialogueControls => conversationUIElements;

        protected virtual void Awake()
        {
            var c = conversationUIElements ?? (conversationUIElements = new StandardUIDialogueControls());
            if (c.mainPanel == null)
                c.mainPanel = Child<UIPanel>("Main Panel", transform);
            if (c.defaultNPCSubtitlePanel == null)
                c.defaultNPCSubtitlePanel = Child<StandardUISubtitlePanel>("NPC Subtitle Panel", c.mainPanel.transform);
            if (c.defaultPCSubtitlePanel == null)
                c.defaultPCSubtitlePanel = Child<StandardUISubtitlePanel>("PC Subtitle Panel", c.mainPanel.transform);
            if (c.defaultMenuPanel == null)
                c.defaultMenuPanel = Child<StandardUIMenuPanel>("Response Menu Panel", c.mainPanel.transform);
            if (c.defaultNPCSubtitlePanel.portraitImage == null)
                c.defaultNPCSubtitlePanel.portraitImage = Child<Image>("Portrait Image", c.defaultNPCSubtitlePanel.transform);
            if (c.defaultPCSubtitlePanel.portraitImage == null)
                c.defaultPCSubtitlePanel.portraitImage = Child<Image>("Portrait Image", c.defaultPCSubtitlePanel.transform);
        }

        static T Child<T>(string name, Transform parent) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child.AddComponent<T>();
        }

        public bool AreAnyPanelsClosing() => conversationUIElements.AreAnyPanelsClosing();

        public override void Open()
        {
            base.Open();
            conversationUIElements.mainPanel?.Open();
        }

        public override void Close()
        {
            base.Close();
            conversationUIElements.defaultMenuPanel?.HideResponses();
            conversationUIElements.defaultNPCSubtitlePanel?.Close();
            conversationUIElements.defaultPCSubtitlePanel?.Close();
            conversationUIElements.mainPanel?.Close();
        }

        StandardUISubtitlePanel PanelFor(Subtitle subtitle) =>
            subtitle?.speakerInfo != null && subtitle.speakerInfo.isPlayer ? conversationUIElements.defaultPCSubtitlePanel : conversationUIElements.defaultNPCSubtitlePanel;

        public override void ShowSubtitle(Subtitle subtitle)
        {
            base.ShowSubtitle(subtitle);
            PanelFor(subtitle)?.ShowSubtitle(subtitle);
        }

        public override void HideSubtitle(Subtitle subtitle)
        {
            base.HideSubtitle(subtitle);
            PanelFor(subtitle)?.HideSubtitle(subtitle);
        }

        public override void ShowResponses(Subtitle subtitle, Response[] responses, float timeout)
        {
            base.ShowResponses(subtitle, responses, timeout);
            conversationUIElements.defaultMenuPanel?.ShowResponses(subtitle, responses, this);
        }

        public override void HideResponses()
        {
            base.HideResponses();
            conversationUIElements.defaultMenuPanel?.HideResponses();
        }
    }
}
