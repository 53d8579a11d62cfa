/*
 * Resolves a video page of one video site into downloadable file locations. ResolveVideoURL cuts
 * the item id from the page text, builds an info URL with a random noCache value, the player
 * Referer and a flash-version header, and hands it to ParseVideoInfo, which fetches the XML
 * through GetData and picks the file entries. The first kept entry becomes MappedURL, and the
 * title comes from the XML tt attribute or, when that is empty, from the page. RandString supplies
 * the random cache and posky values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using VD.Core.Common;
using NLog;

namespace VD.Core.Video.Impl
{
    public class TudouVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer
    {
        public const string SiteName = @"Tudou";
        public static ResourceLocation MainPageOfServer
        {
            get
            {
                return new ResourceLocation(@"http://www.tudou.com/");
            }
        }

        /// <summary>
        /// Domain letters are matched in either case, and the path must contain /view/ followed by
        /// word characters.
        /// </summary>
        public const string URL_PATTERN = @"[http://]?(\w*.)?[tT][uU][dD][oO][uU].[cC][oO][mM](/\w*)*/view/\w*";

        /// <summary>
        /// Values of the st attribute on &lt;f&gt; elements that ParseVideoInfo keeps; entries with
        /// other values are ignored.
        /// </summary>
        static int NORMAL_F4V = 2;
        static int NORMAL_FLV = 1;

        static string F4V = @"F4V";
        static string M4V = @"M4V";
        static string FLV = @"FLV";

        static string infoURLTemplate = @"http://v2.tudou.com/v?st=1,2&vn=02&it={0}&si=sp&noCache={1}&ui=0";

        static Logger logger = LogManager.GetCurrentClassLogger();

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            // Video html5 id
            var id = TextUtil.JustAfter(pageData, @"iid = ", @",").Replace("\n", string.Empty);
            // The id is the text between "iid = " and the next comma with line breaks removed;
            // noCache makes each request URL differ.
            var lInfoUrlString = string.Format(infoURLTemplate, id, RandString.noCache);
            ResourceLocation lInfoUrl = new ResourceLocation(lInfoUrlString) { Referer = @"http://js.tudouui.com/bin/player_online/TudouVideoPlayer_Homer_137.swf" };
            lInfoUrl.Headers.Add("x-flash-version", "10,0,32,18");

            var lVideoInfo = ParseVideoInfo(lInfoUrl);
                        
            // On a failed info download MappedURL is null, so this method then returns null.
            videoTitle = !string.IsNullOrEmpty(lVideoInfo.Titile)? lVideoInfo.Titile : GetTitle(pageData);

            return lVideoInfo.MappedURL;
        }

        protected override string GetTitle(string pageData)
        {
            var pattern = "kw = \"";
            return TextUtil.JustAfter(pageData, pattern, @"""");
        }

        /// <summary>
        /// Expects a root &lt;v&gt; with a tt attribute and an st attribute on every &lt;f&gt;
        /// child; a missing one throws NullReferenceException. Kept URLs get source id 10000 and
        /// the player Referer, in document order.
        /// </summary>
        public VideoInfo ParseVideoInfo(string infoContent)
        {
            VideoInfo lVideoInfo = new VideoInfo();

            XDocument doc = XDocument.Parse(infoContent);

            var locations = from e in doc.Element("v").Elements()
                            where e.Name == "f"
                            && (e.Attribute("st").Value == NORMAL_FLV.ToString()
                            || e.Attribute("st").Value == NORMAL_F4V.ToString())
                            select e;

            IList<ResourceLocation> lVideoLocations = new List<ResourceLocation>();

            foreach (var location in locations)
            {
                string url = location.Value;

                // Only .flv, .f4v and .m4v links pass; .mp4 is recognized by getUrlType but
                // rejected here.
                if (isFlvF4v(url))
                {
                    ResourceLocation lLocation = new ResourceLocation(addSourceId(url, "10000"));
                    lLocation.Referer = @"http://js.tudouui.com/bin/player_online/TudouVideoPlayer_Homer_137.swf";
                    lVideoLocations.Add(lLocation);
                }
            }
            lVideoInfo.Titile = HttpUtility.HtmlDecode(doc.Element("v").Attribute("tt").Value);
            lVideoInfo.Mirrors = lVideoLocations.ToArray();

            // With no kept entry, Mirrors is an empty array and MappedURL keeps its default.
            if (lVideoInfo.Mirrors != null && lVideoInfo.Mirrors.Length > 0)
            {
                lVideoInfo.MappedURL = lVideoInfo.Mirrors[0];
            }

            return lVideoInfo;
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
        {
            logger.Trace(@"ParseVideoInfo URL");
            VideoInfo lVideoInfo = new VideoInfo();

            string lInfoContent = GetData(infoURL);

            if (lInfoContent != null)
            {
                lVideoInfo = ParseVideoInfo(lInfoContent);
            }
            else
            {
                lVideoInfo.Mirrors = null;
                lVideoInfo.MappedURL = null;
            }

            return lVideoInfo;
        }


        private bool isFlvF4v(string url)
        {
            string lUrlType = getUrlType(url);
            return lUrlType == F4V || lUrlType == FLV || lUrlType == M4V;
        }

        /// <summary>
        /// Returns the first extension-like match in upper case without its dot, e.g. .../a.f4v?k=1
        /// gives F4V; with no match the failed group's value is empty, so the result is an empty
        /// string.
        /// </summary>
        public static string getUrlType(string url)
        {
            string lUrlType = String.Empty;
            Regex lRegex = new Regex(@"\.(flv|f4v|m4v|mp4)", RegexOptions.IgnoreCase);
            Match lMatch = lRegex.Match(url);
            if (lMatch != null)
            {
                lUrlType = lMatch.Groups[0].Value;
            }

            return lUrlType.ToUpper().Replace(@".", String.Empty);
        }

        public static string addSourceId(string url, string sourceId)
        {
            string lAddSource;
            int lIndex = url.IndexOf(@"?");
            if (lIndex > 0)
            {
                lAddSource = url.Insert(lIndex + 1, sourceId + @"&");
            }
            else
            {
                lAddSource = url + @"?" + sourceId;
            }

            return string.Format(@"{0}&posky={1}", lAddSource, RandString.RandId);
        }

        public override ResourceLocation NormalizeURL(ResourceLocation location)
        {
            return base.NormalizeURL(location);
        }

        /// <summary>
        /// Builds random text for request URLs; each property call creates its own Random.
        /// </summary>
        private class RandString
        {
            const string charSet = @"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            public static string RandId
            {
                get
                {
                    // 20 random letters and digits followed by the current UTC file time passed to
                    // Radix.Encode with 32.
                    return getString(20) + Radix.Encode(DateTime.Now.ToFileTimeUtc(), 32);
                }
            }

            public static string noCache
            {
                get
                {
                    Random rnd = new Random();
                    // A number from 0 to 99999 as text.
                    return rnd.Next(100000).ToString();
                }
            }

            public static string getString(uint length)
            {
                string lResult = string.Empty;
                Random rnd = new Random();
                uint counter = 0;
                for (; counter < length; counter++)
                {
                    lResult += charSet[rnd.Next(charSet.Length)];
                }

                return lResult;
            }
        }
    }
}
