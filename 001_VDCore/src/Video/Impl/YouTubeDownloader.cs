/*
 * Resolves YouTube watch, popup, /v/ and youtu.be links to a download location plus a list of
 * alternative streams. ResolveVideoURL first asks the get_video_info endpoint for a
 * comma-separated format map, which ParseVideoInfo splits and ParseFmtURL turns into
 * quality-tagged locations. When that raises VideoServerException, it falls back to scanning the
 * watch page with TICKET_EXPRESSIONS, and as a last resort it builds a get_video URL. FmtDecode
 * maps numeric itags to a quality and stream type. Locations carry the player SWF address as
 * referer whenever the page provides one.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;
using System.Web;

namespace VD.Core.Video.Impl {
    #region YouTubeDownloader

    public class YouTubeDownloader : BaseVideoDownloader, IVideoInfoAnalyzer {
        /// <summary>
        /// Tried in index order by ResolveVideoURL's fallback: index 0 yields a token for a second
        /// info request, indexes 1 to 3 yield a format map parsed directly, and only a match on
        /// index 3 switches on per-URL decoding.
        /// </summary>
        private static String[] TICKET_EXPRESSIONS = {
            @"(?:^|&)token=([^&]+)", // ?token=... - most newest pages
            @"(?:^|&)fmt_stream_map=([^&]+)", // &fmt_stream_map=... - some new pages
            @"(?:^|&amp;)fmt_stream_map=([^&]+)", // &fmt_stream_map=... - some in the middle
            @"(?:^|&amp;|"")url_encoded_fmt_stream_map=([^&]+)"}; //&fmt_stream_map=... - most old pages
        /// <summary>
        /// The lazy group stops at the first closing div, so the captured text is just the age
        /// notice's inner HTML.
        /// </summary>
        private static string AGE_MESSAGE_EXPRESSIONS = @"<div id=""verify-age-actions"">(?<text>[\w\W]*?)</div>";


        private static Logger logger = LogManager.GetCurrentClassLogger();

        public const string SiteName = "You Tube";
        // http://www.youtube.com/watch?v=I1reCNG8VDI
        public const string URL_PATTERN = @"(?:[Yy][Oo][Uu][Tt][Uu][Bb][Ee]\.[Cc][Oo][Mm]/((?:(?:(?:watch)|(?:watch_popup))(?:(?:\?|\#|\!|\&)?[\w]*=[\w]*)*(?:\?|\#|\!|\&)?v=(?<vid>-?[\w|-]*))|(?:v/(?<vid>-?[\w|-]*))))|(?:[Yy][Oo][Uu][Tt][Uu].[Bb][Ee]/(?<vid>-?[\w|-]*))";
        /// <summary>
        /// NormalizeURL fills {0} with the extracted vid, giving every normalized link this one
        /// form.
        /// </summary>
        public const string VALID_URLPREFIX = "http://www.youtube.com/watch?v={0}";

        #region BaseVideoDownloader methods

        /// <summary>
        /// Delegates to the four-argument overload and drops the mirror list.
        /// </summary>
        protected override ResourceLocation ResolveVideoURL(string url, string pageData,
            out String videoTitle) {
            logger.Trace("ResolveVideoURL");
            return this.ResolveVideoURL(url, pageData, out videoTitle, out _);
        }

        #endregion

        #region IVideoInfoAnalyzer Members

        protected override ResourceLocation ResolveVideoURL(string url, string pageData,
            out String videoTitle, out ResourceLocation[] mirrors) {
            logger.Trace("ResolveVideoURL");

            String videoId = GetVideoId(url);
            string domain = TextUtil.GetDomain(url);
            // The info request goes to whatever domain TextUtil.GetDomain reports for the page
            // URL, with the extracted id as video_id.
            string infoUrl = String.Format("{0}/get_video_info?video_id={1}", domain, videoId);

            ResourceLocation InfoURL = new ResourceLocation(infoUrl);

            // The page script escapes the player address with \/, so the slashes are unescaped
            // before it becomes the referer of the info request.
            string playerLocation = TextUtil.JustAfter(pageData, "swfConfig = {\"url\": \"", "\"");
            if (!string.IsNullOrEmpty(playerLocation)) {
                playerLocation = playerLocation.Replace("\\/", "/");
                InfoURL.Referer = playerLocation;
            }


            VideoInfo vInfo;
            try {
                // Only VideoServerException starts the page-scan fallback; other exception types
                // propagate unchanged.
                vInfo = ParseVideoInfo(InfoURL, playerLocation);
            }
            catch (VideoServerException se) {
                // A token match means the info endpoint is asked again with that token; see the
                // else branch below.
                Match match = new Regex(TICKET_EXPRESSIONS[0]).Match(pageData);
                //if no match search for an information about an age limit
                if (match == null || String.IsNullOrEmpty(match.Value)) {
                    bool useEgData = false;
                    // Each pattern is tried only when the previous one matched nothing, and the
                    // first that matches supplies the format map text.
                    match = new Regex(TICKET_EXPRESSIONS[1]).Match(pageData);
                    Match ageMatch;
                    if (match == null || String.IsNullOrEmpty(match.Value)) {
                        match = new Regex(TICKET_EXPRESSIONS[2]).Match(pageData);
                        if (match == null || String.IsNullOrEmpty(match.Value)) {
                            match = new Regex(TICKET_EXPRESSIONS[3]).Match(pageData);
                            if (match == null || String.IsNullOrEmpty(match.Value)) {
                                // Reached only when no ticket pattern matched. An age-verification
                                // block becomes a VideoServerException carrying its text converted
                                // to plain text; otherwise the original exception is rethrown.
                                ageMatch = new Regex(AGE_MESSAGE_EXPRESSIONS).Match(pageData);
                                //if age match found - put a exception with an age information
                                if (ageMatch != null && ageMatch.Success && !String.IsNullOrEmpty(ageMatch.Groups["text"].Value)) {
                                    throw new VideoServerException(
                                        TextUtil.HtmlToText(ageMatch.Groups["text"].Value));
                                }
                                throw se;
                            }

                            // Only the url_encoded_fmt_stream_map form reaches here, so its
                            // entries are each decoded again by ParseFmtURL.
                            useEgData = true;
                        }
                    }

                    String strParams = match.Groups[1].Value;

                    if (!String.IsNullOrEmpty(strParams)) {
                        string finalUrl = HttpUtility.UrlDecode(strParams);
                        // The whole map is URL-decoded once and split on commas into one entry per
                        // stream.
                        string[] urlPairs = finalUrl.Split(',');
                        vInfo = new VideoInfo();

                        vInfo.Mirrors = new ResourceLocation[urlPairs.Length];

                        for (int i = 0; i < urlPairs.Length; i++) {
                            // The referer set here from the unescaped player address replaces
                            // whatever referer ParseFmtURL assigned.
                            vInfo.Mirrors[i] = ParseFmtURL(urlPairs[i], playerLocation, useEgData);
                            if (!string.IsNullOrEmpty(playerLocation)) {
                                vInfo.Mirrors[i].Referer = playerLocation.Replace("\\/", "/");
                            }
                        }

                        // The lowest VideoStreamQuality value wins: given entries from itag 34
                        // (quality 6) and itag 36 (quality 3), the itag 36 entry is mapped.
                        vInfo.MappedURL = vInfo.Mirrors.OrderBy(m => m.VideoStreamQuality).FirstOrDefault();
                    }
                    else {
                        throw se;
                    }
                }
                else {
                    String token = match.Groups[1].Value;
                    if (!String.IsNullOrEmpty(token)) {
                        // The retry adds the token as the t parameter; if this request also fails
                        // to parse, its exception goes to the caller.
                        InfoURL.URL = String.Format("{0}/get_video_info?video_id={1}&t={2}", domain, videoId, token);
                        vInfo = ParseVideoInfo(InfoURL, playerLocation);
                    }
                    else {
                        throw se;
                    }
                }
            }

            // An empty title from the info response falls back to the page's meta title or title
            // tag.
            videoTitle = !String.IsNullOrEmpty(vInfo.Titile) ? vInfo.Titile : GetTitle(pageData);


            // Reached, for example, when the info response was empty: ParseVideoInfo then returns
            // info with no mapped URL and raises no exception.
            if (vInfo.MappedURL == null || String.IsNullOrEmpty(vInfo.MappedURL.URL)) {
                // std format
                string token = TextUtil.JustAfter(pageData, "&t=", "&hl=");
                // The token is the page text between &t= and &hl=, and the location is a get_video
                // request on the same domain.
                ResourceLocation std = new ResourceLocation(string.Format("{0}/get_video?video_id={1}&t={2}", domain, videoId, token));

                // highly likely standard definition
                std.VideoStreamQuality = (int)VideoResolutions.FLV_Standard;
                vInfo.MappedURL = std;
                if (!string.IsNullOrEmpty(playerLocation)) {
                    std.Referer = playerLocation;
                }
            }

            // Callers always receive a mirror array; without parsed mirrors it holds just the
            // mapped location.
            if (vInfo.Mirrors != null) {
                mirrors = vInfo.Mirrors;
            }
            else {
                mirrors = new ResourceLocation[] { vInfo.MappedURL };
            }

            return vInfo.MappedURL;
        }
        #endregion

        #region static URL parsing methods

        /// <summary>
        /// Returns the vid group of the first URL_PATTERN match, or null when nothing matches. All
        /// three URL forms name their id group vid, so one lookup covers them.
        /// </summary>
        public static string GetVideoId(string url) {
            logger.Trace("GetVideoId");
            Match match = Regex.Match(url, URL_PATTERN);
            if (match.Success) {
                return match.Groups["vid"].Value;
            }
            else {
                return null;
            }
        }

        public static ResourceLocation ParseFmtURL(string fmtURL, string playerLocation) {
            return ParseFmtURL(fmtURL, playerLocation, false);
        }

        /// <summary>
        /// Builds one location from a single format-map entry, which takes one of three shapes:
        /// itag|URL, url=...&amp;quality=...&amp;type=..., or a bare URL. decodeUrl controls
        /// whether the URL part is URL-decoded; the map itself was already decoded once by the
        /// caller.
        /// </summary>
        public static ResourceLocation ParseFmtURL(string fmtURL, string playerLocation, bool decodeUrl) {
            logger.Trace("ParseFmtURL");
            int itag;
            string urlValue;
            int quality;
            VideoStreamTypes streamType;

            int sepPos = fmtURL.IndexOf('|');
            // Response Format: itag|playback URL & attributes
            if (sepPos >= 0) {
                string[] parameters = fmtURL.Split('|');
                string param0 = parameters[0];

                // playback URL & atributes -> playback URL is URL encoded, so we have to say .NET not to decode it; it expects decoded URL
                if (parameters.Length == 2) {
                    urlValue = !decodeUrl ? parameters[1] : HttpUtility.UrlDecode(parameters[1]);
                }
                else if (parameters.Length > 2) {
                    // If every part after the itag is empty, urlValue stays null.
                    urlValue = null;
                    for (int i = 1; i < parameters.Length; i++) {
                        if (!string.IsNullOrEmpty(parameters[i])) {
                            urlValue = !decodeUrl ? parameters[i] : HttpUtility.UrlDecode(parameters[i]);
                            break;
                        }
                    }
                }
                else {
                    urlValue = null;
                }

                // A non-numeric itag falls back to 5, the standard FLV entry.
                if (!int.TryParse(param0, out itag)) {
                    itag = 5;
                }
                quality = FmtDecode(itag, out streamType);
            }
            // Response Format: id=length|URL|quality=...&type=...|fallback_host
            else if (!string.IsNullOrEmpty(fmtURL) && fmtURL.StartsWith("url=")) {
                // For example, url=http%3A...&quality=hd720&type=video%2Fmp4%3B+codecs... gives
                // strQuality hd720 and strType mp4, hence HD720 quality and MP4 type.
                string strQuality = TextUtil.JustAfter(fmtURL, "quality=", "&");
                string strType = TextUtil.JustAfter(fmtURL, "type=video%2F", "%3B");
                // A type value running into further parameters is cut at the first &, so
                // webm&itag=43 becomes webm.
                if (strType != null && strType.Contains('&')) {
                    strType = TextUtil.JustBefore(strType, "&");
                }

                switch (strType) {
                    case "mp4":
                        streamType = VideoStreamTypes.MP4;
                        break;
                    case "web":
                        streamType = VideoStreamTypes.WebM;
                        break;
                    case "webm":
                        streamType = VideoStreamTypes.WebM;
                        break;
                    case "x-flv":
                        streamType = VideoStreamTypes.FLV;
                        break;
                    default:
                        streamType = VideoStreamTypes.FLV;
                        break;
                }

                // Quality names other than the four listed, such as small, count as standard FLV
                // quality.
                switch (strQuality) {
                    case "hd3072":
                        quality = (int)VideoResolutions.Mp4_Max;
                        break;
                    case "hd1080":
                        quality = (int)VideoResolutions.MP4_High;
                        break;
                    case "hd720":
                        quality = (int)VideoResolutions.HD720;
                        break;
                    case "medium":
                        quality = (int)VideoResolutions.MP4_Low;
                        break;
                    default:
                        quality = (int)VideoResolutions.FLV_Standard;
                        break;
                }

                // Only the url parameter's value is kept as the location; with decodeUrl false it
                // stays percent-encoded.
                fmtURL = TextUtil.JustAfter(fmtURL, "url=", "&");
                urlValue = !decodeUrl ? fmtURL : HttpUtility.UrlDecode(fmtURL);
            }
            else {
                // Anything else is treated as a plain URL of standard FLV quality.
                quality = (int)VideoResolutions.FLV_Standard;
                streamType = VideoStreamTypes.FLV;
                urlValue = !decodeUrl ? fmtURL : HttpUtility.UrlDecode(fmtURL);
            }

            // Addresses starting with rtmp become RtmpResourceLocation, which receives the player
            // address through its constructor; all others get it as Referer.
            ResourceLocation res = (urlValue != null && urlValue.StartsWith("rtmp")) ? new RtmpResourceLocation(urlValue, playerLocation) :
                                        new ResourceLocation(urlValue) { Referer = playerLocation };
            res.VideoStreamQuality = quality;
            res.StreamType = streamType;

            return res;
        }
        /*
         *   FMT substitutions
         * http://forum.doom9.org/showthread.php?t=137026 */
        private static int FmtDecode(int fmtIndex, out VideoStreamTypes streamType) {
            // Unlisted itags fall to the default: quality 1 with FLV type.
            int quality;
            switch (fmtIndex) {
                case 0:
                case 5:
                    quality = (int)VideoResolutions.FLV_Standard; //flv		320x240
                    streamType = VideoStreamTypes.FLV;
                    break;
                case 13:
                    quality = 1; //3gp		176x144
                    streamType = VideoStreamTypes.ThreeGP;
                    break;
                case 17:
                    quality = (int)VideoResolutions.FLV_Low; //3gp		176x144
                    streamType = VideoStreamTypes.ThreeGP;
                    break;
                case 6:
                    quality = 103; //flv		480x360 ?
                    streamType = VideoStreamTypes.FLV;
                    break;
                case 34:
                    quality = 6; //flv		640x360
                    streamType = VideoStreamTypes.FLV;
                    break;
                case 18:
                    quality = (int)VideoResolutions.MP4_Low; //mp4		480x360
                    streamType = VideoStreamTypes.MP4;
                    break;
                case 35:
                    quality = (int)VideoResolutions.FLV_Normal; //flv		854x480
                    streamType = VideoStreamTypes.FLV;
                    break;
                case 22:
                    quality = (int)VideoResolutions.HD720; //mp4		1280x720	(1,2Mbits)
                    streamType = VideoStreamTypes.MP4;
                    break;
                case 37:
                    quality = (int)VideoResolutions.MP4_High; //mp4		1920x1080
                    streamType = VideoStreamTypes.MP4;
                    break;
                case 38:
                    quality = (int)VideoResolutions.Mp4_Max; //mp4		original resolution -> 3072x4096
                    streamType = VideoStreamTypes.MP4;
                    break;
                case 36:
                    quality = 3; //3gp		320x240
                    streamType = VideoStreamTypes.ThreeGP;
                    break;
                default:
                   quality = 1;
                   streamType = VideoStreamTypes.FLV;
                    break;
            }

            return quality;
        }
        #endregion

        #region IVideoInfoAnalyzer Members
        /// <summary>
        /// Rebuilds the link from the vid group alone, so extra query parameters are dropped. A URL
        /// that does not match yields an empty id and a link ending in v=. A null URL makes
        /// Regex.Match throw ArgumentNullException, which is caught here as ArgumentException,
        /// giving a location with a null URL.
        /// </summary>
        public override ResourceLocation NormalizeURL(ResourceLocation location) {
            logger.Trace("NormalizeURL");
            String normalized;

            try {
                string videoId = Regex.Match(location.URL, URL_PATTERN).Groups["vid"].Value;
                normalized = String.Format(VALID_URLPREFIX, videoId);
            }
            catch (ArgumentException) {
                normalized = null;
            }

            return new ResourceLocation(normalized);
        }

        public VideoInfo ParseVideoInfo(string infoContent) {
            return ParseVideoInfo(infoContent, null);
        }

        /// <summary>
        /// Parses the query-string style get_video_info response. Empty or null content returns a
        /// blank VideoInfo without error, which ResolveVideoURL treats as having no mapped URL.
        /// </summary>
        private VideoInfo ParseVideoInfo(string infoContent, string playerLocation) {
            logger.Trace("ParseVideoInfo");
            VideoInfo info = new VideoInfo();

            if (!String.IsNullOrEmpty(infoContent)) {
                String status = TextUtil.JustAfter(infoContent, "status=", "&");
                // A fail status becomes a VideoServerException carrying the URL-decoded reason as
                // plain text, which sends ResolveVideoURL to its page fallback.
                if (status != "fail") {
                    // Only the fmt_url_map field is read; a successful response without it also
                    // ends in VideoServerException.
                    String urlMapEncoded = TextUtil.JustAfter(infoContent, "&fmt_url_map=", "&");

                    ResourceLocation[] mappedURLs;
                    if (!String.IsNullOrEmpty(urlMapEncoded)) {
                        String urlMap = HttpUtility.UrlDecode(urlMapEncoded);
                        string[] urlPairs = urlMap.Split(',');

                        mappedURLs = new ResourceLocation[urlPairs.Length];
                        for (int i = 0; i < urlPairs.Length; i++) {
                            mappedURLs[i] = ParseFmtURL(urlPairs[i], playerLocation);
                        }
                    }
                    else {
                        mappedURLs = null;
                    }

                    // With two or more streams the second entry is mapped, not the first; a single
                    // stream maps itself.
                    if (mappedURLs != null) {
                        if (mappedURLs.Length > 1) {
                            info.MappedURL = mappedURLs[1];
                        }
                        else {
                            info.MappedURL = mappedURLs[0];
                        }
                    }
                    else {
                        throw new VideoServerException("Video info parsing error");
                    }

                    info.Mirrors = mappedURLs;
                }
                else {
                    throw new VideoServerException(TextUtil.HtmlToText(HttpUtility.UrlDecode(TextUtil.JustAfter(infoContent, "reason=", "&"))));
                }

                // The title is read only for successful responses, after the streams.
                info.Titile = HttpUtility.UrlDecode(TextUtil.JustAfter(infoContent, "title=", "&"));
            }

            return info;
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL) {
            return ParseVideoInfo(infoURL, null);
        }

        /// <summary>
        /// Fetches the info text with GetData and parses it, then gives the request's referer to
        /// the mapped location and to every mirror that has none yet. A null response yields empty
        /// info rather than an exception.
        /// </summary>
        public VideoInfo ParseVideoInfo(ResourceLocation infoURL, string playerLocation) {
            logger.Trace("ParseVideoInfo URL");
            VideoInfo info = new VideoInfo();
            string infoData = GetData(infoURL);
            if (infoData != null) {
                info = ParseVideoInfo(infoData, playerLocation);
                if (infoURL != null) {
                    if (info.MappedURL != null && info.MappedURL.Referer == null) {
                        info.MappedURL.Referer = infoURL.Referer;
                    }
                    if (info.Mirrors != null) {
                        foreach (ResourceLocation rLoc in info.Mirrors) {
                            if (rLoc != null && rLoc.Referer == null) {
                                rLoc.Referer = infoURL.Referer;
                            }
                        }
                    }
                }
            }
            else {
                info.Mirrors = null;
                info.MappedURL = null;
            }
            return info;
        }
        #endregion

        /// <summary>
        /// Prefers the meta title content, ending at the quote before &gt;, and falls back to the
        /// page title tag.
        /// </summary>
        protected override string GetTitle(string pageData) {
            logger.Trace("GetTitle");
            string result = TextUtil.JustAfter(pageData, @"<meta name=""title"" content=""", "\">");
            if (string.IsNullOrEmpty(result)) {
                result = TextUtil.JustAfter(pageData, "<title>", "</title>");
            }

            if (!string.IsNullOrEmpty(result)) {
                // remove the carriage return and line feed in the video title
                result = result.Replace("\n", string.Empty).Replace("\r", string.Empty);
            }

            return result;
        }

        public static ResourceLocation MainPageOfServer {
            get {
                return new ResourceLocation("http://youtube.com/");
            }
        }
    }
    #endregion
}
