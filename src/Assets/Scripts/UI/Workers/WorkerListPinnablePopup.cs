/*
 * Pairs a pinnable popup with a worker list row built from the same stats. Initialize must be
 * called before showing: it feeds the row and the detail popup and hides pinning for hire entries.
 * The row is shown only while the popup is pinned, and Hide releases the whole addressable
 * instance instead of deactivating it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WorkerListPinnablePopup : MonoBehaviour, IHideable
{
    public GameObject pinButton;
    public LedgerWorkersListElement listElement;
    public LedgerWorkersListPopup popup;

    public bool IsVisible { get; set; }
    
    void Awake()
    {
        // Subscribes in Awake, so the sibling PinnablePopup must exist before this component
        // wakes.
        GetComponent<PinnablePopup>().OnIsPinnedChange += OnIsPinnedChange;
    }

    public void Initialize(LedgerWorkerStats stats, WorkerListElementType type)
    {
        IsVisible = true;

        if (type == WorkerListElementType.hire)
        {
            pinButton.SetActive(false);
        }
        
        listElement.Initialize(null, stats, type, null, false);
        popup.Initialize(stats);
    }

    void OnIsPinnedChange(PinnablePopup popup, bool pinned)
    {
        listElement.gameObject.SetActive(pinned);
    }

    public void Hide()
    {
        // Destroy
        Addressables.ReleaseInstance(gameObject);
    }
}
