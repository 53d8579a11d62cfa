/*
 * Resolves a Yahoo video page to a stream location. The video id is read from the page's player
 * script or, failing that, from a vid query parameter. It is sent to a playlist service whose XML
 * reply is scanned for the first stream item, and the APP and FULLPATH attributes of that item
 * form the result.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using VD.Core.Protocols;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using NLog;
namespace VD.Core.Video.Impl
{
	public class YahooVideoDownloader : BaseVideoDownloader
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "Yahoo";

		public const string URL_PATTERN = @"((https?://)?[\w.]*video\.yahoo\.com(/.*)*\?id=[0-9a-z]*)|((https?://)?[\w.]*[Vv][Ii][Dd][Ee][Oo]\.[Yy][Aa][Hh][Oo][Oo]\.[Cc][Oo][Mm]/network(/.*)*\?v=[0-9a-z]*)|((https?://)?[\w.]*video\.yahoo\.com/watch/[0-9a-z]*)";


		/// <summary>
		/// Lazy title group: with several h1 elements on the page, the match ends at the first
		/// closing tag after the title heading.
		/// </summary>
		public const string TitlePattern = @"<h1 id=""vidTitle_[0-9]*""(\w|[^>])*>(?<title>[\w\s\W]*?)</h1>";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
				
			string videoID = TextUtil.JustAfter(pageData, "so.addVariable(\"id\", \"", "\");");

			if (string.IsNullOrEmpty(videoID))
				videoID = TextUtil.JustAfter(pageData, "&vid=", "&");

			String strUrl = "http://cosmos.bcst.yahoo.com//up/yep/process/getPlaylistFOP.php?node_id=" + videoID;

			var req = System.Net.WebRequest.Create(strUrl);
			XElement xml;
			using (var resp = req.GetResponse())
			using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
			using (XmlTextReader xmlR = new XmlTextReader(sr))
			{
				// No resolver is set, so external entities and DTDs referenced in the reply are
				// not fetched.
				xmlR.XmlResolver = null;
				xml = XElement.Load(xmlR);
			}
			XElement data = XElement.Parse(xml.ToString());

			string start = string.Empty, finish = string.Empty;

			foreach (XElement e in data.Elements("SEQUENCE-ITEM"))
			{
				// An item without a TYPE attribute, or an S_STREAM item without a STREAM element
				// or its attributes, throws NullReferenceException.
				if (e.Attribute("TYPE").Value == "S_STREAM")
				{
					start = e.Element("STREAM").Attribute("APP").Value;
					finish = e.Element("STREAM").Attribute("FULLPATH").Value;
					break;
				}
			}
			// With no S_STREAM item both parts stay empty and the location has an empty URL.
			string result = start + finish;

			return new ResourceLocation(result);
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			string result;
			try
			{
				// Regex.Match throws ArgumentNullException, a kind of ArgumentException, when the
				// page is null; the fallbacks then try a bare h1 and the page title.
				result = Regex.Match(pageData, TitlePattern).Groups["title"].Value;
			}
			catch (ArgumentException)
			{ 
				result = null;
			}

			if (string.IsNullOrEmpty(result))
				result = TextUtil.JustAfter(pageData, "<h1>", "</h1>");
			
			if (string.IsNullOrEmpty(result))
				result = TextUtil.JustAfter(pageData, "<title>", "</title>");

			return result;
		}

		public static ResourceLocation MainPageOfServer
		{
			get
			{
				return new ResourceLocation("http://video.yahoo.com/");
			}
		}
	}
}
