/*
 * Resolves a Mevio page to its video file by reading the "flv" value embedded in the page HTML and
 * restoring escaped slashes. The title is taken from the page's title element.
 */
using System;
using System.Text;

using NLog;

using WPFLocalization;

namespace VD.Core.Video.Impl
{
	/// <summary>
	/// Mevio
	/// </summary>
	public class MevioVideoDownloader :
		BaseVideoDownloader
	{
		#region [Consts]

		public const string SiteName = "Mevio";
		/// <summary>
		/// Matches a mevio.com path with a word segment, then a digit segment, each ending in a
		/// slash, such as mevio.com/show/123/.
		/// </summary>
		public const string URL_PATTERN = @"(http://)?.*mevio\.com\/[\w]*/[0-9]*/";

		#endregion //Consts

		#region [Constructor]

		public MevioVideoDownloader()
		{
		}

		#endregion //Constructor

		#region [Properties]

		public static ResourceLocation MainPageOfServer
		{
			get
			{
				return	new ResourceLocation("http://www.mevio.com");
			}
		}

		#endregion //Properties

		#region [Protected methods]

		protected override ResourceLocation ResolveVideoURL(string url, 
		                                                    string pageData, 
		                                                    out string videoTitle)
		{
			logger.Trace("ResolveVideoURL");

			videoTitle = GetTitle(pageData);

			string fileURL = TextUtil.JustAfter(pageData,
			                                    "\"flv\":\"",
                                                "\""
                                                );

			// A page without an "flv" value leaves fileURL empty, which is raised as a localized
			// error instead of being returned.
			if (string.IsNullOrEmpty(fileURL) == true )
			{
				throw	new TelmeLinException(LocExtension.GetString("UnableToObtainInitialInfo"));
			}

			return	new ResourceLocation(fileURL.Replace("\\/","/"));
		}

		/// <summary>
		/// Returns the whole title text, so the sample below keeps its trailing " - Mevio".
		/// </summary>
		protected override string GetTitle(string pageData)
		{
			logger.Trace("GetTitle");
			
			//<title>2964 Official Trailer #2 - Mevio</title>

			return	TextUtil.JustAfter(pageData,"<title>","</title>");
		}

		#endregion //Protected methods

		private static	Logger	logger = LogManager.GetCurrentClassLogger();
	}
}
