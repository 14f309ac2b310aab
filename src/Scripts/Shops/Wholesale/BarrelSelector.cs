/*
 * Draws a row of barrel icons and lets the player pick how many are filled, one step at a time.
 * SetAmount resizes the row and resets the selection. UpdateBarrels repaints the icons and decides
 * which step buttons can be clicked. The two button handlers keep NumSelected within 1 and the
 * barrel count, then report it through OnUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BarrelSelector : MonoBehaviour
{
    public GameObject barrelPrefab;
    public Transform layout;
    public Sprite barrelIconEmpty;
    public Sprite barrelIconFull;
    public Button decreaseButton;
    public Button increaseButton;

    public int NumSelected { get; private set; }

    private List<Image> _barrels = new List<Image>();
    private bool _increaseOnly;
    private int _initialCount;
    public Action<int> OnUpdate;

    public void SetAmount(int numBarrels, int used, bool increaseOnly)
    {
        _initialCount = used;
        _increaseOnly = increaseOnly;

        // Example: with 3 barrels, a request for 5 adds 2. A request for -2 gives -5, which is
        // raised to -3 so that at most all barrels are removed.
        int delta = numBarrels - _barrels.Count;
        delta = Mathf.Max(delta, -_barrels.Count);
        
        if (delta > 0)
        {
            for (int i = 0; i < delta; i++)
            {
                var obj = Instantiate(barrelPrefab);
                obj.transform.SetParent(layout, false);
                // Puts each new barrel after the first two children of layout and after the
                // barrels already added.
                obj.transform.SetSiblingIndex(2 + _barrels.Count);
                _barrels.Add(obj.GetComponent<Image>());
            }
        }
        else if (delta < 0)
        {
            for (int i = 0; i < -delta; i++)
            {
                Destroy(_barrels[i].gameObject);
            }

            _barrels.RemoveRange(0, -delta);
        }

        // Example: with 4 barrels, a used value of 0 becomes 1 and a value of 6 becomes 4.
        // _initialCount keeps the unclamped value.
        used = Mathf.Clamp(used, 1, _barrels.Count);
        NumSelected = used;

        UpdateBarrels();
    }

    public void UpdateBarrels()
    {
        for (int i = 0; i < _barrels.Count; i++)
        {
            _barrels[i].sprite = i < NumSelected ? barrelIconFull : barrelIconEmpty;
        }

        if (_increaseOnly)
        {
            // In increase-only mode the selection can't go below the starting amount. The handlers
            // clamp only to 1, so this limit depends on the button being disabled.
            decreaseButton.interactable = NumSelected > _initialCount;
        }
        else
        {
            decreaseButton.interactable = NumSelected > 1;
        }

        increaseButton.interactable = NumSelected < _barrels.Count;
    }

    public void OnDecreaseButton()
    {
        NumSelected = Mathf.Clamp(NumSelected - 1, 1, _barrels.Count);
        UpdateBarrels();
        OnUpdate?.Invoke(NumSelected);
    }

    public void OnIncreaseButton()
    {
        NumSelected = Mathf.Clamp(NumSelected + 1, 1, _barrels.Count);
        UpdateBarrels();
        OnUpdate?.Invoke(NumSelected);
    }
}
