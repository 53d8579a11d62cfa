/*
 * Resolves a Flickr video in two steps. The photo page gives a secret from its video_src link and
 * a node id, which fill a playlist URL. The APP and FULLPATH attributes of that playlist are then
 * joined into the stream location.
 */
using VD.Core.Protocols;
using System;
using System.Text.RegularExpressions;
using System.Web;
using NLog;
namespace VD.Core.Video.Impl
{
	public class FlickrVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer
	{
		public const string SiteName = "Flickr";

		public const string URL_PATTERN = @"(http://)?.*flickr\.com/.*$";
		private const string TITLE_EXP = @"<h1\s+id=""title[^<>]+>\s*([^<>""]+)\s*</h1>";
		private const string INFO_URL = "http://www.flickr.com/video_playlist.gne?node_id={0}&secret={1}";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			videoTitle = GetTitle(pageData);
			String info = TextUtil.JustAfter(pageData, @"<link rel=""video_src"" href=""", @"""");
			String secret = TextUtil.JustAfter(info, "photo_secret=", "&");
			String node = TextUtil.JustAfter(pageData, "\"tagdiv", "\"");
			ResourceLocation infoURL = new ResourceLocation(String.Format(INFO_URL, node, secret));
			// Only the mapped URL of the playlist is used; the title comes from the page.
			return ParseVideoInfo(infoURL).MappedURL;
		}

		protected override string GetTitle(string pageData)
		{
			Match match = Regex.Match(pageData, TITLE_EXP);
			// With no match, group 1 is empty, so the title is an empty string rather than null.
			return match.Groups[1].Value;
		}

		#region IVideoInfoAnalyzer Members

		public VideoInfo ParseVideoInfo(string infoContent)
		{
			return new VideoInfo
			{
				MappedURL = new ResourceLocation(TextUtil.JustAfter(infoContent, "APP=\"", "\"") + HttpUtility.HtmlDecode(TextUtil.JustAfter(infoContent, "FULLPATH=\"", "\""))),
				Titile = TextUtil.JustAfter(infoContent, "<TITLE>", "</TITLE>")
			};
		}

		public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
		{
			return ParseVideoInfo(GetData(infoURL));
		}

		#endregion

		public static ResourceLocation MainPageOfServer
		{
			get
			{
				return new ResourceLocation("http://www.flickr.com");
			}
		}
	}
}
