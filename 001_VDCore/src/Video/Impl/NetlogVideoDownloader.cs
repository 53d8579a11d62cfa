/*
 * Turns a Netlog video page into a direct FLV location without contacting the server again. The
 * page's image_src thumbnail link is rewritten into the video file address, and the title comes
 * from the page title with the site prefix removed.
 */
using System;
using NLog;

namespace VD.Core.Video.Impl {
    public class NetlogVideoDownloader : BaseVideoDownloader {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SiteName = "NetLog";
        // http://www.netlog.com/go/explore/videos/videoid=308983256/word= Men who
        public const string URL_PATTERN =
            @"(http://)?([a-z0-9]*\.)*netlog\.com/go/explore/videos/videoid=[a-z\-0-9]*";
        private const string TITLE_PREFIX = "/ NetLog ";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData,
            out String videoTitle) {
            logger.Trace("ResolveVideoURL");

            String lLink;
            videoTitle = GetTitle(pageData);
            // For example, a thumbnail at .../tt/abc.jpg maps to .../oo/abc.flv; each replacement
            // applies to every occurrence in the link.
            lLink = TextUtil.JustAfter(pageData, "<link rel=\"image_src\" href=\"", "\"");

            // tt=tumbnail oo=flv file
            return new ResourceLocation(lLink.Replace("/tt/", "/oo/").Replace(".jpg", ".flv"));
        }

        protected override string GetTitle(string pageData) {
            logger.Trace("GetTitle");
            string result = TextUtil.JustAfter(pageData, "<title>", "</title>");
            // Titles without the prefix are returned whole; with it, only the text after the
            // prefix is kept.
            if (result.Contains(TITLE_PREFIX)) {
                result = TextUtil.JustAfter(result, TITLE_PREFIX);
            }
            return result;
        }

        public static ResourceLocation MainPageOfServer {
            get {
                return new ResourceLocation("http://netlog.com");
            }
        }
    }
}
