/*
 * Holds metadata about a remote file as a serializable data object with no logic of its own: its
 * MIME type, whether range requests are accepted, its size, its last-modified time and its URL.
 */
using System;

namespace VD.Core
{
    [Serializable]
    public class RemoteFileInfo
    {
        private bool acceptRanges;
        private long fileSize;
        /// <summary>
        /// LastModified reads as DateTime.MinValue until it is set, while FileSize defaults to 0
        /// and the strings default to null.
        /// </summary>
        private DateTime lastModified = DateTime.MinValue;
        private string mimeType;
        public string MimeType
        {
            get
            {
                return mimeType;
            }
            set
            {
                mimeType = value;
            }
        }
        public bool AcceptRanges
        {
            get
            {
                return acceptRanges;
            }
            set
            {
                acceptRanges = value;
            }
        }
        public long FileSize
        {
            get
            {
                return fileSize;
            }
            set
            {
                fileSize = value;
            }
        }
        public DateTime LastModified
        {
            get
            {
                return lastModified;
            }
            set
            {
                lastModified = value;
            }
        }
        public string FileURL { get; set; }
    }
}
