/*
 * Resolves a page on one video site into a direct video address. The title is the title-tag text
 * before ' - www', and the address joins a fixed content host path with the file parameter of the
 * page's video_src link.
 */
using NLog;
using System.Web;

namespace VD.Core.Video.Impl
{
    public class DaleAlPlayVideoDownloader : BaseVideoDownloader
    {
        public const string SiteName = "Dale Al Play";
        public const string URL_PATTERN = @"(?:[Dd][Aa][Ll][Ee][Aa][Ll][Pp][Ll][Aa][Yy]\.[Cc][Oo][Mm]/informaciondecontenido.php\?con=)(\w[\w|-]*)";

        static Logger logger = LogManager.GetCurrentClassLogger();

        public static ResourceLocation MainPageOfServer
        {
            get { return new ResourceLocation("http://www.dalealplay.com"); }
        }

        protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
        {
            logger.Trace("ResolveVideoURL");

            videoTitle = GetTitle(pageData);

            string vidUrl = "http://video-00.dalealplay.com/contenidos4/" + TextUtil.JustAfter(pageData, "<link rel=\"video_src\" href=\"http://www.dalealplay.com/video.swf?file=", "&");
            // Decoding runs on the joined string, so escapes inside the file parameter, such as
            // %2F, become plain characters in the final address.
            return new ResourceLocation(HttpUtility.UrlDecode(vidUrl));
        }

        protected override string GetTitle(string pageData)
        {
            logger.Trace("GetTitle");

            return TextUtil.JustAfter(pageData, "<title>", " - www");
        }
    }
}
