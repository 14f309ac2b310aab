/*
 * Two header buttons choose a list sorting: a click flips its own button's direction or switches
 * to that key, the arrow images show the current sorting, and OnSortingChanged reports each click.
 * Setting Sorting from code redraws the arrows without raising the event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SortButtons : MonoBehaviour
{
    public Button nameButton;
    public Button dateButton;
    public Image nameArrow;
    public Image dateArrow;

    public Action<SortOptions> OnSortingChanged;

    public SortOptions Sorting
    {
        get
        {
            return _sorting;
        }
        set
        {
            _sorting = value;
            UpdateArrows();
        }
    }

    SortOptions _sorting = SortOptions.NameAscending;

    void Start()
    {
        nameButton.onClick.AddListener(OnNameClicked);
        dateButton.onClick.AddListener(OnDateClicked);
        UpdateArrows();
    }

    public void EnableButtons(bool enableName, bool enableDate)
    {
        nameButton.gameObject.SetActive(enableName);
        dateButton.gameObject.SetActive(enableDate);
    }

    void OnNameClicked()
    {
        // From any other sorting, date ones included, a name click gives NameAscending; only a
        // click while already NameAscending gives NameDescending.
        SetSorting(_sorting == SortOptions.NameAscending ? SortOptions.NameDescending : SortOptions.NameAscending);
    }

    void OnDateClicked()
    {
        // Date starts the other way round: the first click gives DateDescending and a second one
        // DateAscending.
        SetSorting(_sorting == SortOptions.DateDescending ? SortOptions.DateAscending : SortOptions.DateDescending);
    }

    void SetSorting(SortOptions sorting)
    {
        Sorting = sorting;
        OnSortingChanged?.Invoke(_sorting);
    }

    void UpdateArrows()
    {
        UpdateArrow(nameArrow, _sorting == SortOptions.NameAscending, _sorting == SortOptions.NameDescending);
        UpdateArrow(dateArrow, _sorting == SortOptions.DateAscending, _sorting == SortOptions.DateDescending);
    }

    static void UpdateArrow(Image arrow, bool ascending, bool descending)
    {
        if (arrow == null)
            return;

        arrow.enabled = ascending || descending;
        // Descending turns the same arrow upside down with a y scale of -1.
        arrow.transform.localScale = new Vector3(1f, descending ? -1f : 1f, 1f);
    }
}
