/*
 * Show registers the panel with the UI manager, and Hide clears the active panel slot.
 */
using UnityEngine;

public abstract class MonoUIPanel : MonoBehaviour
{
    public virtual void Show()
    {
        GameManager.UIManager.ShowUIPanel(this);
    }

    public virtual void Hide()
    {
        GameManager.UIManager.ActiveMonoPanel = null;
    }
}
