/*
 * Resolves an ESPN clip page to a download location using two extra requests. ResolveVideoURL
 * pulls the clip id, the player type and the newskin value out of the page HTML. GetVideoUrl then
 * fetches the playlist XML and reads the high attribute of its asseturl tag, while GetMediaUrl
 * fetches the player config XML and reads its mediaUrl base. Both lookups need the player id from
 * the page, and the result is the media base and the asset path joined by a slash.
 */
using System;
using NLog;

namespace VD.Core.Video.Impl {
    public class ESPNDownloader : BaseVideoDownloader {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SiteName = "ESPN";
        public const string URL_PATTERN = @"(http://)?espn\.go\.com\/video\/clip\?id=[0-9]*";
        private const string MEDIAINFO_URL = @"http://espn.go.com/videohub/mpf/config.prodXml?player={0}&adminOver={1}&xhr=1";
        private const string VIDEOINFO_URL = @"http://sports.espn.go.com/videohub/mpf/config/player/playlist.xml?id={0}&player={1}";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out String videoTitle) {
            videoTitle = GetTitle(pageData);

            // The id is taken from the clip link inside the page HTML; the url argument itself is
            // never parsed.
            string videoID = TextUtil.JustAfter(pageData, "http://espn.go.com/video/clip?id=", "\"");
            string playerID = TextUtil.JustAfter(pageData, "playerType: '", "'");
            string adminID = TextUtil.JustAfter(pageData, "\"newskin\":\"", "\"");
            string finalUrl = GetVideoUrl(playerID, videoID);
            string finalMediaPath = GetMediaUrl(playerID, adminID);

            return new ResourceLocation(finalMediaPath + "/" + finalUrl);
        }

        protected override string GetTitle(string pageData) {
            return TextUtil.JustAfter(pageData, "<h2>", "</h2>");
        }

        private string GetVideoUrl(string playerID, string videoID) {
            string videoPart = GetData(new ResourceLocation(String.Format(VIDEOINFO_URL, videoID, playerID)));
            string asset = TextUtil.JustAfter(videoPart, "<asseturl ", ">");
            return TextUtil.JustAfter(asset, "high=\"", "\"");
        }

        /// <summary>
        /// The config URL takes the player id first and the admin value second, the reverse of the
        /// playlist URL's id-then-player order.
        /// </summary>
        private string GetMediaUrl(string playerID, string adminID) {
            string allVideoPart = GetData(new ResourceLocation(String.Format(MEDIAINFO_URL, playerID, adminID)));

            return TextUtil.JustAfter(allVideoPart, "<mediaUrl>", "</");
        }

        public static ResourceLocation MainPageOfServer {
            get {
                return new ResourceLocation("http://espn.go.com/video");
            }
        }
    }
}
