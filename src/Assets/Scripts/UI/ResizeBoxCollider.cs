/*
 * Each frame, resizes the BoxCollider2D to its RectTransform when the sizes differ, with offset
 * set to size times normalizedOffset.
 */
using UnityEngine;

public class ResizeBoxCollider : MonoBehaviour
{
    public Vector2 normalizedOffset;

    private RectTransform _rt;
    private BoxCollider2D _collider;

    private void Awake()
    {
        _rt = (RectTransform)transform;
        _collider = GetComponent<BoxCollider2D>();
    }

    private void Update()
    {
        Vector2 rectSize = UIHelpers.GetRectTransformSize(_rt);
        if (rectSize != _collider.size)
        {
            // Example: a size of (200, 100) with normalizedOffset (0.5, −0.5) gives an offset of
            // (100, −50).
            _collider.offset = rectSize * this.normalizedOffset;
            _collider.size = rectSize;
        }
    }
}
