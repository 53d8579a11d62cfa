/*
 * Pulls a direct video link out of an MSN watch page by scanning the HTML for inline objects of
 * the form {formatCode: N, url: '...'} and keeping the one with format code 1003. The title is the
 * first h1 heading, HTML-decoded, or else the title tag.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WPFLocalization;
using NLog;

namespace VD.Core.Video.Impl
{
	public  class MSNVideoDownloader:BaseVideoDownloader
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "MSN";
		public const string URL_PATTERN = @"(http://)?video\.(.*\.)*msn\.com/watch/video";
	
		private const string VideoURLPattern = @"{formatCode: [0-9]*, url: '[a-zA-Z0-9\\\.\-_]*'}";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
			MatchCollection videoObjectMatches = Regex.Matches(pageData, VideoURLPattern);
			string realURL = null;
			foreach (Match m in videoObjectMatches)
			{
				string videoObject = m.Value;
				// Each object with code 1003 overwrites realURL, so the last one in the page wins;
				// other codes are skipped.
				if (videoObject.Contains("formatCode: 1003"))
				{
					realURL = TextUtil.JustAfter(videoObject, "url: '","'");
				}
			}
			if(!string.IsNullOrEmpty(realURL))
				return new ResourceLocation(realURL.Replace("\\x3a", ":").Replace("\\x2f", "/"));
			// Reached when no 1003 object was found or its url was empty.
			throw new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));			
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			Match titleMatch = Regex.Match(pageData, @"<h1[^>]*>(.*?)</h1>");
			if(titleMatch.Success)
				return System.Web.HttpUtility.HtmlDecode(titleMatch.Groups[1].Value);
			return TextUtil.JustAfter(pageData, "<title>", "</title>");			
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://video.xin.msn.com"); }
		}
	}

}
