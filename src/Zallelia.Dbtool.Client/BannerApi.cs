using System.Collections.Generic;
using UnityEngine;

namespace Zallelia.Dbtool.Client
{
    //The banner service: the banners published for each game and platform
    public static class BannerApi
    {
        public static bool Logging { get; set; }

        /// <summary>
        /// Banners are kept in publish order, which is the order GetBanners returns them in.
        /// Publishing the same entry twice lists it twice.
        /// </summary>
        private static readonly List<(string gameId, BannerApiWrapper.Platforms platform, Banner banner)> published =
            new List<(string, BannerApiWrapper.Platforms, Banner)>();

        public static void Publish(string gameId, BannerApiWrapper.Platforms platform, Banner banner)
        {
            published.Add((gameId, platform, banner));
        }

        //Returns up to count banners of the game and platform that fit side by side on the screen
        public static Banner[] GetBanners(string gameId, BannerApiWrapper.Platforms platform, int count, Resolution screen)
        {
            var result = new List<Banner>();
            foreach (var entry in published)
            {
                // A count of 0 returns an empty array at once.
                if (result.Count == count)
                {
                    break;
                }
                // Each banner must fit count times across the screen. With 3 slots on a screen
                // 1920 wide, the width limit is 640.
                if (entry.gameId == gameId && entry.platform == platform && entry.banner.Width * count <= screen.width && entry.banner.Height <= screen.height)
                {
                    result.Add(entry.banner);
                }
            }
            if (Logging)
            {
                Debug.Log(string.Format("BannerApi: {0} banners for game {1} on {2}", result.Count, gameId, platform));
            }
            return result.ToArray();
        }
    }
}
