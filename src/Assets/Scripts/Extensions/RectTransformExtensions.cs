using UnityEngine;

public static class RectTransformExtensions
{
    // Anchors and pivots the panel on one of the nine screen positions. A positive offset moves it towards the
    // center of the screen; on the middle row Y and on the center column X move it up and right as given.
    public static void SetPosition(this RectTransform rt, RectTransformPositions position, Vector2 offset = default)
    {
        int index = (int)position;
        int column = index % 3;
        int row = index / 3;

        Vector2 anchor = new Vector2(column * 0.5f, 1f - row * 0.5f);
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.pivot = anchor;

        float x = column == 2 ? -offset.x : offset.x;
        float y = row == 0 ? -offset.y : offset.y;
        rt.anchoredPosition = new Vector2(x, y);
    }
}
