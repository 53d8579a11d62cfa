using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NLog;
using VD.Core.Video.Impl;

namespace VD.Core.Video
{
	/// <summary>
	/// A site downloader with the pattern of the page URLs it resolves (its URL_PATTERN).
	/// </summary>
	public class VideoDownloadHandler
	{
		private Regex urlPattern;

		internal VideoDownloadHandler(Type type)
		{
			Type = type;
			urlPattern = new Regex((string)type.GetField("URL_PATTERN", BindingFlags.Public | BindingFlags.Static).GetValue(null));
		}

		/// <summary>
		/// A BaseVideoDownloader subclass with a parameterless constructor.
		/// </summary>
		public Type Type { get; private set; }

		internal bool IsMatch(string url)
		{
			return urlPattern.IsMatch(url);
		}
	}

	/// <summary>
	/// The registry of the site downloaders.
	/// </summary>
	public static class VideoDownloadHandlers
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Tried in this order. Flickr and Photobucket match any page of their site, so they come
		/// last and a narrower pattern wins.
		/// </summary>
		private static readonly VideoDownloadHandler[] handlers = new Type[]
		{
			typeof(BlipTvVideoDownloader), typeof(BuzznetVideoDownloader), typeof(DailyMotionDownloader),
			typeof(DaleAlPlayVideoDownloader), typeof(ESPNDownloader), typeof(FaceBookVideoDownloader),
			typeof(FunnyOrDieVideoDownloader), typeof(GubaVideoDownloader), typeof(MegaVideoVideoDownloader),
			typeof(MevioVideoDownloader), typeof(MSNVideoDownloader), typeof(MtvVideoDownloader),
			typeof(MySpaceVideoDownloader), typeof(MyVideoDownloader), typeof(NetlogVideoDownloader),
			typeof(RedTubeDownloader), typeof(RevverVideoDownloader), typeof(SevenloadVideoDownloader),
			typeof(TangleVideoDownloader), typeof(TudouVideoDownloader), typeof(VBox7VideoDownloader),
			typeof(VeohVideoDownloader), typeof(VimeoDownloader), typeof(YahooVideoDownloader),
			typeof(YouTubeDownloader), typeof(YoukuVideoDownloader),
			typeof(FlickrVideoDownloader), typeof(PhotobucketVideoDownloader)
		}.Select(t => new VideoDownloadHandler(t)).ToArray();

		/// <summary>
		/// The handler of the first site whose pattern matches the page URL, or null.
		/// </summary>
		public static VideoDownloadHandler GetHandlerByURL(this string url)
		{
			logger.Trace("GetHandlerByURL url={0}", url);
			if (string.IsNullOrEmpty(url))
				return null;
			return handlers.FirstOrDefault(h => h.IsMatch(url));
		}
	}
}
