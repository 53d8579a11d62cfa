using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;

namespace VD.Core
{
    /// <summary>
    /// Where a resource is fetched from and how: the URL with its request data. It is kept in
    /// feeds.xml and tasks.xml, so what cannot be serialized is XmlIgnore.
    /// </summary>
    [XmlInclude(typeof(RtmpResourceLocation))]
    public class ResourceLocation
    {
        private Dictionary<string, string> headers = new Dictionary<string, string>();
        private List<Cookie> cookies = new List<Cookie>();

        public ResourceLocation()
        {
            UseIntegrationOptions = true;
            TryUseMultipleDownloads = true;
        }

        public ResourceLocation(string url)
            : this()
        {
            URL = url;
        }

        public ResourceLocation(string url, int quality)
            : this(url)
        {
            VideoStreamQuality = quality;
        }

        /// <summary>
        /// The priority only says which stream of a site this is; it leaves the quality unset.
        /// </summary>
        public ResourceLocation(string url, Utils.KbpsPriority priority)
            : this(url)
        {
        }

        public string URL { get; set; }

        /// <summary>
        /// True when URL is already escaped and must be passed to the server as it is.
        /// </summary>
        public bool DontEscape { get; set; }

        public int VideoStreamQuality { get; set; }

        public VideoStreamTypes StreamType { get; set; }

        public string Referer { get; set; }

        public string PostData { get; set; }

        public string PostDataRequest { get; set; }

        public bool Authenticate { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Lets the request carry the cookies of a matching integration, such as a site log-in.
        /// </summary>
        public bool UseIntegrationOptions { get; set; }

        /// <summary>
        /// Lets a download of this location be split into ranged segments.
        /// </summary>
        public bool TryUseMultipleDownloads { get; set; }

        /// <summary>
        /// The assembly-qualified name of the protocol provider for this location; empty means
        /// the provider registered for the URL's scheme.
        /// </summary>
        public string ProtocolProviderType { get; set; }

        [XmlIgnore]
        public Dictionary<string, string> Headers
        {
            get { return headers; }
        }

        [XmlIgnore]
        public List<Cookie> Cookies
        {
            get { return cookies; }
        }

        /// <summary>
        /// The scheme and host of URL, e.g. "http://www.example.com".
        /// </summary>
        [XmlIgnore]
        public string ServerURL
        {
            get { return TextUtil.GetDomain(URL); }
        }

        /// <summary>
        /// A new protocol provider for this location, for the downloader to fetch it with: of
        /// the type ProtocolProviderType names, else the one registered for the URL's scheme.
        /// </summary>
        public IProtocolProvider BindProtocolProviderInstance(IDownloader downloader)
        {
            if (string.IsNullOrEmpty(ProtocolProviderType))
            {
                return ProtocolProviderFactory.GetProvider(URL);
            }
            return (IProtocolProvider)Activator.CreateInstance(Type.GetType(ProtocolProviderType, true));
        }

        public override string ToString()
        {
            return URL;
        }
    }

    /// <summary>
    /// A stream that rtmpdump fetches, with the page and the player it is played from.
    /// </summary>
    public class RtmpResourceLocation : ResourceLocation
    {
        public RtmpResourceLocation()
        {
        }

        public RtmpResourceLocation(string url, string player)
            : base(url)
        {
            if (!string.IsNullOrEmpty(player))
            {
                PlayerLocation = new ResourceLocation(player);
            }
        }

        public RtmpResourceLocation(string url, ResourceLocation player, int quality)
            : base(url, quality)
        {
            PlayerLocation = player;
        }

        public ResourceLocation PageLocation { get; set; }

        public ResourceLocation PlayerLocation { get; set; }
    }
}
