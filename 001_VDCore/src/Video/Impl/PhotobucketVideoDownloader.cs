/*
 * Builds a Photobucket download location from a fetched page. The title comes from the media
 * heading and falls back to the page title. The video address is cut from the video_src link tag:
 * the code takes the part after "file=" and swaps the .flv extension for .mp4.
 */
using System;
using NLog;

namespace VD.Core.Video.Impl
{
	public class PhotobucketVideoDownloader : BaseVideoDownloader
	{
		public const string SiteName = "Photobucket";
		public const string URL_PATTERN = @"(http://)?([\w]*.)?\.photobucket\.com";
		const string TITLE_PATTERN = @"<h1><a class=""logo"" href="".*"" title="".*"">(.*)</a></h1>";

		private static Logger logger = LogManager.GetCurrentClassLogger();

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			videoTitle = GetTitle(pageData);
            string link = TextUtil.JustAfter(pageData, "<link rel=\"video_src\" href=\"", "\" />");
            link = link.Replace(".flv", ".mp4");
            // The .mp4 swap runs both before and after the cut at "file=", so the whole link and
            // the extracted address are both rewritten.
            string finalLink = TextUtil.JustAfter(link, "file=");
			finalLink = finalLink.Replace(".flv", ".mp4");
			return new ResourceLocation(finalLink);
		}

		protected override string GetTitle(string pageData)
		{
			string title = TextUtil.JustAfter(pageData, "<h2 id=\"mediaTitle\">", "</h2>");

			// An empty or null heading falls back to the full <title> text, which is returned
			// untrimmed.
			if (string.IsNullOrEmpty(title))
			{
				title = TextUtil.JustAfter(pageData, "<title>", "</title>");
			}

			return title;
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://media.photobucket.com"); }
		}
	}
}
