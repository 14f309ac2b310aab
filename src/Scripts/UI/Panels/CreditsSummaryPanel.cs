/*
 * Toggleable summary panel that plays open and close sounds and listens to the Cancel input action
 * only while it is visible, so that the key closes it. The IsVisible guards make Show and Hide
 * no-ops when repeated, so the cancel handler is added at most once and removed only after it was
 * added.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class CreditsSummaryPanel : MonoUIPanel, IHideable
{
    public Transform layoutContent;
    public GameObject moneyPrefab;

    public bool IsVisible { get; private set; }

    public override void Show()
    {
        // Check if we are already visible
        if (IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("fame_tracker_open", gameObject);

        GameManager.Input.Actions.MainView.Cancel.performed += OnCancelKey;

        base.Show();
        IsVisible = true;
        gameObject.SetActive(true);
    }

    public override void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("fame_tracker_close", gameObject);

        GameManager.Input.Actions.MainView.Cancel.performed -= OnCancelKey;

        base.Hide();
        IsVisible = false;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys every child under layoutContent, leaving the layout empty.
    /// </summary>
    private void Initialize()
    {
        // Clear any existing prefabs
        foreach (Transform child in layoutContent)
        {
            Destroy(child.gameObject);
        }
    }

    private void OnCancelKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }
}
