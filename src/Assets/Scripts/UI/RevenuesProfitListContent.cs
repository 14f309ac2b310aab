/*
 * Holds one line of the sales popup list: its text and whether it is drawn as a group title.
 */
using UnityEngine;

public class RevenuesProfitListContent
{
    public string text;
    public bool isTitle;

    public RevenuesProfitListContent (string text_)
    {
        text = text_;
        isTitle = false;
    }

    public RevenuesProfitListContent(string text_, bool isTitle_)
    {
        text = text_;
        isTitle = isTitle_;
    }
}
