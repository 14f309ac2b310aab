using UnityEngine;

/// <summary>
/// Attach this script to a canvas group component. While the UI is in construction state, the group is dimmed and the blocker objects are enabled to block raycasts.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class LedgerConstructionButtonBlocker : MonoBehaviour
{
    public GameObject[] blockers;
    
    private CanvasGroup _group;
    /// <summary>
    /// Start undimmed. OnEnable then applies the current UI state.
    /// </summary>
    private void Awake()
    {
        _group = GetComponent<CanvasGroup>();
        _group.alpha = 1f;
    }

    /// <summary>
    /// The group is fetched lazily because this can run before Awake.
    /// </summary>
    public void Disable()
    {
        if (_group == null)
        {
            _group = GetComponent<CanvasGroup>();
        }
        
        _group.alpha = 1f;

        foreach (var blocker in blockers)
        {
            blocker.SetActive(false);
        }
    }

    public void UpdateState()
    {
        if (_group == null) _group = GetComponent<CanvasGroup>(); // as in Disable: a list element made under a hidden ledger page is not awake yet
        OnUIStateChanged(GameManager.UIManager.State);
    }
    
    /// <summary>
    /// The UI state is read only here and in UpdateState. Nothing in this class listens for later
    /// state changes.
    /// </summary>
    private void OnEnable()
    {
        OnUIStateChanged(GameManager.UIManager.State);
    }
    
    private void OnDestroy()
    {
    }

    /// <summary>
    /// Construction dims to half alpha and turns the blockers on. Every other state restores full
    /// alpha and turns them off.
    /// </summary>
    private void OnUIStateChanged(UIState state)
    {
        if (state == UIState.Construction)
        {
            _group.alpha = 0.5f;
            foreach (var blocker in blockers)
            {
                blocker.SetActive(true);
            }
        }
        else
        {
            _group.alpha = 1f;
            foreach (var blocker in blockers)
            {
                blocker.SetActive(false);
            }
        }
    }
}
