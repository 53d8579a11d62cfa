using System;
using System.Collections.Generic;

namespace VD.Core.Video
{
	/// <summary>
	/// A video page resolved into its stream and mirrors; kept with the task in tasks.xml.
	/// </summary>
	public class InitialResourceInfo
	{
		public InitialResourceInfo()
		{
			Mirrors = new List<ResourceLocation>();
		}

		public string Title { get; set; }

		/// <summary>
		/// The stream to download.
		/// </summary>
		public ResourceLocation MappedUrl { get; set; }

		/// <summary>
		/// The video page.
		/// </summary>
		public ResourceLocation OriginalURL { get; set; }

		public List<ResourceLocation> Mirrors { get; set; }

		/// <summary>
		/// When the page was resolved; the stream addresses of many sites expire.
		/// </summary>
		public DateTime Timestamp { get; set; }
	}
}
