/*
 * Shared helpers: extension methods that step through video quality levels, append lists, turn
 * page titles into usable file names and write encoded text to streams, plus a shell launcher and
 * country lookups. Country prefers the country that Ip2coutry resolves for the public IP and falls
 * back to the current region. NationId turns that code into a RegionInfo GeoId.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Interop;
using VD.Core.Common;

namespace VD.Core
{
	public static class Utils
	{
		#region Constants
		/// <summary>
		/// Matches numeric character references with at least two decimal digits and captures the
		/// number, as in &amp;#39;.
		/// </summary>
		private const string HTML_ESCAPE_EXPRESSION = "&#(?<charNumber>[0-9]{2,});";
		/// <summary>
		/// Applied in array order, one replacement per entry, so &amp;amp;lt; becomes &amp;lt; and
		/// then &lt; because &amp;lt; comes after &amp;amp;, while &amp;amp;quot; stops at
		/// &amp;quot; since &amp;quot; is handled earlier.
		/// </summary>
		private static KeyValuePair<string, string>[] ESCAPES = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("&euro;", "€"),
                new KeyValuePair<string, string>("&nbsp;", " "),
                new KeyValuePair<string, string>("&quot;", "\""),
                new KeyValuePair<string, string>("&amp;", "&"),
                new KeyValuePair<string, string>("&lt;", "<"),
                new KeyValuePair<string, string>("&gt;", ">"),
                new KeyValuePair<string, string>("&iexcl;", "¡"),
                new KeyValuePair<string, string>("&cent;", "¢"),
                new KeyValuePair<string, string>("&pound;", "£"),
                new KeyValuePair<string, string>("&curren;", "¤"),
                new KeyValuePair<string, string>("&yen;", "¥"),
                new KeyValuePair<string, string>("&brvbar;", "¦"),
                new KeyValuePair<string, string>("&sect;", "§"),
                new KeyValuePair<string, string>("&uml;", "¨"),
                new KeyValuePair<string, string>("&copy;", "©"),
                new KeyValuePair<string, string>("&ordf;", "ª"),
                new KeyValuePair<string, string>("&not;", "¬"),
                new KeyValuePair<string, string>("&reg;", "®"),
                new KeyValuePair<string, string>("&macr;", "¯"),
                new KeyValuePair<string, string>("&deg;", "°"),
                new KeyValuePair<string, string>("&plusmn;", "±"),
                new KeyValuePair<string, string>("&sup2;", "²"),
                new KeyValuePair<string, string>("&sup3;", "³"),
                new KeyValuePair<string, string>("&micro;", "µ"),
                new KeyValuePair<string, string>("&para;", "¶"),
                new KeyValuePair<string, string>("&middot;", "·"),
                new KeyValuePair<string, string>("&raquo;", "»")
            };

		#endregion Constants

		#region Fields
		static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		#endregion Fields

		/// <summary>
		/// Which stream of a site a location is, when the site names no quality
		/// </summary>
		public enum KbpsPriority
		{
			high,
			max
		}

		#region Extentions
		/// <summary>
		/// Get the next available quality level or int.MaxValue if the quality is already the lowest
		/// </summary>
		/// <param name="quality">The current quality</param>
		/// <returns></returns>
		public static int NextQualityLevel(this VideoQuality quality)
		{
			// Starts at int.MaxValue and keeps the smallest enum value greater than the current
			// one: with values 0, 10 and 20, quality 10 gives 20, and quality 20 gives
			// int.MaxValue.
			int nextQuality = int.MaxValue;
			foreach (VideoQuality q in Enum.GetValues(typeof(VideoQuality)))
				if ((int)q > (int)quality && (int)q < nextQuality)
					nextQuality = (int)q;

			return nextQuality;
		}

		/// <summary>
		/// Add sequence 
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="thisList"></param>
		/// <param name="list"></param>
		public static void Add<T>(this IList<T> thisList, IList<T> list)
		{
			// Appends in order without checking for duplicates; a null list makes the foreach
			// throw NullReferenceException.
			foreach (var item in list)
				thisList.Add(item);
		}

		/// <summary>
		/// Get valid file name
		/// </summary>
		/// <param name="title"></param>
		/// <returns></returns>
		public static string FormatFileName(this string title)
		{
			if (!string.IsNullOrEmpty(title))
			{
				// HtmlDecode resolves ordinary entities first; the regex then handles references
				// that were encoded twice, so &amp;#39; decodes to &#39; and then to an
				// apostrophe.
				string str = System.Web.HttpUtility.HtmlDecode(title);
				foreach (Match match in Regex.Matches(str, HTML_ESCAPE_EXPRESSION))
					try
					{
						// Casting to char wraps values above 65535 instead of failing; int.Parse
						// throws on digit runs too long for an int, and the catch then removes the
						// reference.
						str = str.Replace(match.Value, new string((char)int.Parse(match.Groups["charNumber"].Value), 1));
					}
					catch
					{
						try
						{
							str = str.Replace(match.Value, string.Empty);
						}
						catch { }
					}

				foreach (KeyValuePair<string, string> pair in ESCAPES)
					str = str.Replace(pair.Key, pair.Value);

				// Every character returned by Path.GetInvalidFileNameChars, such as a quote
				// produced above, becomes a space.
				char[] invalidName = Path.GetInvalidFileNameChars();
				foreach (char s in invalidName)
					str = str.Replace(s, ' ');

				return str;
			}
			// Null and empty titles both give an empty string.
			return string.Empty;
		}
		
		/// <summary>
		/// Write text to the storage stream using encode
		/// </summary>
		/// <param name="targetStream"></param>
		/// <param name="str"></param>
		/// <param name="e"></param>
		public static void Write(this Stream targetStream, string str, System.Text.Encoding e)
		{
			// GetBytes produces no byte-order mark, so the stream receives exactly the encoded
			// characters in one write.
			var data = e.GetBytes(str);
			targetStream.Write(data, 0, data.Length);
		}

		#endregion Extentions

		/// <summary>
		/// Open it by shell
		/// </summary>
		/// <param name="cmd"></param>
		public static void OpenByShell(string cmd)
		{
            logger.Trace("OpenByShell");
			// Null or empty commands are ignored; exceptions from Process.Start reach the caller.
			if (!string.IsNullOrEmpty(cmd))
				Process.Start(cmd);
		}

        public static string NationId
		{
			get
			{
				string id = null;

				try
				{
					// Country is recomputed on every access; any failure, including a code
					// RegionInfo rejects, leaves id null.
					RegionInfo ri = new RegionInfo(Utils.Country);
					id = ri.GeoId.ToString();
				}
				catch { }

				return id;
			}
		}

		public static string Country
		{
			get
			{
				string countryCode = null;
				// The public address lookup comes first; an empty address or an empty lookup
				// result falls through to the local region.
				string ip = Ip2coutry.PublicIpAddress;

				if (!string.IsNullOrEmpty(ip))
				{
					string country = Ip2coutry.Ip2Country(ip);
					if (!string.IsNullOrEmpty(country))
						countryCode = country;
				}

				if (string.IsNullOrEmpty(countryCode))
					countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName.ToLower();

				return countryCode;
			}
		}
	}
}
