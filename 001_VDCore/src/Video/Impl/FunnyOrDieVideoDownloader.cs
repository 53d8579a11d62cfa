/*
 * Turns a video page address on one site into download locations. The video id in the address
 * selects a player info document in the XSPF playlist namespace, and that document's streams
 * become the result. ParseVideoInfo(string) picks a main stream and lists every stream as a
 * mirror. The ResourceLocation overload fetches that text through GetData, parses it and fills
 * blank referers from the info address. ResolveVideoURL goes through the ResourceLocation overload
 * and returns only the main stream.
 */
using System.Collections.Generic;
using System.Text;
using NLog;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace VD.Core.Video.Impl
{
    public class FunnyOrDieVideoDownloader : BaseVideoDownloader , IVideoInfoAnalyzer
    {
        public const string SiteName = "Funny Or Die";
        static Logger logger = LogManager.GetCurrentClassLogger();
        public const string URL_PATTERN = @"(http://)?.*funnyordie\.com/videos/(?<videoid>[a-z0-9]*)/";
        const string INFO_URL_TEMPLATE = @"http://www.funnyordie.com/player/{0}?v=3";

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");

            videoTitle = GetTitle(pageData);

            Match match = Regex.Match(url, URL_PATTERN);
            if (!match.Success)
            {
                throw new TelmeLinException(WPFLocalization.LocExtension.GetString("UnableToObtainInitialInfo"));
            }

            string infoXMLUrl = string.Format(INFO_URL_TEMPLATE, match.Groups[2].Value);
            return ParseVideoInfo(new ResourceLocation(infoXMLUrl)).MappedURL;
        }

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");

            return TextUtil.JustAfter(pageData, "<title>", "</title>");
        }

        #region IVideoInfoAnalyzer Members

        public VideoInfo ParseVideoInfo(string infoContent)
        {
            logger.Trace("ParseVideoInfo");

            VideoInfo vidInfo = new VideoInfo();
            IList<ResourceLocation> streams = new List<ResourceLocation>();

            // A document lacking trackList, track or extension makes a later Element call throw
            // NullReferenceException; only a missing streams element takes the fallback branch.
            XElement XsiTrack = XElement.Parse(infoContent).Element(XName.Get("trackList", "http://xspf.org/ns/0/")).Element(XName.Get("track", "http://xspf.org/ns/0/"));
            XElement XsiStreams = 
                XsiTrack.Element(XName.Get("extension", "http://xspf.org/ns/0/")).Element(XName.Get("streams", "http://xspf.org/ns/0/"));
            if (XsiStreams != null)
            {
                // get hd stream
                foreach (XElement streamElem in XsiStreams.Elements(XName.Get("stream", "http://xspf.org/ns/0/")))
                {
                    XElement XsiHd = streamElem.Element(XName.Get("hd", "http://xspf.org/ns/0/"));
                    // Only the exact text true marks HD; a missing hd element or any other value
                    // counts as standard.
                    bool isHdStream = XsiHd != null ? (XsiHd.Value == "true") : false;

                    XElement XsiFile = streamElem.Element(XName.Get("file", "http://xspf.org/ns/0/"));
                    string url = XsiFile != null ? XsiFile.Value : null;
                    if (url != null)
                    {
                        ResourceLocation rl = new ResourceLocation(url);
                        rl.VideoStreamQuality = isHdStream ? 1000 : 1;
                        streams.Add(rl);

                        // Each standard stream overwrites MappedURL, so the last one in document
                        // order wins: streams SD a, HD b, SD c give c. If every stream is HD, the
                        // check below falls back to the first.
                        if (!isHdStream)
                        {
                            vidInfo.MappedURL = rl;
                        }
                    }
                }
            }
            else
            {
                XElement XsiLocation = XsiTrack.Element(XName.Get("location", "http://xspf.org/ns/0/"));
                if (XsiLocation != null)
                {
                    vidInfo.MappedURL = new ResourceLocation(XsiLocation.Value);
                    vidInfo.MappedURL.VideoStreamQuality = 1;
                    vidInfo.Mirrors = new ResourceLocation[] { };
                }
            }

            if (vidInfo.MappedURL == null && streams.Count > 0)
            {
                vidInfo.MappedURL = streams[0];
            }

            // In the location branch streams is empty, so Mirrors ends as an empty array there and
            // the main location is not among the mirrors.
            vidInfo.Mirrors = System.Linq.Enumerable.ToArray(streams);

            try
            {
                // A missing title element throws here and is swallowed, leaving the title unset.
                vidInfo.Titile = XsiTrack.Element(XName.Get("title", "http://xspf.org/ns/0/")).Value;
            }
            catch { }

            return vidInfo;
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
        {
            logger.Trace("ParseVideoInfo URL");

            VideoInfo resVi = new VideoInfo();

            string vidInfoSource = GetData(infoURL);
            // A null fetch result gives a VideoInfo with both MappedURL and Mirrors null, so
            // ResolveVideoURL then returns null.
            if (vidInfoSource != null)
            {
                resVi = ParseVideoInfo(vidInfoSource);

                if (infoURL != null)
                {
                    // Referers already set by parsing are kept; only blank ones take the info
                    // address's referer.
                    if (resVi.MappedURL != null && resVi.MappedURL.Referer == null)
                    {
                        resVi.MappedURL.Referer = infoURL.Referer;
                    }

                    foreach (var m in resVi.Mirrors)
                    {
                        if (m != null && m.Referer == null)
                        {
                            m.Referer = infoURL.Referer;
                        }
                    }
                }
            }
            else
            {
                resVi.Mirrors = null;
                resVi.MappedURL = null;
            }

            return resVi;
        }
        #endregion

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://www.funnyordie.com/videos"); }
        }
    }
}
