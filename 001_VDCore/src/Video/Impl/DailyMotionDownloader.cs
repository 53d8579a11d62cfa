using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;

using NLog;

using VD.Core.Integration;
using VD.Core.Common;
namespace VD.Core.Video.Impl
{
  /// <summary>
  /// Defines the downloader for files from www.dailymotion.com
  /// </summary>
  public class DailyMotionDownloader : BaseVideoDownloader
  {
    #region Static variables
    private static Logger logger = LogManager.GetCurrentClassLogger();
    #endregion

    #region Constants
    /// <summary>
    /// Name of the site where video resides
    /// </summary>
    public const string SiteName = "DailyMotion";

    /// <summary>
    /// URL pattern for the page where video resides
    /// </summary>
    public const string URL_PATTERN = @"(?:[Dd][Aa][Ii][Ll][Yy][Mm][Oo][Tt][Ii][Oo][Nn]\..*video.(\w[\w|-]*))";

    private const string VIDEO_INFO_URL = "http://pub.tvigle.ru/xml/index.php?";
    private const string DATA_PARSE_EXPRESSION = @"((?<value>[-a-zA-Z0-9+&#/%?=~_!:,.;]*)@{2,2}(?<name>[\w+&#/%?=\-~_!:,.;]*)\|{0,2})";
    #endregion

    #region Methods
    /// <summary>
    /// Returns location of video found at specified URL and its title.
    /// </summary>
    /// <param name="url">Video page URL</param>
    /// <param name="pageData">HTML code of page</param>
    /// <param name="videoTitle">Title of the video</param>
    /// <param name="mirrors">Mirrors of video found at the specified URL</param>
    /// <returns>Video location</returns>
    protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle, out ResourceLocation[] mirrors)
    {
      logger.Trace("ResolveVideoURL");

      // preset the video title
      videoTitle = GetTitle(pageData);

      // The player's "video" variable is URL-decoded before the pairs are parsed.
      string videoVariable = HttpUtility.UrlDecode(TextUtil.JustAfter(pageData, "addVariable(\"video\", \"", "\");"));

      // preset the video source to empty string
      string videoSrc = string.Empty;

      IList<ResourceLocation> mirrorsList = new List<ResourceLocation>();

      if (!string.IsNullOrEmpty(videoVariable))
      {
        try
        {
          MatchCollection matches = Regex.Matches(videoVariable, DATA_PARSE_EXPRESSION);
          if (matches.Count > 0)
          {
            foreach (Match m in matches)
            {
              string itemName = m.Groups["name"].Value;
              string itemValue = m.Groups["value"].Value;

              ResourceLocation item = null;
              // Only "spark" sets the main source. The h264 variants keep their name as an
              // "@@name" suffix in the location; hq and hd get 1000 and plain h264 gets 100.
              switch (itemName) // selecting the maximum video quality
              {
                case "spark":
                  videoSrc = itemValue;
                  item = new ResourceLocation(itemValue, VD.Core.Utils.KbpsPriority.high);
                  break;

                case "spark-mini":
                  item = new ResourceLocation(itemValue, VD.Core.Utils.KbpsPriority.max);
                  break;

                case "h264-hq":
                  item = new ResourceLocation(itemValue + "@@h264-hq", 1000);
                  break;

                case "h264-hd":
                  item = new ResourceLocation(itemValue + "@@h264-hd", 1000);
                  break;

                case "h264":
                  item = new ResourceLocation(itemValue + "@@h264", 100);
                  break;

                default:
                  item = new ResourceLocation(itemValue, VD.Core.Utils.KbpsPriority.high);
                  break;
              }

              mirrorsList.Add(item);
            }
          }
          else
          {
            // Without value@@name pairs, the variable is used only when it is already a video page
            // URL on the site.
            if (videoVariable.StartsWith("http://www.dailymotion.com") && videoVariable.Contains("/video/"))
            {
              videoSrc = videoVariable;
              ResourceLocation item = new ResourceLocation(videoSrc, VD.Core.Utils.KbpsPriority.max);
              mirrorsList.Add(item);
            }
          }
        }
        catch (ArgumentException e)
        {
          // A regex failure is logged. Parsing then continues with the sequence options below.
          logger.TraceException("ResolveVideoURL", e);
        }
      }
      else // there is some differences in page data, looking for embed src
      {
        // Fallback for pages without the "video" variable: the info URL is read from the embed
        // tag.
        string videoInfoUrl = HttpUtility.UrlDecode(TextUtil.JustAfter(pageData, "embed src=\"", "\""));

        if (string.IsNullOrEmpty(videoInfoUrl))
        {
          // some pages can contain a little bit another script code
          // so the video info URL is built manually
          string internalScript = TextUtil.JustAfter(pageData, "var so = new SWFObject(\"", "\"");

          if (!string.IsNullOrEmpty(internalScript))
          {
            string actualFormat = "http://pub.tvigle.ru/xml/index.php?prt={0}&id={1}&mode={2}";
            videoInfoUrl = string.Format(actualFormat, TextUtil.JustAfter(internalScript, "prt=", "&"),
               TextUtil.JustAfter(internalScript, "id=", "&"), TextUtil.JustAfter(internalScript, "modes=", "&"));
          }
        }

        if (videoInfoUrl != null)
        {
          string prt = TextUtil.JustAfter(videoInfoUrl, "prt=", "&");
          string vid = TextUtil.JustAfter(videoInfoUrl, "id=", "&");
          string modes = TextUtil.JustAfter(videoInfoUrl, "modes=", "&");

          // The info request is built only when "prt" is present. "id" and "mode" are optional,
          // and mode takes only the first character of "modes", so "hq,lq" becomes "mode=h".
          if (!string.IsNullOrEmpty(prt))
          {
            StringBuilder builder = new StringBuilder();
            builder.Append(VIDEO_INFO_URL);
            builder.AppendFormat("prt={0}", prt);

            if (!string.IsNullOrEmpty(vid))
            {
              builder.AppendFormat("&id={0}", vid);
            }
            if (!string.IsNullOrEmpty(modes))
            {
              builder.AppendFormat("&mode={0}", modes.Substring(0, 1));
            }

            string dataResource = this.GetData(new ResourceLocation(builder.ToString()));

            // Matched case-insensitively. When there is no match, this yields an empty string.
            string videoResource = Regex.Match(dataResource, "videolink=\"(?<link>[^\"]*)\"", RegexOptions.IgnoreCase).Groups["link"].Value;
            if (videoResource != null)
            {
              videoSrc = videoResource;
            }
          }
        }
      }
      // The sequence object adds mirrors on top of any found above. Its JSON-escaped slashes are
      // restored.
      string sequenceOptions = HttpUtility.UrlDecode(TextUtil.JustAfter(pageData, "addVariable(\"sequence\"", "\");"));
      if (!string.IsNullOrEmpty(sequenceOptions)) // there is sequence object
      {
        string hqURL = HttpUtility.UrlDecode(TextUtil.JustAfter(sequenceOptions, "\"hqURL\":\"", "\""));
        if (!string.IsNullOrEmpty(hqURL))
        {
          hqURL = hqURL.Replace("\\/", "/");
          mirrorsList.Add(new ResourceLocation(hqURL, 1000));
        }

        string sdURL = HttpUtility.UrlDecode(TextUtil.JustAfter(sequenceOptions, "\"sdURL\":\"", "\""));
        if (!string.IsNullOrEmpty(sdURL))
        {
          sdURL = sdURL.Replace("\\/", "/");
          mirrorsList.Add(new ResourceLocation(sdURL, VD.Core.Utils.KbpsPriority.max));

          // The SD URL becomes the main source only if no earlier step set one.
          if (string.IsNullOrEmpty(videoSrc))
          {
            videoSrc = sdURL;
          }
        }
      }

      string scriptSrc = TextUtil.JustAfter(pageData, "type=\\\"text/javascript\\\" src=\\\"", "\\\"");
      if (!string.IsNullOrEmpty(scriptSrc))
        GetData(new ResourceLocation(scriptSrc));

      // Null rather than an empty array when no mirror was found.
      mirrors = mirrorsList.Count > 0 ? mirrorsList.ToArray() : null;

      // The location can be an empty string when no step produced a source.
      return new ResourceLocation(videoSrc, VD.Core.Utils.KbpsPriority.high);
    }

