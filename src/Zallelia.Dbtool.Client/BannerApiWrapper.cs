using System.Collections.Generic;
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
    //Asks the banner service for the game's banners every UpdateInterval seconds (RetryInterval after a failed update)
    public class BannerApiWrapper : MonoBehaviour
    {
        public enum Platforms {Unknown, Web}

        public string GameID { get; set; }
        public float UpdateInterval { get; set; }
        public float RetryInterval { get; set; }
        public Platforms Platform { get; private set; } = Platforms.Unknown;
        public int BannerCount { get; private set; }

        //All banners are laid out at the size of the first one
        public Resolution BannerResolution =>
            BannerCount > 0 ? new Resolution { width = banners[0].Width, height = banners[0].Height } : new Resolution();

        private int slotCount;
        private Resolution screenResolution;
        private Banner[] banners = new Banner[0];
        private float nextUpdateTime;
        private readonly Dictionary<string, Sprite> images = new Dictionary<string, Sprite>();

        public void Init(Platforms platform, int slots)
        {
            Platform = platform;
            slotCount = slots;
            // A zero time makes the next TryUpdateBanners call ask the service at once.
            nextUpdateTime = 0f;
        }

        //Banners are served for the screen size, so a new size asks for banners again at once
        public void ResolutionChanged(Resolution resolution)
        {
            screenResolution = resolution;
            nextUpdateTime = 0f;
        }

        /// <summary>
        /// Returns false, with the current banners, before nextUpdateTime and when the service
        /// returns none. An empty answer keeps the old banners.
        /// </summary>
        public bool TryUpdateBanners(out Banner[] newBanners)
        {
            newBanners = banners;
            if (Time.time < nextUpdateTime)
            {
                return false;
            }

            // Until Init is called, slotCount is 0, so nothing is fetched and every call takes the
            // retry path.
            var fetched = BannerApi.GetBanners(GameID, Platform, slotCount, screenResolution);
            if (fetched.Length == 0)
            {
                // A failure at time 100 with a RetryInterval of 5 asks again at 105.
                nextUpdateTime = Time.time + RetryInterval;
                return false;
            }

            nextUpdateTime = Time.time + UpdateInterval;
            banners = fetched;
            BannerCount = fetched.Length;
            newBanners = fetched;
            return true;
        }

        //The banner's image; no art is fetched here, so it is a blank image of the banner's size
        public Sprite GetImage(string imagePath)
        {
            // Sprites are cached by path, so an image keeps the size of the first banners it was
            // made for, even after the banners change.
            if (!images.TryGetValue(imagePath, out var sprite))
            {
                var resolution = BannerResolution;
                var texture = new Texture2D(resolution.width, resolution.height) { name = imagePath };
                sprite = Sprite.Create(texture, new Rect(0, 0, resolution.width, resolution.height), new Vector2(0.5f, 0.5f));
                sprite.name = imagePath;
                images[imagePath] = sprite;
            }
            return sprite;
        }

        public void SetStatisticView(Banner banner)
        {
            banner.Views++;
        }
    }
}
