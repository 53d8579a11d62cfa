/*
 * Resolves a Sevenload video in two fetches: a config URL is read from the page's flashVars
 * parameter, downloaded through ParseVideoInfo(ResourceLocation), and parsed for its first
 * location element, whose text is the media URL. The page title is kept unless empty, in which
 * case the config's title fills in. The URL overload fetches with GetData and hands the text to
 * the string overload, then lets the mapped URL and mirrors inherit the config URL's Referer.
 */
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using NLog;


namespace VD.Core.Video.Impl
{
	public class SevenloadVideoDownloader:BaseVideoDownloader,IVideoInfoAnalyzer
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "Sevenload";
		public const string URL_PATTERN = @"(http://)?([a-z0-9]*\.)*sevenload\.com/videos/[a-zA-Z0-9\-]*";
		
		private const string CONFIG_URL_PATTERN = "<location( [a-z][a-z0-9A-Z\\\"\\=]*)*>(?<configURL>[a-z\\:\\/\\.\\?_\\=0-9]*)</location>";

		#region BaseVideoDownloader Members

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
			string flashVars = TextUtil.JustAfter(pageData, "<param name=\"flashVars\" value=\"", "\" />");
			// configPath is URL-encoded inside flashVars and ends at the "&amp" entity, so it is
			// decoded before it is fetched.
			string configURL = HttpUtility.UrlDecode(TextUtil.JustAfter(flashVars, "configPath=", "&amp"));
			VideoInfo vInfo = this.ParseVideoInfo(new ResourceLocation(configURL));
			if (string.IsNullOrEmpty(videoTitle) && !string.IsNullOrEmpty(vInfo.Titile))
				videoTitle = vInfo.Titile;
			return vInfo.MappedURL;
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			return TextUtil.JustAfter(pageData, "<title>", "</title>");			
		}

		#endregion

		#region IVideoInfoAnalyzer Members

		public VideoInfo ParseVideoInfo(string infoContent)
		{
			logger.Trace("ParseVideoInfo");
			VideoInfo ret=new VideoInfo();
			MatchCollection configMatches = Regex.Matches(infoContent, CONFIG_URL_PATTERN);

			ret.Titile = TextUtil.JustAfter(infoContent, "<title>", "</title>");
			// Groups[2] is the named configURL group, since .NET numbers named groups after the
			// single unnamed group; with no location match, indexing [0] throws.
			ret.MappedURL = new ResourceLocation(configMatches[0].Groups[2].Value);

			return ret;
		}

		public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
		{
			logger.Trace("ParseVideoInfo URL");
			VideoInfo ret = new VideoInfo();
			string infoContent = GetData(infoURL);
			// When GetData returns null, the result has no mapped URL or mirrors, so
			// ResolveVideoURL returns null.
			if(infoContent!=null)
			{
				ret = ParseVideoInfo(infoContent);
				if (infoURL != null)
				{
					// A referer already set on a location is kept; only missing ones take
					// infoURL's.
					if (ret.MappedURL != null && ret.MappedURL.Referer == null)
						ret.MappedURL.Referer = infoURL.Referer;
					if (ret.Mirrors != null)
					{
						foreach (ResourceLocation URL in ret.Mirrors)
						{
							if (URL != null && URL.Referer == null)
								URL.Referer = infoURL.Referer;
						}
					}
				}
			}
			else
			{
				ret.Mirrors = null;
				ret.MappedURL = null;
			}
			return ret;
		}

		#endregion

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://sevenload.com/"); }
		}
	}

}
