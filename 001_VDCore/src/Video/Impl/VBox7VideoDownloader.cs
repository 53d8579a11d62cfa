/*
 * Turns a vbox7.com play URL into a downloadable video location. ResolveVideoURL reads the title
 * from the page, takes the id from the URL and posts it to an info endpoint with a player referer.
 * ParseVideoInfo(ResourceLocation) fetches that response through GetData, and
 * ParseVideoInfo(string) reads the video file from it. The request's referer is copied onto any
 * resulting location that lacks one.
 */
using System.Text.RegularExpressions;
using NLog;

namespace VD.Core.Video.Impl {
    class VBox7VideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public const string SiteName = "VBox7";

        //http://www.vbox7.com/play:62a671df
        //http://vbox7.com/play:fd70e7f2
        //http://www.vbox7.com/play:ac9286e7
        //http://www.vbox7.com/play:ac9286e7007ee4e4508f2f430c7493895
        public const string URL_PATTERN = @"(http://)?([a-z0-9]*\.)*vbox7\.com/play:(?<vid>[a-zA-Z0-9\-]*)";

        /// <summary>
        /// The id is sent as form data through PostData, not in the query string.
        /// </summary>
        private const string INFO_URL = @"http://www.vbox7.com/play/magare.do";
        private const string INFO_REQUEST_TEMPLATE = @"vid={0}";
        private const string INFO_URL_REFERRER = @"http://i47.vbox7.com/player/vBoxPlayerSV35.swf?v=2";

        //http://www.vbox7.com/play/magare.do?vid=fd70e7f2007ee4e4508f2f430c749389

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle) {
            logger.Trace("ResolveVideoURL");
            videoTitle = GetTitle(pageData);
            Group g = Regex.Match(url, URL_PATTERN).Groups[@"vid"];
            ResourceLocation location = new ResourceLocation(INFO_URL);
            location.PostData = string.Format(INFO_REQUEST_TEMPLATE, g.Value);
            location.Referer = INFO_URL_REFERRER;
            VideoInfo info = ParseVideoInfo(location);
            // The info title only replaces the page title when the page title comes back empty.
            if(string.IsNullOrEmpty(videoTitle) && string.IsNullOrEmpty(info.Titile) == false) {
                videoTitle = info.Titile;
            }

            // This is null when GetData returned no data.
            return info.MappedURL;
        }

        protected override string GetTitle(string pageData) {
            logger.Trace("GetTitle");
            // The " / VBOX7" suffix is removed from the text that JustAfter returns for the title
            // tags, so "Song / VBOX7" becomes "Song".
            return TextUtil.JustAfter(pageData, @"<title>", @"</title>").Replace(@"/ VBOX7", string.Empty).Trim();
        }

        public VideoInfo ParseVideoInfo(string infoContent) {
            logger.Trace("ParseVideoInfo");
            // Only the text after &videoFile= up to the next & is used, and Mirrors and the title
            // are left unset.
            return new VideoInfo {
                MappedURL = new ResourceLocation(TextUtil.JustAfter(infoContent, @"&videoFile=", @"&"))
            };
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL) {
            logger.Trace("ParseVideoInfo URL");

            VideoInfo info = new VideoInfo();
            string data = GetData(infoURL);

            if(data != null) {
                info = ParseVideoInfo(data);
                if(infoURL != null) {
                    if(info.MappedURL != null && info.MappedURL.Referer == null) {
                        info.MappedURL.Referer = infoURL.Referer;
                    }

                    if(info.Mirrors != null) {
                        foreach(var mirror in info.Mirrors) {
                            if(mirror != null && mirror.Referer == null) {
                                mirror.Referer = infoURL.Referer;
                            }
                        }
                    }
                }
            }
            else {
                // With no data, the caller gets an info object with neither a mapped URL nor
                // mirrors.
                info.Mirrors = null;
                info.MappedURL = null;
            }

            return info;
        }

        public static ResourceLocation MainPageOfServer {
            get {
                // Each read returns a new ResourceLocation.
                return new ResourceLocation(@"http://vbox7.com/");
            }
        }
    }
}
