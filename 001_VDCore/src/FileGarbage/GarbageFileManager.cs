using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace VD.Core.FileGarbage
{
    /// <summary>
    /// Keeps the temporary files and folders of each job under the job's identity and deletes
    /// them when the job collects its garbage.
    /// </summary>
    public class GarbageFileManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly GarbageFileManager instance = new GarbageFileManager();
        private readonly Dictionary<string, Garbage> garbage = new Dictionary<string, Garbage>();

        /// <summary>
        /// What one identity registered.
        /// </summary>
        private class Garbage
        {
            public readonly List<string> Files = new List<string>();
            public readonly List<string> Folders = new List<string>();
            public readonly List<string> ExcludedFiles = new List<string>();
        }

        protected GarbageFileManager()
        {
        }

        public static GarbageFileManager Instance
        {
            get { return instance; }
        }

        public static string GetNewIdentity()
        {
            return Guid.NewGuid().ToString();
        }

        public void AddFile(string path, string identity)
        {
            logger.Trace("AddFile");
            lock (garbage)
                GetGarbage(identity).Files.Add(path);
        }

        public void AddFolder(string path, string identity)
        {
            logger.Trace("AddFolder");
            lock (garbage)
                GetGarbage(identity).Folders.Add(path);
        }

        /// <summary>
        /// Keeps a file registered under the identity from being deleted.
        /// </summary>
        public void ExcludeFile(string path, string identity)
        {
            logger.Trace("ExcludeFile");
            lock (garbage)
                GetGarbage(identity).ExcludedFiles.Add(path);
        }

        /// <summary>
        /// Deletes the files (but the excluded ones) and the folders with their content registered
        /// under the identity, and forgets them. An item that can't be deleted is logged and
        /// skipped.
        /// </summary>
        public void CollectMyGarbage(string identity)
        {
            logger.Trace("CollectMyGarbage");
            Garbage items;
            lock (garbage)
            {
                if (!garbage.TryGetValue(identity, out items))
                    return;
                garbage.Remove(identity);
            }

            foreach (string file in items.Files)
            {
                try
                {
                    if (!items.ExcludedFiles.Contains(file))
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    logger.DebugException(string.Format("Unable to delete file {0}", file), ex);
                }
            }
            foreach (string folder in items.Folders)
            {
                try
                {
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    logger.DebugException(string.Format("Unable to delete folder {0}", folder), ex);
                }
            }
        }

        private Garbage GetGarbage(string identity)
        {
            Garbage items;
            if (!garbage.TryGetValue(identity, out items))
            {
                items = new Garbage();
                garbage.Add(identity, items);
            }
            return items;
        }
    }
}
