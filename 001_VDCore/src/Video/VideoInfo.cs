namespace VD.Core.Video
{
	/// <summary>
	/// What a site's info document tells of a video: the stream to download, its other streams and
	/// the title.
	/// </summary>
	public class VideoInfo
	{
		public ResourceLocation MappedURL { get; set; }

		public ResourceLocation[] Mirrors { get; set; }

		public string Titile { get; set; }
	}

	/// <summary>
	/// A downloader that reads a site's info document (XML, JSON or a query string) into a VideoInfo.
	/// </summary>
	public interface IVideoInfoAnalyzer
	{
		VideoInfo ParseVideoInfo(string infoContent);

		/// <summary>
		/// Fetches the info document first.
		/// </summary>
		VideoInfo ParseVideoInfo(ResourceLocation infoURL);
	}

	/// <summary>
	/// Turns the URL of a video page into the form its site's page is fetched from.
	/// </summary>
	public interface IURLNormalizer
	{
		ResourceLocation NormalizeURL(ResourceLocation location);
	}
}
