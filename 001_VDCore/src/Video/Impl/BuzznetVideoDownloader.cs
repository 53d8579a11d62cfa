/*
 * Resolves a BuzzNet video page to a direct media location. It takes the value of the file
 * parameter in the embedded flash player URL, up to the next '&', and URL-decodes it. The title
 * comes from the logo link inside the page's h1. If that pattern does not match, it falls back to
 * the <title> text with " - Buzznet" cut off.
 */
using System.Text.RegularExpressions;
using NLog;
using WPFLocalization;

namespace VD.Core.Video.Impl
{
    public class BuzznetVideoDownloader : BaseVideoDownloader
    {
        public const string SiteName = "BuzzNet";
        public const string URL_PATTERN = @"(http://)?([\w]*.)?buzznet\.com(/[\w]*.)*/video/(.*/)*[0-9]*";
        private const string TITLE_PATTERN = @"<h1><a class=""logo"" href="".*"" title="".*"">(.*)</a></h1>";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region help functions
        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");
            videoTitle = GetTitle(pageData);
            string location = System.Web.HttpUtility. UrlDecode(TextUtil.JustAfter(pageData, @"http://www.buzznet.com/assets/bnflvplayer4.swf?file=", "&"));
            if (!string.IsNullOrEmpty(location))
            {
                return new ResourceLocation(location);                
            }
            // An empty or missing player parameter ends resolution with a localized error instead
            // of returning null.
            throw new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));

        }

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");
            var match = Regex.Match(pageData, TITLE_PATTERN);
            if (!match.Success)
            {
                // The fallback keeps the page title up to the " - Buzznet" suffix.
                return TextUtil.JustBefore(TextUtil.JustAfter(pageData, @"<title>", "</title>"), @" - Buzznet");
            }
            return match.Groups[1].Value;
        }


        #endregion
        #region from VideoDownloaderBase

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation(@"http://www.buzznet.com"); }
        }

        #endregion
    }
}
