/*
 * Describes one cached video: the page address, an optional direct file address, the local file
 * path, a quality index, the measured file size, a caption, an incomplete flag and the time of
 * last access. The shorter constructors chain to the four-argument one, and every constructor
 * stamps LastAccessTime with the current time. Other code can register owner objects through Lock
 * and Release, and Locked stays true while at least one owner remains. SetActualFileSize and
 * RemoveLocalFile work on the file named by LocalFile and swallow IO errors after tracing them.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using NLog;

namespace VD.Core.VideoCaching
{
    public class VideoCacheItem
    {
        /// <summary>
        /// Sets only LastAccessTime, so every other property keeps its default until assigned, for
        /// example by XML deserialization.
        /// </summary>
        public VideoCacheItem()
        {
            logger.Trace("VideoCacheItem");
            LastAccessTime = DateTime.Now;
        }
        /// <summary>
        /// Chains with a null direct file URL and quality index 1. The trace below runs after the
        /// chained constructor has already stored the values.
        /// </summary>
        public VideoCacheItem(string videoPageURL, string localFile)
            : this(videoPageURL, localFile, null, 1)
        {
            logger.Trace(string.Format("VideoCacheItem videoPageURL={0} localFile={1}", videoPageURL, localFile));
        }
        public VideoCacheItem(string videoPageURL, string localFile, int quality)
            : this(videoPageURL, localFile, null, quality)
        {
            logger.Trace(string.Format("VideoCacheItem videoPageURL={0} localFile={1} quality={2}", videoPageURL, localFile, quality));
        }
        public VideoCacheItem(string videoPageURL, string localFile, string videofileURL, int quality)
        {
            logger.Trace(string.Format("VideoCacheItem videoPageURL={0} localFile={1} quality={2} videofileURL={3}", videoPageURL, localFile, quality, videofileURL));
            // store all values in their respective properties
            this.VideoPageURL = videoPageURL;
            this.VideoFileURL = videofileURL;
            this.LocalFile = localFile;
            this.QualityIndex = quality;
            this.LastAccessTime = DateTime.Now;
        }

        public string VideoPageURL { get; set; }
        public string VideoFileURL { get; set; }
        public string LocalFile { get; set; }
        public int QualityIndex { get; set; }
        public long LocalFileSize { get; set; }
        public DateTime LastAccessTime { get; set; }
        public string Caption { get; set; }
        public bool InComplete { get; set; }

        /// <summary>
        /// Opens the file for reading and takes the stream length. When the path is empty, the file
        /// is missing or opening fails, LocalFileSize keeps its previous value and the error is
        /// only traced.
        /// </summary>
        public void SetActualFileSize()
        {
            // find file size
            if (!string.IsNullOrEmpty(LocalFile)
                && File.Exists(LocalFile))
            {
                try
                {
                    using (FileStream fs = File.Open(LocalFile, FileMode.Open, FileAccess.Read))
                    {
                        LocalFileSize = fs.Length;
                        fs.Close();
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceException("SetActualFileSize", ex);
                }
            }
        }

        /// <summary>
        /// Deletion is serialized on the LocalFile string object itself, so a null LocalFile makes
        /// the lock statement throw. A failed delete is traced, and the file stays in place.
        /// </summary>
        public void RemoveLocalFile()
        {
            logger.Trace("RemoveLocalFile");
            // delete file if exists
            lock (LocalFile)
            {
                if (File.Exists(LocalFile))
                {
                    try
                    {
                        File.Delete(LocalFile);
                    }
                    catch (Exception ex)
                    {
                        logger.TraceException("RemoveLocalFile", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Excluded from XML so lock state is never persisted; it is derived from the in-memory
        /// owner list only.
        /// </summary>
        [XmlIgnoreAttribute]
        public bool Locked
        { get { return lockers.Count > 0; } }

        /// <summary>
        /// Adding the same owner twice has no further effect, so one Release call frees it.
        /// </summary>
        public void Lock(object locker)
        {
            if (!lockers.Contains(locker))
                lockers.Add(locker);
        }
        public void Release(object locker)
        {
            if (lockers.Contains(locker))
                lockers.Remove(locker);
        }
        /// <summary>
        /// Owners that currently hold the item. Locked is true exactly while this list is not
        /// empty.
        /// </summary>
        IList lockers = new ArrayList();

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
