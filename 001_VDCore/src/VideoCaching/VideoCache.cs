using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NLog;

namespace VD.Core.VideoCaching
{
    /// <summary>
    /// The downloaded videos kept for reuse, by page URL and quality. The list is kept in
    /// cache.xml (ApplicationSettings.CacheLocation), the files in the Cache folder beside it.
    /// </summary>
    public class VideoCache
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static object lockFlag = new object();
        private static VideoCache instance;

        public VideoCache()
        {
            Items = new List<VideoCacheItem>();
        }

        public List<VideoCacheItem> Items { get; set; }

        public static VideoCache Instance
        {
            get
            {
                lock (lockFlag)
                {
                    if (instance == null)
                    {
                        instance = new VideoCache();
                        try
                        {
                            if (File.Exists(ApplicationSettings.CacheLocation))
                            {
                                using (FileStream fs = new FileStream(ApplicationSettings.CacheLocation, FileMode.Open, FileAccess.Read))
                                {
                                    instance = (VideoCache)new XmlSerializer(typeof(VideoCache)).Deserialize(fs);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.DebugException("Unable deserialize VideoCache", ex);
                        }
                    }
                    return instance;
                }
            }
        }

        private static string CacheFolder
        {
            get
            {
                string folder = Path.Combine(Path.GetDirectoryName(ApplicationSettings.CacheLocation), "Cache");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Creates an empty file with a new name in the cache folder; extension may be null.
        /// </summary>
        public static string NewCacheFile(string extension)
        {
            logger.Trace("NewCacheFile extension={0}", extension);
            string file = Path.Combine(CacheFolder, Guid.NewGuid().ToString("N") + extension);
            File.Create(file).Close();
            return file;
        }

        /// <summary>
        /// The complete video of the page in that quality, or null when there is none or its file
        /// is gone. A hit counts as a use, so the item is dropped later.
        /// </summary>
        public VideoCacheItem GetCacheItem(string pageUrl, VideoQuality quality)
        {
            logger.Trace("GetCacheItem pageUrl={0} quality={1}", pageUrl, quality);
            lock (lockFlag)
            {
                VideoCacheItem item = Items.FirstOrDefault(i => i.VideoPageURL == pageUrl && i.QualityIndex == (int)quality && !i.InComplete);
                if (item == null || string.IsNullOrEmpty(item.LocalFile) || !File.Exists(item.LocalFile))
                    return null;
                item.LastAccessTime = DateTime.Now;
                return item;
            }
        }

        /// <summary>
        /// The title of a cached video of the page in any quality, or null.
        /// </summary>
        public string GetCacheItemCaption(string url)
        {
            logger.Trace("GetCacheItemCaption url={0}", url);
            lock (lockFlag)
            {
                return Items.Where(i => i.VideoPageURL == url).Select(i => i.Caption).FirstOrDefault(c => !string.IsNullOrEmpty(c));
            }
        }

        /// <summary>
        /// Takes the file into the cache in place of an earlier one of the page in that quality,
        /// then drops the oldest items no one holds a lock on while the cached files exceed
        /// ApplicationSettings.MaxCacheFolderSizeBytes; the new file is kept.
        /// </summary>
        public void AddToCache(string pageUrl, string file, string title, int quality, bool incomplete)
        {
            logger.Trace("AddToCache pageUrl={0} file={1} quality={2} incomplete={3}", pageUrl, file, quality, incomplete);
            lock (lockFlag)
            {
                VideoCacheItem added = new VideoCacheItem(pageUrl, file, quality) { Caption = title, InComplete = incomplete };
                added.SetActualFileSize();
                foreach (VideoCacheItem old in Items.Where(i => i.LocalFile == file || (i.VideoPageURL == pageUrl && i.QualityIndex == quality && !i.Locked)).ToList())
                {
                    Remove(old, old.LocalFile != file);
                }
                Items.Add(added);

                long size = Items.Sum(i => i.LocalFileSize);
                foreach (VideoCacheItem old in Items.Where(i => i != added && !i.Locked).OrderBy(i => i.LastAccessTime).ToList())
                {
                    if (size <= ApplicationSettings.Instance.MaxCacheFolderSizeBytes)
                        break;
                    size -= old.LocalFileSize;
                    Remove(old, true);
                }
                Save();
            }
        }

        /// <summary>
        /// Drops the item of the file and deletes the file.
        /// </summary>
        public void DeleteCacheItem(string filePath)
        {
            logger.Trace("DeleteCacheItem filePath={0}", filePath);
            lock (lockFlag)
            {
                foreach (VideoCacheItem item in Items.Where(i => i.LocalFile == filePath).ToList())
                {
                    Remove(item, true);
                }
                Save();
            }
        }

        private void Remove(VideoCacheItem item, bool deleteFile)
        {
            Items.Remove(item);
            if (deleteFile && !string.IsNullOrEmpty(item.LocalFile))
                item.RemoveLocalFile();
        }

        private void Save()
        {
            logger.Trace("Save");
            try
            {
                using (FileStream fs = new FileStream(ApplicationSettings.CacheLocation, FileMode.Create))
                {
                    new XmlSerializer(typeof(VideoCache)).Serialize(fs, this);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable serialize VideoCache", ex);
            }
        }
    }
}
