/*
 * Drives a row of banner slots from a MonoBehaviour. Start adds a BannerApiWrapper to the same
 * GameObject, gives every slot the fade time and that wrapper, finds the config for the current
 * platform, and starts the wrapper with the game id, both intervals and the slot count. Update
 * then tells the wrapper about screen size changes and, when TryUpdateBanners reports new data,
 * loads images only into slots whose image path changed. Disable hides or disables all slots and
 * stops updates. Update reads the wrapper that Start creates, so Start must run first.
 */
using System;
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
    public class CustomBannerSystem : MonoBehaviour
    {
        /// <summary>
        /// Logged in Start so the running banner system version shows up in the log.
        /// </summary>
        public const string Version = "1.1";

        //The time in seconds the system waits before checking for new banners
        public float updateInterval;
        //The time in seconds the system waits before rechecking banners, when the previous update was unsuccessful
        public float retryInterval;
        /// <summary>
        /// Makes UpdateBannerLayout place slots from the left edge or from the right edge.
        /// </summary>
        public Alignment alignment;
        /// <summary>
        /// Copied into every slot only in Start, so a change to this field after Start does not
        /// reach the slots.
        /// </summary>
        public float fadeTime;

        /// <summary>
        /// Also copied to BannerApi.Logging in Start, so it turns that API's logging on or off as
        /// well as this class's messages.
        /// </summary>
        public bool logging = true;
        
        /// <summary>
        /// GetPlatformConfig searches these in order, and the first entry with a matching platform
        /// wins.
        /// </summary>
        public PlatformConfig[] platformConfigs;
        
        //The BannerSlots, where banners should be shown
        public BannerSlot[] bannerSlots;

        private BannerApiWrapper wrapper;
        /// <summary>
        /// Last screen size sent to the wrapper; Update compares it with Screen each frame to spot
        /// a resize.
        /// </summary>
        private Resolution screenResolution;
    
        // Start is called before the first frame update
        public void Start()
        {
            Debug.Log (string.Format("Starting CAPT version: {0}", Version));
            
            wrapper = gameObject.AddComponent<BannerApiWrapper>();
            BannerApi.Logging = logging;
            if (logging)
            {
                Debug.Log (string.Format("Configuration: Retry: {0}, FadeTime: {1}, Update: {2}", retryInterval, fadeTime, updateInterval));
            }
            
            //Getting and setting some needed values from the Inspector
            for (var i = 0; i < bannerSlots.Length; i++)
            {
                // Each slot gets the fade time and the shared wrapper here, before any banner is
                // placed in Update.
                var slot = bannerSlots[i];
                slot.FadeTime = fadeTime;
                slot.Wrapper = wrapper;
            }

            // GetCurrentPlatform returns Web, so the config lookup below uses Web.
            var platform = GetCurrentPlatform();
            //Check if platform failed
            if (platform == BannerApiWrapper.Platforms.Unknown)
            {
                Debug.Log ("Configuration is Unknown! Destroying Object");
                // Destroy(this) removes only this component; the wrapper added above stays on the
                // GameObject.
                Destroy(this);
                return;
            }
            
            //Get platform config
            var config = GetPlatformConfig(platform);
            // Null means platformConfigs has no entry for this platform, so the component removes
            // itself as above.
            if (config == null)
            {
                Debug.Log ("Configuration is null! Destroying Object");
                Destroy(this);
                return;
            }
            
            //Restricting values only usable by BannerApiWrapper
            wrapper.GameID = config.gameId;
            wrapper.UpdateInterval = updateInterval;
            wrapper.RetryInterval = retryInterval;

            // Init receives bannerSlots.Length, the same slot count that also caps how many
            // banners Update places.
            wrapper.Init(platform, bannerSlots.Length);

            // The starting screen size is cached and sent once, so Update only reports later
            // changes.
            screenResolution = GetCurrentResolution();
            wrapper.ResolutionChanged(screenResolution);
        }

        // Update is called once per frame
        public void Update()
        {
            // Returns early on every frame while the wrapper reports an Unknown platform, and logs
            // each time when logging is on.
            if (wrapper.Platform == BannerApiWrapper.Platforms.Unknown)
            {
                if (logging)
                {
                    Debug.Log("Unknown configuration. Cannot update Banners.");
                }
                return;
            }
        
            // A resize is detected from width and height alone; the cache is then rebuilt from
            // Screen and sent to the wrapper.
            if (Screen.width != screenResolution.width || Screen.height != screenResolution.height)
            {
                screenResolution = GetCurrentResolution();
                wrapper.ResolutionChanged(screenResolution);
            }

            // When this returns false, no slot is touched on this frame.
            var wasUpdated = wrapper.TryUpdateBanners(out var newBanners);
            //do not configure banners if Banners were not updated
            if (!wasUpdated)
            {
                return;
            }

            if (logging)
            {
                Debug.Log (string.Format("Configuring new Banners. Count: {0}; New Banners: {1}", wrapper.BannerCount, newBanners.Length)); 
            }

            //Setting BannerSlots
            for (var i = 0; (i < wrapper.BannerCount) && (i < bannerSlots.Length); i++)
            {
                // The loop stops at the smaller of BannerCount and the slot count, reading
                // newBanners[i] for each index, so newBanners must hold at least that many
                // entries; for example BannerCount 3 with 2 slots fills slots 0 and 1.
                var newBanner = newBanners[i];
                var slot = bannerSlots[i];
                //Check if banner has changed -> update banner slot
                if (slot.banner == null || slot.banner.ImagePath != newBanner.ImagePath)
                {
                    // A slot is refreshed only when it is empty or its image path differs; a
                    // matching path keeps the current image and skips SetStatisticView.
                    slot.banner = newBanner;
                    //Fetch image from webpath
                    if (logging)
                    {
                        Debug.Log(string.Format("Setting Image for Banner Slot Index: {0}; Path: {1}", i, newBanner.ImagePath));
                    }
                    slot.SetImage(wrapper.GetImage(newBanner.ImagePath));

                    wrapper.SetStatisticView(newBanner);
                }
                else
                {
                    if (logging)
                    {
                        Debug.Log(string.Format("Banner with Index: {0} was already filled with Image: {1}", i, newBanner.ImagePath));
                    }
                }
            }
        }

        public void Disable(bool fadeOut)
        {
            // Handles every slot, not only those showing banners: fadeOut chooses Hide, otherwise
            // Disable.
            for(var i = 0;  i < bannerSlots.Length; i++)
            {
                if (fadeOut)
                {
                    bannerSlots[i].Hide();
                }
                else
                {
                    bannerSlots[i].Disable();
                }
            }
            // Clearing enabled stops Unity from calling Update, so no further banner updates run
            // until the component is enabled again.
            enabled = false;
        }

        //Updates the size and position of the banner layout
        private void UpdateBannerLayout()
        {
            // Lays out BannerCount slots side by side with 10-unit gaps, total width being width *
            // count + (count - 1) * 10. Example: width 200 and 3 banners give 620; Left places
            // slots at x 100, 310, 520, while Right starts at 620 - 100 = 520 and steps down to
            // 310 and 100.
            var width = wrapper.BannerResolution.width;
            var height = wrapper.BannerResolution.height;
        
            var xSize = width * wrapper.BannerCount;
            xSize += (wrapper.BannerCount > 0 ? wrapper.BannerCount - 1 : 0) * 10;
        
            // The container is the parent of slot 0, so at least one slot must exist; without a
            // RectTransform the layout is left unchanged.
            var rectTransform = bannerSlots[0].transform.parent.GetComponent<RectTransform>();
        
            if (rectTransform == null)
            {
                return;
            }
        
            rectTransform.sizeDelta = new Vector2(xSize , height);
        
            var x = width / 2f;
            var y = height / 2f;
        
            //Start-Offset
            var xAcc = alignment == Alignment.Right ? xSize - x : x;
        
            // Indexes bannerSlots by BannerCount, so BannerCount must not exceed the number of
            // slots.
            for (var i = 0; i < wrapper.BannerCount; i++)
            {
                var rt = bannerSlots[i].gameObject.GetComponent<RectTransform>();
        
                rt.anchoredPosition = new Vector2(xAcc, y);
                rt.sizeDelta = new Vector2(width, height);
                
                //Update offset
                if (alignment == Alignment.Right)
                {
                    xAcc -= 10 + width;
                }
                else
                {
                    xAcc += 10 + width;
                }
            }
        }

        //Looks for a matching platformConfig and returns it
        private PlatformConfig GetPlatformConfig(BannerApiWrapper.Platforms platform)
        {
            // Linear scan that returns null when nothing matches, which makes Start destroy this
            // component.
            for (var i = 0; i < platformConfigs.Length; i++)
            {
                var config = platformConfigs[i];
                if (config.platform == platform)
                {
                    return config;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a Resolution from the screen width and height alone; other fields keep their
        /// defaults, and Update compares only width and height.
        /// </summary>
        public Resolution GetCurrentResolution()
        {
            return new Resolution()
            {
                height = Screen.height,
                width = Screen.width
            };
        }
    
        /// <summary>
        /// Returns Web on every call; no platform detection happens here.
        /// </summary>
        private static BannerApiWrapper.Platforms GetCurrentPlatform()
        {
            return BannerApiWrapper.Platforms.Web;
        }

        /// <summary>
        /// Serializable so Unity can store it as an element of platformConfigs and show it in the
        /// Inspector.
        /// </summary>
        [Serializable]
        public class PlatformConfig {
            public BannerApiWrapper.Platforms platform;
            public string gameId;
        }

        public enum Alignment {Left, Right}
    }
}
