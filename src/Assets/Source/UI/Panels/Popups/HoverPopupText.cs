/*
 * Places a popup with a title and content at a given position, showing the localized
 * "Ledger/Nothing" text when the content is an empty string. Hide destroys the object, so each
 * popup instance is shown only once.
 */
using TMPro;
using UnityEngine;

public class HoverPopupText : MonoBehaviour
{
    public RectTransform rectTransform;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI contentText;

    public void Show(Vector3 position, string title, string content)
    {
        rectTransform.position = position;
        titleText.SetText(title);
        if (content != "")
        {
            contentText.SetText(content);
        }
        else
        {
            contentText.SetText(Localize.GetText("Ledger/Nothing"));
        }
    }

    public void Hide()
    {
        Destroy(gameObject);
    }
}
