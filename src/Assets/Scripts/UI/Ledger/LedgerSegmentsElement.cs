/*
 * Drives one row of the segments list. It shows the category icon and prestige badge, gives the
 * row the odd or even background so rows alternate, and passes the data and the localized category
 * name to its status cell. Clear and Toggle(false) hide the images and unhook the status cell, so
 * the element can be reused when there are fewer categories than rows.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LedgerSegmentsElement : MonoBehaviour
{
    private LedgerSegmentsPanel owner;

    public Image segmentType;
    public Image segmentPrestige;
    public List<Image> backgrounds = new List<Image>();
    public LedgerSegmentsStatus status;
    public Sprite backgroundOdd;
    public Sprite backgroundEven;

    public void Initialize(LedgerSegmentsPanel owner_, LedgerSegmentsData data, bool odd)
    {
        owner = owner_;
        segmentType.sprite = data.icon;
        segmentPrestige.sprite = data.prestige;
        // The category name is looked up under the "PotionCategory/" key plus the enum name.
        status.Initialize(owner, data, Localize.GetText("PotionCategory/" + data.category.ToString()));

        for (int i = 0; i < backgrounds.Count; i++)
        {
            backgrounds[i].sprite = odd ? backgroundOdd : backgroundEven;
        }

        Toggle(true);
    }

    public void Clear()
    {
        owner = null;
        segmentType.sprite = null;
        segmentPrestige.sprite = null;
        status.Clear();

        Toggle(false);
    }

    /// <summary>
    /// Only the icon, badge and background objects are shown or hidden; the status cell is left
    /// active.
    /// </summary>
    public void Toggle(bool show)
    {
        segmentType.gameObject.SetActive(show);
        segmentPrestige.gameObject.SetActive(show);
        for (int i = 0; i < backgrounds.Count; i++)
        {
            backgrounds[i].gameObject.SetActive(show);
        }
    }
}