    /// <summary>
    /// Returns location of video found at specified URL and its title.
    /// </summary>
    /// <param name="url">Video page URL</param>
    /// <param name="pageData">HTML code of page</param>
    /// <param name="videoTitle">Title of the video</param>
    /// <returns>Video location</returns>
    protected override ResourceLocation ResolveVideoURL(string url, string pageData, out string videoTitle)
    {
      logger.Trace("ResolveVideoURL");
      ResourceLocation[] mirrors;
      // Same resolution as above; the mirrors are discarded.
      return this.ResolveVideoURL(url, pageData, out videoTitle, out mirrors);
    }

    /// <summary>
    /// Extracts the title for a video from the HTML data
    /// of the page where the video exists
    /// </summary>
    /// <param name="pageData">HTML data of page</param>
    /// <returns>Title of resource</returns>
    protected override string GetTitle(string pageData)
    {
      logger.Trace("GetTitle");
      // Returns the page title with the "Dailymotion - " prefix removed.
      return TextUtil.JustAfter(pageData, "<title>", "</title>").Replace("Dailymotion - ", string.Empty);
    }

    /// <summary>
    /// Normalizes the location of a video page and adds the cookies required by the site
    /// </summary>
    /// <param name="location">location to normalize</param>
    /// <returns>normalized location</returns>
    public override ResourceLocation NormalizeURL(ResourceLocation location)
    {
      logger.Trace("NormalizeURL");
      ResourceLocation resultLocation;
      try
      {
        resultLocation = location;
      }
      catch (ArgumentException ex)
      {
        logger.DebugException("NormalizeURL", ex);
        return null;
      }
      // The same instance that was passed in is returned, now carrying the extra cookies.
      AppendFamilyFilterCookies(resultLocation);
      return resultLocation;
    }

    /// <summary>
    /// Adds the special cookie that allow to get video info
    /// </summary>
    /// <param name="url">URL String to set cookie</param>
    private void AppendFamilyFilterCookies(ResourceLocation url)
    {
      // the server should see that content is allowed for any user
      Cookie familyFilterCookie = new Cookie("family_filter", "off");
      // Each cookie is added only if it is not already present, so repeated normalization adds no
      // duplicates.
      if (!url.Cookies.Contains(familyFilterCookie))
      {
        url.Cookies.Add(familyFilterCookie);
      }

      // and the cookie is on
      Cookie enabledCookie = new Cookie("cookie_enabled", "y");
      // Expires two days after the moment of normalization.
      enabledCookie.Expires = DateTime.Now.AddDays(2);
      if (!url.Cookies.Contains(enabledCookie))
      {
        url.Cookies.Add(enabledCookie);
      }
    }
    #endregion

    #region Properties
    /// <summary>
    /// URL of the main site page
    /// </summary>
    public static ResourceLocation MainPageOfServer
    {
      get
      {
        return new ResourceLocation("http://www.dailymotion.com");
      }
    }
    #endregion
  }
}
