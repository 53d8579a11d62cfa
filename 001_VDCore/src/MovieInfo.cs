using VD.Core.Common;
using VD.Core.Feeds;
using System.Xml.Serialization;
using System;
using System.Linq;
using System.Text;

namespace VD.Core
{
    /// <summary>
    /// Its computed flags are marked XmlIgnore, so only the settable properties go through XML
    /// serialization.
    /// </summary>
    public class MovieInfo
    {
        /// <summary>
        /// Start download immediately or need to obtain confirmation
        /// </summary>
        public bool DownloadImmediately { get; set; }

		/// <summary>
		/// The group identity this video belongs to
		/// </summary>
        public string GroupID { get; set; }
        
        /// <summary>
        /// An url identifies safway movie on web page
        /// </summary>
        public string LinkUrl { get; set; }

        /// <summary>
        /// An url to thumnail image
        /// </summary>
        public string ThumnailUrl { get; set; }

		/// <summary>
		/// Media URL
		/// </summary>
		public string EmbedUrl { get; set; }

        /// <summary>
        /// Title for video
        /// </summary>
        public string VideoName { get; set; }

        /// <summary>
        /// The video description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Prefered Audio conversion profile
        /// </summary>
        public string PreferedConversionProfileIdentity { get; set; }

        /// <summary>
        /// Any non-empty GroupID marks a group entry, which is never download-ready or
        /// browse-ready.
        /// </summary>
        [XmlIgnore]
        public bool IsGroup
        {
            get
            {
                return !string.IsNullOrEmpty(GroupID);
            }
        }

        /// <summary>
        /// Needs a non-empty LinkUrl on an entry that is not a group.
        /// </summary>
        [XmlIgnore]
        public bool IsDownloadReady
        {
            get
            {
                return !IsGroup && !string.IsNullOrEmpty(LinkUrl);
            }
        }

		/// <summary>
		/// Needs a non-empty EmbedUrl on an entry that is not a group.
		/// </summary>
		[XmlIgnore]
		public bool IsBrowseReady
		{
			get
			{
				return !IsGroup && !string.IsNullOrEmpty(EmbedUrl);
			}
		}

        /// <summary>
        /// GroupID is not included. Null values print as empty text.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("MovieInfo: ");
            sb.AppendFormat("LinkUrl={0} ", LinkUrl);
            sb.AppendFormat("ThumnailUrl={0} ", ThumnailUrl);
            sb.AppendFormat("EmbedUrl={0} ", EmbedUrl);
            sb.AppendFormat("VideoName={0} ", VideoName);
            sb.AppendFormat("Description={0} ", Description);
            sb.AppendFormat("PreferedConversionProfileIdentity={0} ", PreferedConversionProfileIdentity);
            sb.AppendFormat("DownloadImmediately={0} ", DownloadImmediately);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Represent video link chunk
    /// </summary>
    public class FeedItemInfo:MovieInfo
    {
        #region Public Properties
        /// <summary>
        /// Corresponding feed
        /// </summary>
        public FeedDescription Feed
        {
            get;
            set;
        }

        /// <summary>
        /// A custom download location for a used source
        /// </summary>
        public string DefaultDownloadLocation { get; set; }

		/// <summary>
		/// If source provides information about acquision time
		/// </summary>
		public DateTime? Published { get; set; }
        #endregion Public Properties
    }
}
