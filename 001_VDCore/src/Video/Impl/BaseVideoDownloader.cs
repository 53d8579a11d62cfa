/*
 * Base for site-specific video downloaders: it fetches a video page, lets a subclass pull the real
 * stream location and title out of it, and remembers that location so later stream requests go to
 * the video rather than the page. GetInitialResourceInfo must run before CreateStream for the
 * mapping to apply, and each call replaces it in a single field. A video cache keyed by page URL
 * and quality can answer instead of the network.
 */
using System;
using System.IO;
using System.Diagnostics;
using VD.Core.Protocols;
using VD.Core.VideoCaching;
using NLog;

namespace VD.Core.Video.Impl
{
	public abstract class BaseVideoDownloader : HttpProtocolProvider, IURLNormalizer 
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private ResourceLocation mappedUrl;

		#region abstract
		protected abstract ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle);
		protected abstract string GetTitle(string pageData);
		#endregion

		/// <summary>
		/// Default for sites without mirrors: reports none and defers to the three-argument
		/// resolver.
		/// </summary>
		protected virtual ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle, out ResourceLocation[] mirrors)
		{
			logger.Trace("ResolveVideoURL url={0}", url);

			mirrors = null;
			return ResolveVideoURL(url, pageData, out videoTitle);
		}

		public override Stream CreateStream(ResourceLocation rl, long initialPosition, long endPosition)
		{
			logger.Trace("CreateStream rl={0} initialPosition={1} endPosition={2}", rl, initialPosition, endPosition);
			// Once mapped, the stream URL replaces whatever location is passed in; the overload
			// with contentType is not redirected, so GetData still reaches the given page.
			return base.CreateStream(mappedUrl ?? rl, initialPosition, endPosition);
		}

		public InitialResourceInfo GetInitialResourceInfo(ResourceLocation rl) 
		{
			logger.Trace("GetVideoResourceInfo rl={0}", rl);

			VideoCacheItem cacheItem = VideoCache.Instance.GetCacheItem(rl.URL, (VideoQuality)rl.VideoStreamQuality);
			if (cacheItem == null)
			{
				// Cleared first so that if normalizing, fetching or resolving throws, no earlier
				// video's mapping remains.
				this.mappedUrl = null;
				string title;
				string pageData = GetData(NormalizeURL(rl));

				ResourceLocation[] mirrors;
				this.mappedUrl = ResolveVideoURL(rl.URL, pageData, out title, out mirrors);
				InitialResourceInfo info = new InitialResourceInfo
				{
					Title = RemoveIncompatibleSymbols(title),
					MappedUrl = mappedUrl,
					OriginalURL = rl
				};
				if (mirrors != null)
				{
					foreach (ResourceLocation mirror in mirrors)
					{
						if (mirror != null)
						{
							info.Mirrors.Add(mirror);
						}
					}
				}
				info.Timestamp = DateTime.Now;
				return info;
			}
			else
			{
				// A cache hit skips the network entirely; the cached stream URL is also the only
				// mirror, and mappedUrl is cleared so no earlier video's mapping is left.
				this.mappedUrl = null;
				InitialResourceInfo info = new InitialResourceInfo
				{
					MappedUrl = new ResourceLocation(cacheItem.VideoFileURL, cacheItem.QualityIndex),
					OriginalURL = rl,
					Title = cacheItem.Caption
				};
				info.Mirrors.Add(info.MappedUrl);
				return info;
			}
		}

		private string RemoveIncompatibleSymbols(string title)
		{
			logger.Trace("RemoveIncompatibleSymbols");
			// Strips or replaces characters unusable in file names and leftover HTML entities,
			// e.g. "a/b: c?" becomes "a-b c". The \n-style patterns match a literal backslash
			// followed by a letter, not line breaks, and run before the lone backslash is
			// replaced.
			return title.Replace("/", "-").Replace(":", String.Empty).Replace("&amp;", String.Empty).Replace("quot;", String.Empty).Replace(".com", "com").Replace("|", string.Empty).Replace("?", string.Empty)
				.Replace("\\n", string.Empty).Replace("\\r", string.Empty).Replace("\\r\\n", string.Empty).Replace("\\n\\r", string.Empty).Replace("\\t", string.Empty)
				.Replace("&nbsp;", " ").Replace("&#39;", "'").Replace("\\", "-").Replace("\"", "-").Replace("<", "-").Replace(">", "-").Trim();
		}

		public String GetVideoTitle(String url) 
		{
			logger.Trace("GetTitle");
			ResourceLocation rl = NormalizeURL(new ResourceLocation(url));
			// The cache lookup uses the raw URL, while the page fetch uses the normalized one.
			String result = VideoCache.Instance.GetCacheItemCaption(url);
			if (String.IsNullOrEmpty(result)) {
				result = GetTitle(GetData(rl));
			}
			return result;
		}

		public virtual ResourceLocation NormalizeURL(ResourceLocation location) 
		{
			logger.Trace("NormalizeURL");
			return location;
		}

		public virtual string DefaultVideoExtension
		{
			get
			{
				return ".flv";
			}
		}
	}
}
