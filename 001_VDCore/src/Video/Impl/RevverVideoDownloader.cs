/*
 * Resolves a Revver video to the href of the page's share-download anchor, with the title from the
 * meta title tag and .mov as the default file extension.
 */
using System.Text;
using System.Text.RegularExpressions;
using WPFLocalization;
using NLog;

namespace VD.Core.Video.Impl
{
	public class RevverVideoDownloader : BaseVideoDownloader
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "Revver";
		public const string URL_PATTERN = @"(http://)?.*revver\.com\/video/[0-9]*/";
		/// <summary>
		/// Group 1 captures an http or https URL; the href must be directly followed by
		/// id="share-download", and its last character cannot be punctuation such as '.', ',', ';',
		/// ':', '?' or '!'.
		/// </summary>
		private const string DOWNLOADURL_EXP = "<a href=\"((https?)://[-a-zA-Z0-9+&@#/%?=~_|!:,.;]*[-a-zA-Z0-9+&@#/%=~_|])\" id=\"share-download\">";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
			Match downloadMatch = Regex.Match(pageData, DOWNLOADURL_EXP);
			if (downloadMatch.Success)
				return new ResourceLocation(downloadMatch.Groups[1].Value);
			// Thrown when no such anchor is found in the page.
			throw new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			return TextUtil.JustAfter(pageData, "<meta name=\"title\" content=\"", "\"");
		}

		public override string DefaultVideoExtension
		{
			get
			{
				return ".mov";
			}
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://revver.com/"); }
		}
	}

}
