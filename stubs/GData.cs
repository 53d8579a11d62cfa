// Stand-in for the Google GData .NET client (Google.GData.Client, Google.GData.YouTube,
// Google.YouTube, Google.GData.Extensions.MediaRss), which no registry serves: only the members
// YoutubeSearcher calls. A request is a real HTTP GET of the query's URI whose Atom entries are
// read into these objects; an account logs in through ClientLogin; an HTTP error becomes a
// GDataRequestException with the response text. The YouTube API it spoke is retired.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Google.GData.Client;
using Google.GData.Extensions.MediaRss;

namespace Google.GData.Client
{
    public class GDataRequestException : Exception
    {
        public GDataRequestException(string message, string responseString, Exception innerException)
            : base(message, innerException)
        {
            ResponseString = responseString;
        }

        public string ResponseString { get; private set; }
    }

    /// <summary>
    /// An entry of an Atom feed, read from its XML.
    /// </summary>
    public abstract class AtomEntry
    {
        internal static readonly XNamespace AtomNs = "http://www.w3.org/2005/Atom";
        internal static readonly XNamespace MediaNs = "http://search.yahoo.com/mrss/";

        internal abstract void Read(XElement entry);

        internal static List<MediaThumbnail> ReadThumbnails(XElement entry)
        {
            return entry.Descendants(MediaNs + "thumbnail")
                .Select(t => new MediaThumbnail { Url = (string)t.Attribute("url") })
                .ToList();
        }
    }

    public class Feed<T> where T : AtomEntry, new()
    {
        private static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";

        internal Feed(XElement feed)
        {
            // Only the entries of this one fetched document are read. The stub never follows a
            // feed's next link, unlike the GData client, whose Feed<T> can page on through later
            // results when auto-paging is turned on in the request settings.
            Entries = feed.Elements(AtomEntry.AtomNs + "entry").Select(e =>
            {
                T entry = new T();
                entry.Read(e);
                return entry;
            }).ToList();
            XElement total = feed.Element(OpenSearch + "totalResults");
            TotalResults = total != null ? (int)total : Entries.Count();
        }

        public IEnumerable<T> Entries { get; private set; }

        public int TotalResults { get; private set; }
    }
}

namespace Google.GData.Extensions.MediaRss
{
    public class MediaThumbnail
    {
        public string Url { get; set; }
    }

    public class MediaContent
    {
        public string Url { get; set; }
    }

    public class MediaGroup
    {
        public MediaContent Content { get; set; }
    }
}

namespace Google.GData.YouTube
{
    public class YouTubeQuery
    {
        public const string DefaultVideoUri = "http://gdata.youtube.com/feeds/api/videos";

        public enum SafeSearchValues
        {
            None,
            Moderate,
            Strict
        }

        public YouTubeQuery(string baseUri)
        {
            Uri = new Uri(baseUri);
        }

        public Uri Uri { get; set; }

        public SafeSearchValues SafeSearch { get; set; }

        public string Query { get; set; }

        public string Author { get; set; }

        public string OrderBy { get; set; }

        public int StartIndex { get; set; }

        public int NumberToRetrieve { get; set; }

        /// <summary>
        /// The query's URI with its parameters, added to any the base URI already has.
        /// </summary>
        internal Uri RequestUri
        {
            get
            {
                StringBuilder sb = new StringBuilder(Uri.AbsoluteUri);
                char separator = Uri.Query.Length > 0 ? '&' : '?';
                Action<string, string> add = (name, value) =>
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        sb.Append(separator).Append(name).Append('=').Append(HttpUtility.UrlEncode(value));
                        separator = '&';
                    }
                };
                add("q", Query);
                add("author", Author);
                add("orderby", OrderBy);
                add("start-index", StartIndex > 0 ? StartIndex.ToString() : null);
                add("max-results", NumberToRetrieve > 0 ? NumberToRetrieve.ToString() : null);
                add("safeSearch", SafeSearch.ToString().ToLowerInvariant());
                return new Uri(sb.ToString());
            }
        }
    }
}

namespace Google.YouTube
{
    using Google.GData.YouTube;

    public class YouTubeRequestSettings
    {
        public YouTubeRequestSettings(string applicationName, string developerKey)
        {
            ApplicationName = applicationName;
            DeveloperKey = developerKey;
        }

