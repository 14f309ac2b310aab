/*
 * Every frame, copies the banner image's alpha onto the Image on this same object, so the border
 * fades with the banner.
 */
using UnityEngine;
using UnityEngine.UI;

public class BannerBorder : MonoBehaviour
{
    public Image bannerImage;
    
    private Image _border;

    private void Awake()
    {
        _border = GetComponent<Image>();
    }

    private void Update()
    {
        // Only alpha is copied; the border keeps its own RGB.
        var tmpColor = _border.color;
        tmpColor.a = bannerImage.color.a;
        _border.color = tmpColor;
    }
}
