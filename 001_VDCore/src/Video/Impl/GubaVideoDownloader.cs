/*
 * Resolves a Guba watch-page URL to a media URL. ResolveVideoURL takes the title from the page
 * HTML and pulls the video id from the page URL. It then fetches the player configuration for that
 * id, and ParseVideoInfo reads the "url" field from it and unescapes its slashes.
 */
using System.Text;
using System.Text.RegularExpressions;

using NLog;
using WPFLocalization;

namespace VD.Core.Video.Impl
{
	/// <summary>
	/// Guba
	/// </summary>
	public class GubaVideoDownloader :
		BaseVideoDownloader,
		IVideoInfoAnalyzer
	{
		#region [Consts]

		public const string SiteName = "Guba";
		public const string URL_PATTERN = @"(http://)?.*guba\.com/watch/(?<videoid>[a-z0-9]*)/";

		private const string INFO_URL_TEMPLATE = @"http://www.guba.com/playerConfig?bid={0}";

		#endregion //Consts

		#region [Constructor]

		public GubaVideoDownloader()
		{
		}

		#endregion //Constructor

		#region [Properties]

		public static ResourceLocation MainPageOfServer
		{
			get
			{
				return	new ResourceLocation("http://www.guba.com");
			}
		}

		#endregion //Properties

		#region [Protected methods]

		protected override ResourceLocation ResolveVideoURL(string url, 
		                                                    string pageData, 
		                                                    out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");

			videoTitle = GetTitle(pageData);

			Match	objMatch = Regex.Match(url,URL_PATTERN);

			if (objMatch.Success == false )
			{
				throw	new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));
			}

			VideoInfo info = ParseVideoInfo(new ResourceLocation(string.Format(GubaVideoDownloader.INFO_URL_TEMPLATE,
			                                                            objMatch.Groups[2].Value)));
			
			// MappedURL is null when GetData returned null for the configuration URL, and that
			// null is passed on.
			return	info.MappedURL;
		}

		/// <summary>
		/// Returns the text between the quote opening the description content and the next single
		/// quote, so the sample below yields Circe.
		/// </summary>
		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");

			//<meta name="description" content="'Circe' Music Video by Poets Of The Fall | Guba
			//- 200+ Step-By-Step Music Video Tutorials | Watch Guba.com Music Videos">

			return	TextUtil.JustAfter(pageData,
			                           "<meta name=\"description\" content=\"'",
			                           "'"
			                          );
		}

		#endregion //Protected methods

		#region [IVideoInfoAnalyzer interface members]

		public VideoInfo ParseVideoInfo(string infoContent)
		{
			logger.Trace("ParseVideoInfo");

			// {"guid":"lucky_101234","title":"Beware the Morgenstern",
			//"url":"http:\/\/tqprod-vh.akamaihd.net\/i\/video\/enc\/guba\/2007\/06\/18\/lucky\/guba_flash2007618_Lucky_10.mp4,.600x450_900_b.mp4,.600x450_650_b.mp4,.400x300_550_b.mp4,.400x300_350_b.mp4,.200x150_250_b.mp4,.320x240_150_b.mp4,.f4v.csmil\/master.m3u8","cdn":"akama","module":

			return	new VideoInfo()
			{
				MappedURL	=	new ResourceLocation(TextUtil.JustAfter(infoContent,
				                                                   "\"url\":\"",
				                                        			"\"").Replace("\\/","/"))
			};
		}

		/// <summary>
		/// Downloads the document with GetData and delegates to the string overload; a null
		/// download gives a VideoInfo with null Mirrors and MappedURL.
		/// </summary>
		public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
		{
			logger.Trace("ParseVideoInfo URL");

			VideoInfo	videoInfo = new VideoInfo();

			string	infoContent = GetData(infoURL);

			if (infoContent != null)
			{
				videoInfo = ParseVideoInfo(infoContent);
			}
			else
			{
				videoInfo.Mirrors = null;
				videoInfo.MappedURL = null;
			}
			
			return videoInfo;
		}

		#endregion //IVideoInfoAnalyzer interface members

		private static	Logger	logger = LogManager.GetCurrentClassLogger();
	}
}
