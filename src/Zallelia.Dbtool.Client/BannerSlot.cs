/*
 * Shows a banner by activating the slot and fading its image in over FadeTime; Hide fades the
 * image out and deactivates the object only once that fade completes, through Disable.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Zallelia.Dbtool.Client
{
    //A place on screen where a banner is shown
    public class BannerSlot : MonoBehaviour
    {
        public Image image;
        public Banner banner;

        public float FadeTime { get; set; }
        public BannerApiWrapper Wrapper { get; set; }

        public void SetImage(Sprite sprite)
        {
            image.sprite = sprite;
            gameObject.SetActive(true);
            image.DOFade(1f, FadeTime);
        }

        public void Hide()
        {
            image.DOFade(0f, FadeTime).OnComplete(Disable);
        }

        public void Disable()
        {
            gameObject.SetActive(false);
        }
    }
}
