/*
 * Builds a MyVideo .flv address from the page's image_src thumbnail link rather than from player
 * data; the title is the decoded title tag.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using NLog;

namespace VD.Core.Video.Impl
{
	public class MyVideoDownloader : BaseVideoDownloader
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "MyVideo";
		public const string URL_PATTERN = @"(http://)?([a-z0-9]*\.)*myvideo\.de/watch/[0-9]*/.*";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			videoTitle = GetTitle(pageData);
			string thumbnailUrl = TextUtil.JustAfter(pageData, "<link rel='image_src' href='", "'");
			// Example: a link ending in thumbs/123_4.jpg becomes .../123.flv, because "thumbs/" is
			// removed and any "_digits.jpg" is replaced by ".flv".
			string result = thumbnailUrl.Replace("thumbs/", string.Empty);
			result = Regex.Replace(result, "_[0-9]+\\.jpg", ".flv");
			return new ResourceLocation(result);
		}

		protected override string GetTitle(string pageData)
		{
			// Decoded so entities such as &amp; show as plain characters.
			return HttpUtility.HtmlDecode(TextUtil.JustAfter(pageData, "<title>", "</title>"));
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://www.myvideo.de");}
		}

	}

}
