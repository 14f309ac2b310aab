/*
 * List separator row: shows a title and remembers a sibling index that SetIndex reapplies to its
 * transform.
 */
using TMPro;
using UnityEngine;

public class LedgerWorkerListSeparator : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public int index = 0;

    public void Initialize(string text, int index_)
    {
        titleText.SetText(text);
        this.index = index_;
    }

    public void SetIndex()
    {
        this.transform.SetSiblingIndex(index);
    }
}
