/*
 * Persists a per-user record of message times as XML in the local application data folder.
 * Instance lazily loads the single object under a lock. It deserializes the settings file when
 * that file exists, and falls back to a fresh object when the file is missing or unreadable.
 * XmlSerializer round-trips the public read/write instance properties, Messages and
 * LastMessageDisplayTime; static members are not written. Save writes the shared instance back,
 * replacing the whole file.
 */
#region Using Directives

using System;
using System.Xml.Serialization;
using System.IO;
using VD.Core.Common;

#endregion

namespace VD.Core
{
    public class MessageManager
    {
        #region Construction
        /// <summary>
        /// Protected so outside code goes through Instance; a fresh object starts with an empty
        /// list rather than null.
        /// </summary>
        protected MessageManager()
        {
            messages = new SerializableList<DateTime>();
        }
        #endregion
        #region Public Properties
        public SerializableList<DateTime> Messages
        {
            get
            {
                return messages;
            }
            set
            {
                messages = value;
            }
        }

        // Retrieve the string path of the settings
        public static string MessageSettingsLocation
        {
            get
            {
                // Reading LocalAppData here also creates the folder on demand, so every read of
                // this path may touch the file system.
                string result = Path.Combine(LocalAppData, "messages.xml");
                logger.Trace(string.Format("ConfigLocation={0}", result));
                return result;
            }
        }

        // Retrieve the user profile folder
        [XmlIgnore]
        public static string LocalAppData
        {
            get
            {
                // A fixed subfolder of the user's LocalApplicationData special folder.
                string folder = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeLin");
                
                // A creation failure is only logged and the path is still returned; the error then
                // shows up when Instance or Save opens the file, and both of those catch it.
                try
                {
                    if (!System.IO.Directory.Exists(folder))
                        System.IO.Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to create LocalAppData folder", ex);
                }

                logger.Trace(string.Format("LocalAppData={0}", folder));
                return folder;
            }
        }

        public static MessageManager Instance
        {
            get
            {
                // The lock makes the load-or-create step run once even when several threads ask at
                // the same time.
                lock (lockFlag)
                {
                    if (instance == null)
                    {
                        try
                        {
                            // No file yet means a fresh object with an empty message list.
                            if (File.Exists(MessageSettingsLocation))
                            {
                                logger.Trace("Deserialize instance of MessageManager");
                                using (FileStream stream = new FileStream(MessageSettingsLocation, FileMode.Open, FileAccess.Read))
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(MessageManager));
                                    instance = (MessageManager)serializer.Deserialize(stream);
                                }
                            }
                            else
                                instance = new MessageManager();
                        }
                        catch (Exception ex)
                        {
                            // Any read or parse error, such as malformed XML, gives a fresh
                            // object; the unreadable file stays on disk until the next Save
                            // overwrites it.
                            logger.DebugException("Unable deserialize MessageManager", ex);
                            instance = new MessageManager();
                        }
                    }
                    return instance;
                }
            }
        }

        public DateTime LastMessageDisplayTime { get; set; }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Serializes the static instance, not necessarily this object, so Save called on any
        /// MessageManager writes the singleton. FileMode.Create truncates an existing file, and
        /// failures are only logged, so the caller gets no error.
        /// </summary>
        public void Save()
        {
            logger.Trace("Save");
            try
            {
                using (FileStream stream = new FileStream(MessageSettingsLocation, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MessageManager));
                    serializer.Serialize(stream, MessageManager.instance);
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable save MessageManager", ex);
            }
        }
        #endregion Public Methods

        #region Fields
        private static MessageManager instance = null;
        private static object lockFlag = new object();
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private SerializableList<DateTime> messages;
        #endregion Fields
    }
}
