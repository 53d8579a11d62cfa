/*
 * Searches a video RSS feed for titles restricted to one site and turns each item into a
 * MovieInfo. SearchVideos builds the query URL and reads the response with the charset GetEncoding
 * takes from its content type. It keeps only items whose link contains the site name and hands
 * each to ParseSearchResultItem, which trims every field through GetValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using VD.Core.Protocols;

namespace VD.Core.Video.Search
{
  /// <summary>
  /// Performs scearching and parsing of seach result through the http://video.google.com/.
  /// </summary>
  class CommonSearcher : IVideoSearcher
  {
    /// <summary>
    /// Placeholders are the escaped query, the site held in Name, the result count and the start
    /// index.
    /// </summary>
    private const string SEARCH = "http://video.google.com/videofeed?q={0}+site:{1}&num={2}&start={3}&output=rss";

    public CommonSearcher(string siteUrl)
    {
      Name = siteUrl;
    }

    #region IVideoSearcher Members

    public string Name { get; private set; }

    public IList<MovieInfo> SearchVideos(SearchType type, string criterion, int startIndex, int count)
    {
      IList<MovieInfo> results = new List<MovieInfo>();

      // Only title searches are supported; any other type yields an empty list rather than an
      // error.
      if (type != SearchType.Title)
      {
        return results; // there is no way to perform information searching for google.video
      }

      // Escaping keeps the criterion inside one parameter: "cats & dogs" becomes
      // "cats%20%26%20dogs".
      string searchRequest = string.Format(SEARCH, Uri.EscapeDataString(criterion), this.Name, count, startIndex);

      HttpProtocolProvider protocol = new HttpProtocolProvider();
      string realContentType;
      Stream responseStream = protocol.CreateStream(new ResourceLocation(searchRequest), 0, 0, out realContentType);
      IEnumerable<XElement> items;

      // CloseInput makes disposing the reader close the response stream too. The whole document is
      // loaded first, so the item query still works after the block.
      using (XmlReader xReader = XmlReader.Create(new StreamReader(responseStream, GetEncoding(realContentType)), new XmlReaderSettings { CloseInput = true }))
      {
        XElement xml = XElement.Load(xReader);

        items = from item in xml.Element("channel").Descendants("item")
                select item;
      }

      foreach (XElement item in items)
      {
        // Drops items whose link does not contain the site name.
        if (item.Element("link").Value.Contains(Name))
        {
          results.Add(ParseSearchResultItem(item));
        }
      }

      return results;
    }

    private static MovieInfo ParseSearchResultItem(XElement item)
    {
      string link = item.Element("link").Value.Replace("http://www.google.com/url?q=", string.Empty).Replace("%3F", "?").Replace("%3D", "=");
      string title = item.Element("title").Value;

      XNamespace media = "http://search.yahoo.com/mrss/";
      // Single throws unless the item has exactly one media group. The description is the text of
      // that whole group.
      string description = (from c in item.Elements(media + "group") select c).Single().Value;
      string thumbnailUrl = item.Element(media + "group").Element(media + "thumbnail").Attribute("url").Value;
      string embedUrl = string.Empty;
      try
      {
        // A missing content element or url attribute leaves the embed URL empty instead of failing
        // the item.
        embedUrl = item.Element(media + "group").Element(media + "content").Attribute("url").Value;
      }
      catch { }

      return new MovieInfo()
      {
        LinkUrl = GetValue(link),
        Description = GetValue(description),
        EmbedUrl = GetValue(embedUrl),
        VideoName = GetValue(title),
        ThumnailUrl = GetValue(thumbnailUrl)
      };
    }

    private static string GetValue(string param)
    {
      if (param == null)
      {
        return null;
      }

      return param.Trim();
    }

    /// <summary>
    /// Takes everything after "charset=" as the encoding name. "text/xml; charset=utf-8" gives
    /// UTF-8, any name containing ISO-8859-1 maps to code page 1252, and a missing or empty charset
    /// falls back to UTF-8.
    /// </summary>
    private static Encoding GetEncoding(string responseContentType)
    {
      if (!string.IsNullOrEmpty(responseContentType))
      {
        string charset = "charset=";
        int charsetPos = responseContentType.IndexOf(charset);
        if (charsetPos < 0)
        {
          return Encoding.UTF8;
        }

        string encoding = responseContentType.Substring(charsetPos + charset.Length);
        if (!string.IsNullOrEmpty(encoding))
        {
          if (!encoding.Contains("ISO-8859-1"))
          {
            return Encoding.GetEncoding(encoding);
          }

          return Encoding.GetEncoding(1252);
        }

        return Encoding.UTF8;
      }

      return Encoding.UTF8;
    }
    #endregion
  }
}
