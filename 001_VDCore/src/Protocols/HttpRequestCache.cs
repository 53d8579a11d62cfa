using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace VD.Core.Protocols
{
	/// <summary>
	/// Keeps the text of fetched pages in memory for a minute, keyed by URL, so one page is not
	/// fetched again while a video is resolved. A task renews its video info after a minute, so
	/// it then gets fresh pages.
	/// </summary>
	public class HttpRequestCache
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private static readonly TimeSpan LIFETIME = TimeSpan.FromMinutes(1);
		private static HttpRequestCache instance = new HttpRequestCache();

		private Dictionary<string, KeyValuePair<DateTime, string>> pages = new Dictionary<string, KeyValuePair<DateTime, string>>();

		public static HttpRequestCache Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The cached text, or null when the URL is not cached or its text has expired.
		/// </summary>
		public string Get(string url)
		{
			logger.Trace("Get url={0}", url);
			KeyValuePair<DateTime, string> page;
			lock (pages)
			{
				if (url != null && pages.TryGetValue(url, out page) && DateTime.Now - page.Key < LIFETIME)
				{
					return page.Value;
				}
			}
			return null;
		}

		public void Add(string url, string text)
		{
			logger.Trace("Add url={0}", url);
			lock (pages)
			{
				// Expired pages are dropped here, so the cache holds only the last minute's pages.
				foreach (string expired in pages.Where(p => DateTime.Now - p.Value.Key >= LIFETIME).Select(p => p.Key).ToList())
				{
					pages.Remove(expired);
				}
				pages[url] = new KeyValuePair<DateTime, string>(DateTime.Now, text);
			}
		}
	}
}
