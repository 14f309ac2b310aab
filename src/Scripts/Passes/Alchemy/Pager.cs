/*
 * Drives a row of page-dot images and wrapping page navigation. SetPages sizes the row and picks a
 * start page, the SelectedPage setter clamps and redraws, and the previous/next handlers wrap
 * around and report the new page through OnPageSelected.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class Pager : MonoBehaviour
{
    public Transform pageDots;

    public Sprite selectedDot;
    public Sprite unselectedDot;

    public int SelectedPage
    {
        get
        {
            return _selectedPage;
        }
        set
        {
            // Clamps into 0.._numPages-1, so 7 with 5 pages becomes 4; setting this never raises
            // OnPageSelected.
            _selectedPage = Mathf.Clamp(value, 0, _numPages - 1);
            UpdateDots();
        }
    }
    int _selectedPage = 0;
    int _numPages = 0;

    public Action<int> OnPageSelected;

    public void SetPages(int numPages, int selected)
    {
        _numPages = numPages;
        // With one page or none the whole pager is hidden and the selection is left as it was.
        if (_numPages <= 1)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
        for (int i = 0; i < pageDots.childCount; ++i)
            pageDots.GetChild(i).gameObject.SetActive(i < _numPages);

        SelectedPage = selected;
    }

    void UpdateDots()
    {
        for (int i = 0; i < _numPages; ++i)
        {
            // Expects pageDots to have at least _numPages children, each carrying an Image.
            var dot = pageDots.GetChild(i);
            dot.GetComponent<Image>().sprite = i == _selectedPage ? selectedDot : unselectedDot;
        }
    }

    public void OnPreviousPage()
    {
        AudioManager.PlayAudio("ui_page_turn", gameObject);

        _selectedPage--;
        if (_selectedPage < 0)
            _selectedPage = _numPages - 1;

        UpdateDots();
        OnPageSelected?.Invoke(_selectedPage);
    }

    public void OnNextPage()
    {
        AudioManager.PlayAudio("ui_page_turn", gameObject);

        _selectedPage++;
        if (_selectedPage >= _numPages)
            _selectedPage = 0;

        UpdateDots();
        OnPageSelected?.Invoke(_selectedPage);
    }
}
