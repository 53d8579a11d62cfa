/*
 * Resolves video pages on one site by finding a video id in the page address or in the embedded
 * player parameters. It builds an RSS info address from that id and reads the media content URL
 * from the RSS items. Both ParseVideoInfo overloads pass ParseInfo an XmlReader with the same
 * settings, one reading from the info address and one from given text. The four-argument
 * ResolveVideoURL returns the main address and mirrors, preferring the RSS title over the page
 * title. The three-argument override calls it and discards the mirrors.
 */
using System;
using VD.Core.Common;
using NLog;
using System.Xml;
using System.Xml.Linq;
using VD.Core.ErrorManagement;
using System.IO;

namespace VD.Core.Video.Impl
{
    public class MySpaceVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer
    {
        public const string SiteName = "MySpace";
        public const string URL_PATTERN = @"([Vv][Ii][Dd][Ss]\.[Mm][Yy][Ss][Pp][Aa][Cc][Ee]\.[Cc][Oo][Mm]/index\.cfm\?)|((www\.)?myspace.com(/[a-z0-9]*)*(/video[s]?))";

        static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://myspace.com"); }
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle, out ResourceLocation[] mirrors)
        {
            string videoId = GetVideoId(url, pageData);
            string domain = TextUtil.GetDomain(url);

            const string INFO_URL_TEMPLATE = @"http://mediaservices.myspace.com/services/rss.ashx?type=video&videoID={0}";
            string vidInfoUrl = string.Format(INFO_URL_TEMPLATE, videoId);

            VideoInfo vidInfo = ParseVideoInfo(new ResourceLocation(vidInfoUrl));

            // With no usable RSS item, Mirrors is null, so the else branch yields a one-element
            // array holding the null MappedURL.
            if (vidInfo.Mirrors != null)
            {
                mirrors = vidInfo.Mirrors;
            }
            else
            {
                mirrors = new ResourceLocation[] { vidInfo.MappedURL };
            }

            videoTitle = (!string.IsNullOrEmpty(vidInfo.Titile)) ? vidInfo.Titile : GetTitle(pageData);
            return vidInfo.MappedURL;
        }

        /// <summary>
        /// Tries the videoid= parameter of the address first; when that gives nothing, it falls
        /// back to the &amp;m= value inside the page's movie param tag.
        /// </summary>
        public static string GetVideoId(string url, string pageData)
        {
            logger.Trace("GetVideoId");

            string videoId = TextUtil.JustAfter(url, "videoid=", "&");
            if (string.IsNullOrEmpty(videoId))
            {
                string movieParam = TextUtil.JustAfter(pageData, "<param name=\"movie\"", "/>");
                videoId = TextUtil.JustAfter(movieParam, "&m=", "&");
            }
            return videoId;
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");

            ResourceLocation[] mirrors;
            return ResolveVideoURL(url, pageData, out videoTitle, out mirrors);
        }

        #region IVideoInfoAnalyzer Members

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
        {
            logger.Trace("ParseVideoInfo");

            XmlReaderSettings readSettings = new XmlReaderSettings();
            readSettings.ProhibitDtd = false;
            readSettings.XmlResolver = null;
            // Only infoURL.URL is used; XDocument.Load reads the whole document before the reader
            // is disposed.
            using (XmlReader xmlReader = XmlReader.Create(infoURL.URL, readSettings))
            {
                return ParseInfo(xmlReader);
            }
        }

        VideoInfo ParseInfo(XmlReader xmlReader)
        {
            logger.Trace("ParseInfo");

            VideoInfo vi = new VideoInfo();
            XDocument doc = XDocument.Load(xmlReader);
            // Each item overwrites the result, so the last item decides. Items A with content,
            // then B without, give A's address but B's title, because the title is set before the
            // content check.
            foreach (XElement element in doc.Descendants("item"))
            {
                try
                {
                    XNamespace mediaNamespace = "http://search.yahoo.com/mrss"; // or "http://search.yahoo.com/mrss/"
                    XElement title = element.Element("title");
                    XElement content = element.Element(XName.Get("content", mediaNamespace.NamespaceName));
                    if (content == null)
                    {
                        // The media namespace is tried without and then with a trailing slash,
                        // since element names match only on the exact namespace string.
                        content = element.Element(XName.Get("content", mediaNamespace.NamespaceName + "/"));
                    }

                    vi.Titile = title != null ? title.Value : string.Empty;
                    if (content != null)
                    {
                        XAttribute xUrl = content.Attribute("url");
                        if (xUrl != null)
                        {
                            string url = xUrl.Value;
                            if (url.StartsWith("rtmp:"))
                            {
                                // An RTMP address is rewritten to HTTP on a fixed cache host,
                                // keeping only the part after ondemand/.
                                url = string.Format("http://cache01-videos02.myspacecdn.com/{0}", TextUtil.JustAfter(url, "ondemand/"));
                            }
                            vi.MappedURL = new ResourceLocation(url);
                            vi.Mirrors = new ResourceLocation[] { vi.MappedURL };
                        }
                    }
                }
                catch (Exception re)
                {
                    // A failing item is logged and skipped; values from earlier items stay.
                    logger.DebugException("ParseVideoInfo", re);
                }
            }
            return vi;
        }

        public VideoInfo ParseVideoInfo(string infoContent)
        {
            logger.Trace("ParseVideoInfo");

            XmlReaderSettings readSettings = new XmlReaderSettings();
            readSettings.ProhibitDtd = false;
            readSettings.XmlResolver = null;

            XmlReader xmlReader = XmlReader.Create(new StringReader(infoContent), readSettings);
            return ParseInfo(xmlReader);
        }
        #endregion

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");

            string videoTitle = TextUtil.JustAfter(pageData, "<h1 id=\"tv_tbar_title\">", "</h1>");
            // Falls back to the title tag when the page heading yields an empty result.
            if (string.IsNullOrEmpty(videoTitle))
            {
                videoTitle = TextUtil.JustAfter(pageData, "<title>", "</title>");
            }
			return videoTitle;
        }
    }
}
