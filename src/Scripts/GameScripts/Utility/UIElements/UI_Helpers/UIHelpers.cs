/*
 * Measures RectTransforms in reference-resolution units and places tooltips inside a canvas.
 * GetRectTransformSize projects a rect's corners to screen space and rescales them. The UI and
 * world tooltip entry points each reduce their target to a screen anchor.
 * CalculateScreenTooltipPosition maps that anchor into canvas units and clamps it, using the
 * popup's measured size, so the popup stays inside with padding.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

public static class UIHelpers
{
    public static Vector2 GetRectTransformSize(RectTransform rt)
    {
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0 and 2
        // are opposite corners.
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);

        // Falls back to a Canvas below the root when the root itself has none.
        Canvas canvas = rt.root.GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = rt.root.GetComponentInChildren<Canvas>();
        }

        Vector3 rtmin;
        Vector3 rtmax;

        // Camera-space canvases project through their own camera; other modes use a null camera.
        if (canvas.renderMode == RenderMode.ScreenSpaceCamera)
        {
            rtmin = canvas.worldCamera.WorldToScreenPoint(corners[0]);
            rtmax = canvas.worldCamera.WorldToScreenPoint(corners[2]);
        }
        else
        {
            rtmin = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            rtmax = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
        }

        Vector2 ReferenceResolution = UIManager.ReferenceResolution;
        float height = ReferenceResolution.y * Camera.main.aspect;
        // Width scales by reference height times aspect, height by reference height. Reference
        // height 1080 on a 16:9 camera gives a width scale of 1920, so a rect spanning half the
        // screen width measures 960.
        float width = (((rtmax.x / Screen.width) * height) - ((rtmin.x / Screen.width) * height));
        float heightClaw = (((rtmax.y / Screen.height) * ReferenceResolution.y) - ((rtmin.y / Screen.height) * ReferenceResolution.y));
        return new Vector2(width, heightClaw);
    }

    public static Vector2 TransformOffsetPoint(RectTransform src, Vector2 normalizedOffset, RectTransform dst)
    {
        Vector3[] corners = new Vector3[4];
        src.GetWorldCorners(corners);

        // Interpolates from the bottom-left to the top-right corner, where (0,0) is bottom-left
        // and (0.5,0.5) the centre, then expresses that world point in dst's local space.
        Vector3 point = corners[0] + new Vector3((corners[2] - corners[0]).x * normalizedOffset.x, (corners[2] - corners[0]).y * normalizedOffset.y);
        return dst.InverseTransformPoint(point);
    }

    public static Vector2 ScreenPointToReference(Vector2 point)
    {
        Vector2 ReferenceResolution = UIManager.ReferenceResolution;
        float height = ReferenceResolution.y * Camera.main.aspect;
        // Same screen-to-reference mapping as GetRectTransformSize, applied to a single point.
        return new Vector2((point.x / Screen.width) * height, (point.y / Screen.height) * ReferenceResolution.y);
    }


    public static Vector2 CalculateTooltipPosition(RectTransform parentRT, RectTransform popupRT, bool smart = false)
    {
        Canvas canvas = parentRT.root.GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = parentRT.root.GetComponentInChildren<Canvas>();
        }

        RectTransform canvasRT = (RectTransform)canvas.transform;

        Vector3[] corners = new Vector3[4];
        parentRT.GetWorldCorners(corners);
        // Midpoint of the right edge, between the top-right and bottom-right corners.
        Vector3 worldCenter = (corners[2] + corners[3]) / 2f;

        Vector2 screenAnchor = RectTransformUtility.WorldToScreenPoint(null, worldCenter);
        float spacing = 0.0f;

        if (smart)
        {
            // In smart mode, a parent on the right half of the screen gets the popup on its left,
            // pivoted at its right edge with an 8-unit gap. Otherwise the popup goes on the
            // parent's right.
            if (screenAnchor.x > (float)Screen.width / 2f)
            {
                popupRT.pivot = new Vector2(1, 0.5f);
                screenAnchor = (corners[0] + corners[1]) / 2f;
                spacing = -8f;
            }
            else
            {
                popupRT.pivot = new Vector2(0, 0.5f);
                screenAnchor = (corners[2] + corners[3]) / 2f;
                spacing = 8f;
            }
        }

        return CalculateScreenTooltipPosition(screenAnchor, popupRT, canvasRT, spacing);
    }

    public static Vector2 CalculateWorldTooltipPosition(Vector3 anchor, RectTransform popupRT)
    {
        RectTransform canvasRT = (RectTransform)GameManager.UIManager.popupCanvas;
        Vector2 screenAnchor = RectTransformUtility.WorldToScreenPoint(Camera.main, anchor);

        return CalculateScreenTooltipPosition(screenAnchor, popupRT, canvasRT, 0);
    }

    public static Vector2 CalculateScreenTooltipPosition(Vector2 screenAnchor, RectTransform popupRT, RectTransform canvasRT, float spacing = 0f)
    {
        // Maps the screen anchor proportionally into canvas units: x 960 on a 1920-wide screen
        // with a 1600-wide canvas gives 800, plus spacing.
        Vector2 localAnchor = new Vector2((screenAnchor.x / Screen.width) * canvasRT.rect.width + spacing, (screenAnchor.y / Screen.height) * canvasRT.rect.height);
        Vector2 sizeDelta = GetRectTransformSize(popupRT);

        // The limits keep the whole popup inside the canvas for its pivot. A 200-wide popup with
        // pivot 0.5 in a 1600 canvas may sit from x 100 to 1500, narrowed by padding to 108 to
        // 1492.
        float limitX = sizeDelta.x * popupRT.pivot.x;
        float limitXMax = canvasRT.rect.width - (sizeDelta.x * (1 - popupRT.pivot.x));

        float limitY = sizeDelta.y * popupRT.pivot.y;
        float limitYMax = canvasRT.rect.height - (sizeDelta.y * (1 - popupRT.pivot.y));

        float screenPadding = 8f;

        localAnchor.x = Mathf.Clamp(localAnchor.x, limitX + screenPadding, limitXMax - screenPadding);
        localAnchor.y = Mathf.Clamp(localAnchor.y, limitY + screenPadding, limitYMax - screenPadding);

        return localAnchor;
    }
}
