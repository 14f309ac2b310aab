// Stand-in for the Pixel Crushers Dialogue System's dialogue UI contract (IDialogueUI, AbstractDialogueUI, AbstractDialogueUIControls): the UI keeps what it is asked to show; nothing is drawn.
using System;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public interface IDialogueUI
    {
        event EventHandler<SelectedResponseEventArgs> SelectedResponseHandler;
        void Open();
        void Close();
        void ShowSubtitle(Subtitle subtitle);
        void HideSubtitle(Subtitle subtitle);
        void ShowResponses(Subtitle subtitle, Response[] responses, float timeout);
        void HideResponses();
    }

    public abstract class AbstractDialogueUIControls
    {
    }

    public abstract class AbstractDialogueUI : MonoBehaviour, IDialogueUI
    {
        public event EventHandler<SelectedResponseEventArgs> SelectedResponseHandler;

        public abstract AbstractDialogueUIControls dialogueControls { get; }

        public bool isOpen { get; private set; }
        public Subtitle currentSubtitle { get; private set; }
        public Response[] currentResponses { get; private set; }

        public virtual void Open() => isOpen = true;

        public virtual void Close()
        {
            isOpen = false;
            currentSubtitle = null;
            currentResponses = null;
        }

        public virtual void ShowSubtitle(Subtitle subtitle) => currentSubtitle = subtitle;

        public virtual void HideSubtitle(Subtitle subtitle)
        {
            if (currentSubtitle == subtitle)
                currentSubtitle = null;
        }

        public virtual void ShowResponses(Subtitle subtitle, Response[] responses, float timeout) => currentResponses = responses;

        public virtual void HideResponses() => currentResponses = null;

        // A response was chosen (a response button's click): the running conversation goes on from it.
        public virtual void OnClick(object data)
        {
            if (data is Response response)
                SelectedResponseHandler?.Invoke(this, new SelectedResponseEventArgs(response));
        }
    }
}
