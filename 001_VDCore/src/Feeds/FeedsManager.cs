/*
 * Keeps one process-wide FeedsManager holding a list of feed descriptions and persists it as XML
 * in feeds.xml under a subfolder of the local application-data folder. Instance loads that file on
 * first use under a lock, falling back to an empty manager when the file is missing or cannot be
 * deserialized, and Save writes the shared instance back over the file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using VD.Core.Common;
using NLog;

namespace VD.Core.Feeds
{
    public class FeedsManager
    {
        private static FeedsManager instance = null;
        private static object lockFlag = new object();
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Protected, so outside code goes through Instance; the list starts empty so
        /// FeedDescriptions is not null for a new manager.
        /// </summary>
        protected FeedsManager()
        {
            feedDescriptions = new SerializableList<FeedDescription>();
        }

        private SerializableList<FeedDescription> feedDescriptions;

        /// <summary>
        /// The only public instance property, so it is what XmlSerializer reads from and writes to
        /// feeds.xml.
        /// </summary>
        public SerializableList<FeedDescription> FeedDescriptions
        {
            get { return feedDescriptions; }
            set { feedDescriptions = value; }
        }

        public static string FeedsSettingsLocation
        {
            get
            {
                string lLocal = Path.Combine(LocalAppData, @"feeds.xml");


                logger.Trace(string.Format(@"ConfigLocation={0}", lLocal));
                return lLocal;
            }
        }

        [XmlIgnore]
        public static string LocalAppData
        {
            // Creates the folder on every read when it is missing; a failure is only logged and
            // the path is still returned, so later file access there would fail.
            get
            {
                string lLocal = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeLin");
                try
                {
                    if (!Directory.Exists(lLocal))
                    {
                        Directory.CreateDirectory(lLocal);
                    }
                }
                catch (Exception e)
                {
                    logger.DebugException(@"Unable to create LocalAppData folder", e);
                }

                logger.Trace(string.Format(@"LocalAppData={0}", lLocal));
                return lLocal;
            }
        }

        public static FeedsManager Instance
        {
            get
            {
                // The lock guards only the first creation; every later call gets the cached
                // instance.
                lock (lockFlag)
                {
                    if (instance == null)
                    {
                        try
                        {
                            if (File.Exists(FeedsSettingsLocation))
                            {
                                logger.Trace(@"Deserialize instance of FeedsManager");
                                using (FileStream stm = new FileStream(FeedsSettingsLocation, FileMode.Open, FileAccess.Read))
                                {
                                    XmlSerializer xs = new XmlSerializer(typeof(FeedsManager));
                                    instance = xs.Deserialize(stm) as FeedsManager;
                                }
                            }
                            else
                            {
                                instance = new FeedsManager();
                            }
                        }
                        catch (Exception e)
                        {
                            logger.DebugException(@"Unable deserialize FeedsManager", e);

                            // Any read or XML error yields an empty manager, so a damaged
                            // feeds.xml is replaced on the next Save.
                            instance = new FeedsManager();
                        }
                    }
                }

                return instance;
            }
        }

        public void Save()
        {
            logger.Trace(@"Save");
            try
            {
                using (FileStream fs = new FileStream(FeedsSettingsLocation, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(FeedsManager));
                    // FileMode.Create above truncates an existing file, and the static instance is
                    // written rather than this, so Save always stores the shared manager.
                    serializer.Serialize(fs, instance);
                }
            }
            catch (Exception e)
            {
                logger.DebugException(@"Unable save Feeds Settings", e);
            }
        }

    }
}
