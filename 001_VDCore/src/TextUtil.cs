using System;
using System.Text.RegularExpressions;
using System.Web;

namespace VD.Core
{
    /// <summary>
    /// Cuts values out of page text. A null text or a missing start marker gives string.Empty,
    /// never null, so results can be used without checks.
    /// </summary>
    public static class TextUtil
    {
        /// <summary>
        /// The rest of the text after the first start marker.
        /// </summary>
        public static string JustAfter(string text, string start)
        {
            return JustAfter(text, start, null);
        }

        /// <summary>
        /// The text between the first start marker and the next end marker; the rest of the text
        /// when the end marker does not follow.
        /// </summary>
        public static string JustAfter(string text, string start, string end)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(start))
            {
                return string.Empty;
            }
            int index = text.IndexOf(start, StringComparison.Ordinal);
            if (index < 0)
            {
                return string.Empty;
            }
            index += start.Length;
            int endIndex = string.IsNullOrEmpty(end) ? -1 : text.IndexOf(end, index, StringComparison.Ordinal);
            return endIndex < 0 ? text.Substring(index) : text.Substring(index, endIndex - index);
        }

        /// <summary>
        /// The text before the first end marker; the whole text when the marker is missing.
        /// </summary>
        public static string JustBefore(string text, string end)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            int index = string.IsNullOrEmpty(end) ? -1 : text.IndexOf(end, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// The scheme and host of a URL, e.g. "http://www.youtube.com/watch?v=x" gives
        /// "http://www.youtube.com".
        /// </summary>
        public static string GetDomain(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return string.Empty;
            }
            return uri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>
        /// Drops the tags of an HTML fragment, decodes its entities and folds its white space.
        /// </summary>
        public static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }
            string text = Regex.Replace(html, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            text = HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
            return Regex.Replace(text, @"[ \t\r]+", " ").Trim();
        }
    }
}
