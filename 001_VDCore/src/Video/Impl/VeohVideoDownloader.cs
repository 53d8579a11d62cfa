/*
 * Resolves Veoh watch pages through Veoh's REST video details service. ResolveVideoURL finds the
 * video id either in a #watch= fragment of the URL or in the page script, then fetches the details
 * XML over HTTP. When that first attempt throws, it retries once with the id from the item-id meta
 * tag. ParseVideoInfo reads the video element and collects up to two preview-hash paths as
 * mirrors, the higher-quality one first, mapping the first mirror as the download location. The
 * three-argument override calls the four-argument one and discards the mirrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using NLog;
using WPFLocalization;

namespace VD.Core.Video.Impl {
    public class VeohVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SiteName = "Veoh";

        // http://www.veoh.com/browse/videos/category/music/watch/v18276860bweJc9Y
        public const string URL_PATTERN = @"(?:[Vv][Ee][Oo][Hh]\.[Cc][Oo][Mm]/.*watch/.*)";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData,
            out String videoTitle) {
            logger.Trace("ResolveVideoURL");
            return this.ResolveVideoURL(url, pageData, out videoTitle, out _);
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData,
            out String videoTitle, out ResourceLocation[] mirrors) {
            logger.Trace("ResolveVideoURL");
            string videoId = string.Empty;
            string unique_url = @"(?:[Vv][Ee][Oo][Hh]\.[Cc][Oo][Mm]/.+\#watch=.+)";
            // For example, veoh.com/browse#watch=v123 keeps #watch=v123 after Remove, and the
            // replacement leaves v123; the page data is not consulted in this branch.
            if (Regex.IsMatch(url, unique_url)) {
                int index = url.IndexOf("#watch=");
                url = url.Remove(0, index);
                videoId = url.Replace("#watch=", string.Empty);
            }
            else {
                //find the video Id
                videoId = TextUtil.JustAfter(pageData, "\"videoId\":\"", "\",");
            }

            string infoUrl = @"http://www.veoh.com/rest/video/" + videoId + "/details";
            VideoInfo info;
            // Any exception from the first lookup, whether network or parsing, triggers a single
            // retry with the item-id meta value; a failure in that retry propagates to the caller.
            try {
                info = ParseVideoInfo(new ResourceLocation(infoUrl));
            }
            catch {
                videoId = TextUtil.JustAfter(pageData, "<meta name=\"item-id\" content=\"", "\"");
                info = ParseVideoInfo(new ResourceLocation(@"http://www.veoh.com/rest/video/" +
                    videoId + "/details"));
            }

            videoTitle = info.Titile;
            mirrors = info.Mirrors;
            return info.MappedURL;
        }

        #region VideoInfoAnalyzer Members

        public VideoInfo ParseVideoInfo(string infoContent) {
            logger.Trace("ParseVideoInfo");
            // Veoh video info is in XML format.
            VideoInfo info = new VideoInfo();
            XElement xinfo;
            // DTDs are ignored and no resolver is set, so the document is read without fetching
            // external entities.
            XmlReaderSettings readerSettings = new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(infoContent), readerSettings)) {
                xinfo = XElement.Load(reader);
            }
            XElement xInfoParsed = XElement.Parse(xinfo.ToString());

            IList<ResourceLocation> mappedURLList = new List<ResourceLocation>();

            // We have to throw an exception if the info is not in XML file or any XML element was not found.
            XElement xVideo = xInfoParsed.Element("video");

            // For some cases info come into this form
            // <videoList><video information><listItems><video list></listItems></videoList>
            if (xVideo == null && xInfoParsed.Element("videoList") != null) {
                xVideo = xInfoParsed.Element("videoList").Element("video");
            }

            // Neither a root video element nor one under videoList was found, so a localized
            // message is raised instead of returning empty info.
            if (xVideo == null) {
                throw new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));
            }

            // A missing attribute makes Attribute return null and .Value throw, and the empty
            // catch then just skips that mirror. The high path is added first with quality 10, the
            // low one second with 5.
            try {
                string previwHashUrl = xVideo.Attribute("fullPreviewHashPath").Value;
                if (!string.IsNullOrEmpty(previwHashUrl)) {
                    mappedURLList.Add(new ResourceLocation(previwHashUrl, /* streamQuality */ 10));
                }
            }
            catch {
            }
            try {
                string lowPreviewHashUrl = xVideo.Attribute("fullPreviewHashLowPath").Value;
                if (!string.IsNullOrEmpty(lowPreviewHashUrl)) {
                    mappedURLList.Add(new ResourceLocation(lowPreviewHashUrl, 5));
                }
            }
            catch {
            }

            // Unlike the hash paths, a missing title attribute is not caught and ends parsing with
            // an exception.
            info.Titile = xVideo.Attribute("title").Value;
            info.Mirrors = mappedURLList.ToArray();
            // With no hash paths, Mirrors is an empty array and MappedURL stays unset.
            if (info.Mirrors.Length > 0) {
                info.MappedURL = info.Mirrors[0];
            }

            return info;
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL) {
            logger.Trace("ParseVideoInfo");
            // The body is decoded as UTF-8 whatever the response headers say, then handed to the
            // string overload for XML parsing.
            WebRequest wreq = WebRequest.Create(infoURL.URL);

            using (WebResponse wres = wreq.GetResponse())
            using (System.IO.StreamReader streamRdr = new System.IO.StreamReader(wres.GetResponseStream(), Encoding.UTF8)) {
                return ParseVideoInfo(streamRdr.ReadToEnd());
            }
        }

        #endregion

        protected override string GetTitle(string pageData) {
            logger.Trace("GetTitle");
            return TextUtil.JustAfter(pageData, "<meta name=\"title\" content=\"", "\"");
        }

        public static ResourceLocation MainPageOfServer {
            get {
                return new ResourceLocation("http://veoh.com/");
            }
        }
    }
}
