/*
 * Shows a worker detail popup. Initialize clears the list element, refills it and the list popup
 * from the given stats, and then shows the popup. IsVisible guards Show and Hide so that sounds,
 * base calls and activation happen only on a real open or close.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;

public class WorkerPopup : MonoUIPanel, IHideable
{
    public LedgerWorkersListElement listElement;
    public LedgerWorkersListPopup listPopup;

    public bool IsVisible { get; private set; }

    public void Initialize(LedgerWorkerStats worker_)
    {
        listElement.Clear();
        listElement.Initialize(null, worker_, WorkerListElementType.current, this.gameObject, true);
        listPopup.Initialize(worker_);
        Show();
    }

    public override void Show()
    {
        // A repeated Show while already open returns early, so the open sound plays only once per
        // opening.
        if(IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("ui_construction_menu_open", gameObject);

        base.Show();
        this.IsVisible = true;
        gameObject.SetActive(true);
    }

    public override void Hide()
    {
        if (IsVisible)
        {
            listElement.Clear();

            AudioManager.PlayAudio("ui_construction_menu_close", gameObject);

            base.Hide();
            this.IsVisible = false;
            gameObject.SetActive(false);
        }
    }
}
