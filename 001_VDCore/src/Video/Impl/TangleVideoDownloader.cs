/*
 * Resolves a Tangle video either through an XML playlist named by flashvars.playlistPath, whose
 * filelocation element holds the video URL, or, when that path is absent or empty, from the file
 * parameter of a flashvars attribute in the page. The title is the h1 text without its " - posted
 * by" suffix.
 */
using System;



namespace VD.Core.Video.Impl
{
	public class TangleVideoDownloader : BaseVideoDownloader, IVideoInfoAnalyzer
	{
		public const string SiteName = "Tangle";
		public const string URL_PATTERN = @"(http://)?.*tangle\.com\/view_video\?viewkey=\w*";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			videoTitle = GetTitle(pageData);

			string playlistURL = TextUtil.JustAfter(pageData, "flashvars.playlistPath = '", "'");
			if(!string.IsNullOrEmpty(playlistURL))
			{
				return ParseVideoInfo(new ResourceLocation(playlistURL)).MappedURL;
			}
			else
			{
				string flashvars = TextUtil.JustAfter(pageData, "flashvars=\"", "\"");
				// The file value is taken from after "&file=" up to the next '&'.
				return new ResourceLocation(TextUtil.JustAfter(flashvars, "&file=", "&"));
			}
		}

		protected override string GetTitle(string pageData)
		{
			string title = TextUtil.JustAfter(pageData, "<h1>", "</h1>");
			// Example: "Clip - posted by sam" gives "Clip"; because the index must be above 0, a
			// title that begins with the suffix is kept whole.
			int suffixIndex = title.IndexOf(" - posted by");
			if (suffixIndex > 0) 
			{
				return title.Substring(0, suffixIndex);
			}
			return title;
		}
	
		#region IVideoInfoAnalyzer Members

		public VideoInfo ParseVideoInfo(string infoContent)
		{
			VideoInfo ret = new VideoInfo();

			ret.MappedURL = new ResourceLocation(TextUtil.JustAfter(infoContent, "<filelocation>", "</filelocation>"));
			ret.Titile = TextUtil.JustAfter(infoContent, "<title><![CDATA[", "]]></title>");

			return ret;
		}

		public VideoInfo ParseVideoInfo(ResourceLocation infoURL)
		{
			return ParseVideoInfo(GetData(infoURL));
		}

		#endregion

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://www.tangle.com/"); }
		}
	}

}
