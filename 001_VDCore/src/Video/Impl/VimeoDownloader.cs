/*
 * Builds a Vimeo playback URL by one of two routes. When the page's first data="..." attribute
 * carries a clip_id, that loader path is rewritten into a moogaloop load URL, fetched as XML, and
 * its request signature and expiry go into a play URL. Otherwise the clip id comes from an input
 * with id clip_id, and the page's signature and timestamp fill an HTML5 redirect template. If
 * neither route finds a clip id, mappedURL is still null when wrapped.
 */
using System;
using System.Text;
using System.Windows;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace VD.Core.Video.Impl
{
	public class VimeoDownloader:BaseVideoDownloader
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public const string SiteName = "Vimeo";
		/// <summary>
		/// Matches vimeo.com in any letter case, either with an optional slash at the end of the
		/// input or followed by a seven-digit path.
		/// </summary>
		public const string URL_PATTERN = @"(?:[Vv][Ii][Mm][Ee][Oo]\.[Cc][Oo][Mm](/){0,1}$.*)|(?:[Vv][Ii][Mm][Ee][Oo]\.[Cc][Oo][Mm]/\d{7})";

		private const string CLIPID_PATTERN = @"<input(?<att> [\w]*=""[\w]*"")*(?<clipid> value=""[0-9a-z]*"")\k<att>*(?: id=""clip_id"")\k<att>* \/\>";
		private const string HTML5_URL_TEMPLATE = @"http://player.vimeo.com/play_redirect?quality=sd&codecs=h264&clip_id={0}&time={1}&sig={2}&type=html5_desktop_local";

		protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");
			videoTitle = GetTitle(pageData);
			string mappedURL = null;
			string loaderURL = TextUtil.JustAfter(pageData, " data=\"", "\">");
			string clipId = TextUtil.JustAfter(loaderURL, "clip_id=", "&");
			if (string.IsNullOrEmpty(clipId))
			{
				// The information was not found in data=" so let's try to get other values
				Match clipMatch = Regex.Match(pageData, CLIPID_PATTERN);
				if (clipMatch != null && clipMatch.Success)
				{
					// The clipid group holds ' value="..."', so the quoted value is cut out of it.
					clipId = TextUtil.JustAfter(clipMatch.Groups["clipid"].Value, "value=\"", "\"");
					string sig = TextUtil.JustAfter(pageData, "\"signature\":\"", "\"");
					string timeStamp = TextUtil.JustAfter(pageData, "\"timestamp\":", ",");
					mappedURL = string.Format(HTML5_URL_TEMPLATE,clipId, timeStamp, sig);
				}
			}
			else
			{
				loaderURL = loaderURL.Replace("moogaloop_local.swf?clip_id=" + clipId, "moogaloop/load/clip:" + clipId + "/local/?");
				loaderURL = loaderURL.Replace("?&", "?");
				loaderURL = "http://vimeo.com" + loaderURL;

				WebRequest request = WebRequest.Create(loaderURL);
				XElement loaded;
				using (WebResponse response = request.GetResponse())
				using (StreamReader sourceReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				using (XmlTextReader xmlReader = new XmlTextReader(sourceReader))
				{
					// Clearing the resolver stops the reader from fetching external DTDs or
					// entities.
					xmlReader.XmlResolver = null;
					loaded = XElement.Load(xmlReader);
				}
				XElement info = XElement.Parse(loaded.ToString());
				// Both elements must be present in the response, or .Value on the missing one
				// throws.
				var request_signature = info.Element("request_signature").Value;
				var request_signature_expires = info.Element("request_signature_expires").Value;
				mappedURL = "http://vimeo.com/moogaloop/play/clip:" + clipId + "/" + request_signature + "/" + request_signature_expires + "/?q=sd&type=local";
			}
			return new ResourceLocation(mappedURL);
		}

		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			return TextUtil.JustAfter(pageData, "<title>", "</title>");
		}

		public static ResourceLocation MainPageOfServer
		{
			get { return new ResourceLocation("http://vimeo.com/"); }
		}
	}

}