        public YouTubeRequestSettings(string applicationName, string developerKey, string userName, string password)
            : this(applicationName, developerKey)
        {
            UserName = userName;
            Password = password;
        }

        internal string ApplicationName { get; private set; }
        internal string DeveloperKey { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }
    }

    public class YouTubeRequest
    {
        private const string CLIENT_LOGIN_URL = "https://www.google.com/accounts/ClientLogin";

        private readonly YouTubeRequestSettings settings;
        private string authToken;

        public YouTubeRequest(YouTubeRequestSettings settings)
        {
            this.settings = settings;
        }

        public Feed<T> Get<T>(YouTubeQuery query) where T : AtomEntry, new()
        {
            return new Feed<T>(XElement.Parse(Send(query.RequestUri, null)));
        }

        public Feed<PlayListMember> GetPlaylist(Playlist playlist)
        {
            return new Feed<PlayListMember>(XElement.Parse(Send(new Uri(playlist.FeedUrl), null)));
        }

        /// <summary>
        /// A GET, or a form POST when postData is given; an account's requests carry its
        /// ClientLogin token, fetched once.
        /// </summary>
        private string Send(Uri uri, string postData)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = settings.ApplicationName;
            if (postData == null)
            {
                request.Headers.Add("GData-Version", "2");
                request.Headers.Add("X-GData-Key", "key=" + settings.DeveloperKey);
                if (!string.IsNullOrEmpty(settings.UserName))
                {
                    if (authToken == null)
                    {
                        authToken = Login();
                    }
                    request.Headers.Add("Authorization", "GoogleLogin auth=" + authToken);
                }
            }
            else
            {
                byte[] data = Encoding.UTF8.GetBytes(postData);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                string text = null;
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        text = reader.ReadToEnd();
                    }
                }
                throw new GDataRequestException("Execution of request failed: " + uri, text, ex);
            }
        }

        private string Login()
        {
            string answer = Send(new Uri(CLIENT_LOGIN_URL), string.Format("Email={0}&Passwd={1}&service=youtube&source={2}",
                HttpUtility.UrlEncode(settings.UserName), HttpUtility.UrlEncode(settings.Password), HttpUtility.UrlEncode(settings.ApplicationName)));
            string line = answer.Split('\n').FirstOrDefault(l => l.StartsWith("Auth="));
            return line != null ? line.Substring("Auth=".Length) : string.Empty;
        }
    }

    public class Video : AtomEntry
    {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public Uri WatchPage { get; private set; }
        public IList<MediaThumbnail> Thumbnails { get; private set; }
        public MediaGroup Media { get; private set; }

        internal override void Read(XElement entry)
        {
            Title = (string)entry.Element(AtomNs + "title");
            XElement group = entry.Element(MediaNs + "group");
            Description = group != null ? (string)group.Element(MediaNs + "description") : (string)entry.Element(AtomNs + "content");
            XElement link = entry.Elements(AtomNs + "link").FirstOrDefault(l => (string)l.Attribute("rel") == "alternate");
            WatchPage = link != null ? new Uri((string)link.Attribute("href")) : null;
            Thumbnails = ReadThumbnails(entry);
            XElement content = entry.Descendants(MediaNs + "content").FirstOrDefault();
            Media = new MediaGroup { Content = content != null ? new MediaContent { Url = (string)content.Attribute("url") } : null };
        }
    }

    public class Playlist : AtomEntry
    {
        public string Title { get; private set; }
        public string Summary { get; private set; }
        public string Id { get; private set; }

        /// <summary>
        /// The feed of the playlist's videos.
        /// </summary>
        internal string FeedUrl { get; private set; }

        internal override void Read(XElement entry)
        {
            Title = (string)entry.Element(AtomNs + "title");
            Summary = (string)entry.Element(AtomNs + "summary");
            Id = (string)entry.Element(AtomNs + "id");
            XElement content = entry.Element(AtomNs + "content");
            FeedUrl = content != null ? (string)content.Attribute("src") : null;
        }
    }

    public class PlayListMember : AtomEntry
    {
        public IList<MediaThumbnail> Thumbnails { get; private set; }

        internal override void Read(XElement entry)
        {
            Thumbnails = ReadThumbnails(entry);
        }
    }
}
