/*
 * Resolves a Facebook video page to its video file from the page HTML alone, with no further
 * requests. ResolveVideoURL takes the argument of the page's video_src addVariable call, keeps the
 * quoted value inside it and URL-decodes that into the location. GetTitle reads the video_title
 * heading and URL-decodes it too.
 */
using System;
using System.Web;
using NLog;

namespace VD.Core.Video.Impl {
    public class FaceBookVideoDownloader : BaseVideoDownloader {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SiteName = "FaceBook";
        // http://www.facebook.com/video/video.php?v=926901047886&ref=mf
        public const string URL_PATTERN =
            @"(?:[fF][aA][cC][eE][Bb][oO][oO][kK]\.[Cc][Oo][Mm]([/\W|\w|-]*)/[vV][iI][dD][eE][oO]/[vV][iI][dD][eE][oO].[pP][hH][pP]\?v=)(\w[\w|-]*)";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out String videoTitle) {
            logger.Trace("ResolveVideoURL");
            videoTitle = this.GetTitle(pageData);
            string linkData = TextUtil.JustAfter(pageData, "addVariable(\"video_src\", \"", "\")");
            // The inner quoted value is percent-encoded in the page, so it is decoded before it
            // becomes the location.
            string linkParam = HttpUtility.UrlDecode(TextUtil.JustAfter(linkData, "\"", "\""));

            return new ResourceLocation(linkParam);
        }

        protected override string GetTitle(string pageData) {
            logger.Trace("GetTitle");
            return HttpUtility.UrlDecode(TextUtil.JustAfter(pageData, "<h3 class=\"video_title datawrap\">", "</h3>"));
        }

        public static ResourceLocation MainPageOfServer {
            get {
                return new ResourceLocation("http://www.facebook.com");
            }
        }
    }
}
