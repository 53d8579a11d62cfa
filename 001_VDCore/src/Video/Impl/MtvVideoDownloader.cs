/*
 * Turns an MTV video page into RTMP stream locations. The page's video_src link is requested, and
 * its final response URI yields a config URL. That config names a media document whose rendition
 * entries become RTMP locations. The highest-bitrate rendition narrower than 640 pixels is
 * returned as the main location and all others as mirrors. Failures other than TelmeLinException
 * are wrapped in a localized TelmeLinException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;
using VD.Core.Protocols;
using WPFLocalization;

namespace VD.Core.Video.Impl
{
    using NLog;

    public class MtvVideoDownloader : BaseVideoDownloader
    {
        public const string SiteName = "MTV";

        /// <summary>
        /// Two alternatives: an "id=" or "vid=" query value captured as "id", or a numeric path
        /// segment followed by a slash captured as "id2", as in "mtv.com/videos/some-show/12345/".
        /// </summary>
        public const string URL_PATTERN = @"\A((http://)?([\w]*.)?mtv\.com\/videos/([a-z0-9\-_\%]*/)*([\?\&]v?id=)(?<id>[0-9]*))|((http://)?([\w]*.)?mtv\.com\/videos/([a-z0-9\-_\%]*/)*(?<id2>[0-9]*)/)";

		private const string URL_INFO_TEMPLATE = "http://media.mtvnservices.com/player/config.jhtml?uri=mgid:uma:video:mtv.com:{0}&group={1}&type=error&ref=None";

        private const string RENDITION_PATTERN = @"<rendition(?<params>[^>]*)>(?<content>.*?)</rendition>";

        private const string VIDEO_SRC_PATTERN = @"<link\s*rel=""video_src""\s*href=""(?<url>[^""]*)""\s*/>";

        private const string TITLE_PATTERN = @"<meta\s*name=""mtvn_title""\s*content=""(?<title>[^""]*)""\s*/>";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");
            ResourceLocation[] mirrors;
            // Same lookup as the overload below; the mirror list is discarded.
            return ResolveVideoURL(url, pageData, out videoTitle,out mirrors);
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle, out ResourceLocation[] mirrors)
        {
            logger.Trace("ResolveVideoURL");

            // The title is read before the try block, so its errors are not wrapped in
            // TelmeLinException.
            videoTitle = GetTitle(pageData);

            try
            {

                // A page without the video_src link gives an empty string here, and the request
                // below then fails and is wrapped by the general catch.
                string videoSRC = Regex.Match(pageData, VIDEO_SRC_PATTERN).Groups["url"].Value;

                HttpProtocolProvider provider = new HttpProtocolProvider();

                WebRequest request = provider.CreateRequest(new ResourceLocation(videoSRC), 0, 0);
                WebResponse response = request.GetResponse();

                // Only the URI the response came from is needed, so the response is closed right
                // after reading it.
                Uri responseURL = response.ResponseUri;
                response.Close();

                // The whole URI is lowercased before the config_url value is extracted, which also
                // lowercases the value itself.
                string configUrl = TextUtil.JustAfter(responseURL.AbsoluteUri.ToLower(), "config_url=", "&");

                // Restores "None" and "AS3" after decoding, because lowercasing the URI above
                // changed their case.
                return ParseVideoInfo(url, HttpUtility.UrlDecode(configUrl).Replace("none","None").Replace("as3","AS3"), out mirrors, responseURL.AbsoluteUri);

            }
            catch (TelmeLinException e)
            {
                // Errors that are already localized, such as InvalidVideoRegion, are rethrown
                // instead of being wrapped again.
                logger.DebugException("UnableToObtainInitialInfo", e);
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure, including an int.Parse error while reading renditions,
                // becomes a localized TelmeLinException.
                logger.DebugException("UnableToObtainInitialInfo", e);
                throw new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"), e);
            }
        }

        private ResourceLocation ParseVideoInfo(string url, string infoURL, out ResourceLocation[] resMirrors, string swfPlayerUrl)
        {
            logger.Trace("ParseVideoInfo");

            RtmpResourceLocation mainRtmp = null;

            HttpProtocolProvider provider = new HttpProtocolProvider();

            // The page URL is sent as the referer for the config request.
            string infoData = provider.GetData(new ResourceLocation(infoURL) { Referer = url });

            // globalURL is used as the player location for renditions 640 pixels wide and wider,
            // and for narrower ones when it is not empty.
            string globalURL = TextUtil.JustAfter(infoData, "<URL>", "</URL>");

            string contentData = TextUtil.JustAfter(infoData, "<media:content ", "/>");

            string innerInfoURL = TextUtil.JustAfter(contentData, "url=\"", "\"");

            string mediaConfig = provider.GetData(new ResourceLocation(innerInfoURL));

            // A country block is reported as InvalidVideoRegion before any renditions are read.
            if (mediaConfig.Contains("error_country_block"))
            {
                logger.Trace("InvalidVideoRegion");
                throw new TelmeLinException(LocExtension.GetString("InvalidVideoRegion"));
            }

            MatchCollection renditionMatches = Regex.Matches(mediaConfig, RENDITION_PATTERN, RegexOptions.Singleline);

            IList<RtmpResourceLocation> mirrorList = new List<RtmpResourceLocation>();

            // Starts at 0 and is compared strictly, so a rendition with bitrate 0 never becomes
            // main, and among equal bitrates the first one wins.
            int maxBitrate = 0;

            foreach (Match regexMatch in renditionMatches)
            {
                string rendition = regexMatch.Value;

                string src = TextUtil.JustAfter(rendition, "<src>", "</src>");

                // int.Parse throws when the width or bitrate attribute is missing or not numeric,
                // which aborts the whole lookup.
                int width = int.Parse(TextUtil.JustAfter(rendition, "width=\"", "\""));

                int bitrate = int.Parse(TextUtil.JustAfter(rendition, "bitrate=\"", "\""));

                // Example: widths 320 at 300, 480 at 700 and 1280 at 2000 make the 480-wide
                // rendition main, with the 320 and 1280 ones as mirrors.
                if (width < 640)
                {
                    // Only this band falls back to the page's player URL when the config has no
                    // <URL> element.
                    RtmpResourceLocation resourceLocation = new RtmpResourceLocation(src, new ResourceLocation(!string.IsNullOrEmpty(globalURL) ? globalURL : swfPlayerUrl), 1);

                    mirrorList.Add(resourceLocation);

                    if (bitrate > maxBitrate)
                    {
                        mainRtmp = resourceLocation;
                        maxBitrate = bitrate;
                    }
                }
                else if (width <= 1280)  //640 pix an higher
                {
                    mirrorList.Add(new RtmpResourceLocation(src, new ResourceLocation(globalURL), 100));
                }
                else
                {
                    mirrorList.Add(new RtmpResourceLocation(src, new ResourceLocation(globalURL), 1000));
                }
            }

            // Leaves the main location out of the mirrors. If no rendition is narrower than 640,
            // mainRtmp stays null, nothing is removed and null is returned.
            if (mirrorList.Contains(mainRtmp))
                mirrorList.Remove(mainRtmp);

            resMirrors = mirrorList.ToArray();

            return mainRtmp;
        }

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");

            string title = null;

            Match titleMatch = Regex.Match(pageData, TITLE_PATTERN);

            if (titleMatch.Success)
            {
                title = titleMatch.Groups["title"].Value;
            }

            // An empty mtvn_title meta value falls through to the <title> element, just like a
            // missing one.
            if (!string.IsNullOrEmpty(title))
            {
                return title;
            }
            else
            {
                return TextUtil.JustAfter(pageData, "<title>", "</title>");
            }
        }

        public override string DefaultVideoExtension
        {
            get { return ".flv"; }
        }

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://www.mtv.com"); }
        }

        public MtvVideoDownloader()
        {
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
