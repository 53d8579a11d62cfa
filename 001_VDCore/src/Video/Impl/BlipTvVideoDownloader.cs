/*
 * Resolves a Blip.tv page to its media file and its title. The media URL is read from the
 * setPrimaryMediaUrl call in the page script. Both info-parsing interface methods throw
 * NotSupportedException.
 */
using System;
using System.Web;

namespace VD.Core.Video.Impl
{
    using NLog;

    public class BlipTvVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer
    {
       
        public const string SiteName = "Blip.Tv";

        /// <summary>
        /// Letters are matched one by one as upper or lower case instead of with an ignore-case
        /// option. Inside the class the '|' is literal, so a slug such as "my-show-123" after
        /// "blip.tv/file/" is captured.
        /// </summary>
        public const string URL_PATTERN = @"(?:[Bb][Ll][Ii][Pp]\.[Tt][Vv]/file/)(\w[\w|-]*)";


        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");

            videoTitle = GetTitle(pageData);

            // Stops at "?", so any query string on the media URL is dropped before the URL is
            // decoded.
            string videoFile = TextUtil.JustAfter(pageData, "setPrimaryMediaUrl(\"", "?");

            return new ResourceLocation(HttpUtility.UrlDecode(videoFile));
        }


        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");

            // Tabs and line feeds inside the title element are removed. Carriage returns and
            // spaces are kept.
            return TextUtil.JustAfter(pageData, "<title>", "</title>").Replace("\t", string.Empty).Replace("\n", string.Empty);

        }

        public VideoInfo ParseVideoInfo(string infoContent)
        {
            throw new NotSupportedException();
        }

        public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
        {
            throw new NotSupportedException();
        }

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://www.blip.tv"); }
        }

        public BlipTvVideoDownloader()
        {
        }

        /// <summary>
        /// Declared with new, so this class logs under its own logger and does not use the
        /// inherited one.
        /// </summary>
        private new static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
