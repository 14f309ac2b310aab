using UnityEngine;

// Keeps its RectTransform within maxSize; an axis of 0 is not limited.
public class RectSizeLimiter : MonoBehaviour
{
    public Vector2 maxSize;

    private void LateUpdate()
    {
        var rectTransform = (RectTransform)transform;
        var size = rectTransform.sizeDelta;
        if (maxSize.x > 0f && size.x > maxSize.x)
        {
            size.x = maxSize.x;
        }
        if (maxSize.y > 0f && size.y > maxSize.y)
        {
            size.y = maxSize.y;
        }
        rectTransform.sizeDelta = size;
    }
}
