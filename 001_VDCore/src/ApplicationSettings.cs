/*
 * Holds the user's application settings in one lazily created shared instance that is read from
 * and written to an XML file in the per-user local data folder with XmlSerializer. Instance
 * deserializes config.xml under a lock, or builds defaults on first run, and Save writes the whole
 * object back, raises Saved and then saves the feeds manager. Most properties are plain fields
 * whose setters raise PropertyChanged for data binding. Members marked XmlIgnore, and static
 * members, are left out of the file and rebuilt at run time. The folder paths are derived from the
 * OS special folders, and the folders are created on access.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Windows;
using VD.Core.Integration;
using VD.Core.Common;
using WPFLocalization;
using NLog;
using System.ComponentModel;
using Microsoft.Win32;

namespace VD.Core
{
	/// <summary>
	/// Public read/write properties without XmlIgnore are written to config.xml. The names passed
	/// to OnPropertyChanged must match the property names exactly, or bound controls will not
	/// refresh.
	/// </summary>
	public class ApplicationSettings : INotifyPropertyChanged
	{
        /// <summary>
        /// Used only by Instance to serialize the first creation. Reload and Save do not take it.
        /// </summary>
        private static object lockFlag = new object();
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// File name of the shortcut placed in the user's Startup folder. RunOnLoad treats its
        /// presence as the run-at-logon state.
        /// </summary>
        public const string STARTUP_SHORTCUT_FILE = "TelmeLin.lnk";
        /// <summary>
        /// Passed as the shortcut argument when RunOnLoad creates the startup link.
        /// </summary>
        public const string PARAM_SILENTMODE = "/silent";
        public const string PARAM_NOSPLASHMODE = "/nosplash";

        public const string HOMEPAGE_URL = "http://downloads.example/";
        /// <summary>
        /// {0} is a string.Format index placeholder and is filled by a composite format call.
        /// </summary>
        public const string UPGRADE_URL_TEMPLATE = "http://downloads.example/{0}/upgrade";
        /// <summary>
        /// {lang} is not a string.Format index placeholder, so it has to be substituted by text
        /// replacement, not by string.Format.
        /// </summary>
        public const string BACKMESSAGES_URL_TEMPLATE = "http://downloads.example/xml/notifications-{lang}.xml";

        /// <summary>
        /// Evaluated once when the type is initialized: the temp folder plus the localized
        /// application name. It is both the initial automatic directory and the fallback when
        /// AutomaticDirectory is set to null or empty.
        /// </summary>
        private static readonly string DAFAULT_AUTODIR = Path.Combine(Path.GetTempPath(), LocExtension.GetString("ApplicationName"));

        /// <summary>
        /// A public field marked XmlIgnore, so it is never saved and starts as true on every load.
        /// </summary>
        [XmlIgnore]
        public bool AutomaticUpdateMode = true;

        public enum CloseActions
        {
            ExitApplication = 0,
            MinimizeToTray = 1,
            Prompt = 2
        }

        /// <summary>
        /// Lazily created by Instance and cleared by Reload.
        /// </summary>
        private static ApplicationSettings instance;
        private string language = string.Empty;
        private int conversionProfileIndex = 0;
        private int conversionProfileListIndex;
        private string httpProxy = string.Empty;
        private string httpPort = string.Empty;
        private string proxyUser = string.Empty;
        private string proxyPassword = string.Empty;
        /// <summary>
        /// A relative folder name. It is resolved against whatever base the consumer uses, not
        /// against the data folders here.
        /// </summary>
        private string profilesFolder = @"profiles";
        private int deviceListened;
        private string lastEventsListViewState = "opened";
        private int checkForUpdates = 1;
        private int maxSimultaneousDownload = 10;
        private int maxConcurentDownloads = 2;
        private int maxConcurentConversions = 1;
        private int feedsUpdateRegularity = 10;
        private int maxDownloadSpeedLimit = 0;
        private double lastWindowPosLeft = 0;
        private double lastWindowPosTop = 0;
        private double lastWindowWidth = 800;
        private double lastWindowHeight = 600;
        private WindowState lastWindowState = WindowState.Normal;
        private CloseActions defaultCloseAction = CloseActions.Prompt;
        private long maxCacheFolderSizeBytes = 1073741824; //1 GB
        private bool monitorClipboard = true;
        private bool httpProxyUse = false;
        private bool weekdaysDownloads = true;
        private bool weekendsDownloads = true;
        private bool schedulerEnabled = false;
        private bool scheduleEnableTimeLimits = false;
        private bool downloadURLImmediately = false;
        private bool showSaveConfirmation = true;
        private bool provideUsageInformation = true;
        private bool enableHistoryCatcher = true;
        private bool winPCapStartSuccess = true;
        private bool restoreDefaultPosition = true;
        private bool displayEventsList = true;
        private bool displaySidebar = true;
        private bool clearDownloadsOnRestart = true;
        private bool oldLicenseNotified = false;
        /// <summary>
        /// Has no initializer. The constructor fills it from the shell folder registry value, and
        /// it can end up null if that value is empty.
        /// </summary>
        private string defaultDirectory;
        private string automaticDirectory = DAFAULT_AUTODIR;
        /// <summary>
        /// Not serialized directly, because XmlSerializer cannot write TimeSpan. The
        /// XMLScheduledDownloadsFrom and XMlScheduledDownloadsTo string properties carry these
        /// values to and from the file.
        /// </summary>
        [XmlIgnore]
        public TimeSpan? ScheduledDownloadsFrom = null;
        [XmlIgnore]
        public TimeSpan? ScheduledDownloadsTo = null;
        /// <summary>
        /// Replaced as a whole object when the file is deserialized, through the IntegrationOptions
        /// setter.
        /// </summary>
        private SerializableDictionary<string, CommonIntegrationOption> integrationOptions =
            new SerializableDictionary<string, CommonIntegrationOption>();
        private SerializableList<FavoriteDiskItem> diskFavorites =
            new SerializableList<FavoriteDiskItem>();
        private SerializableList<string> conversionProfileFavorites = new SerializableList<string>();

        /// <summary>
        /// Raised by Save only after the XML file has been written without throwing.
        /// </summary>
        public event EventHandler Saved;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Private, so code outside the class reaches the settings only through Instance. Field
        /// initializers have already run here, so automaticDirectory already holds the temp-based
        /// default when it is created.
        /// </summary>
        private ApplicationSettings()
        {
            CreateRequiredDir(AutomaticDirectory);
            // Looks up the "My Video" value under the user's Explorer Shell Folders key. If the
            // value is absent, the fallback is Personal plus "My Videos". A present but empty
            // value yields null.
            defaultDirectory = ReadShellFolderPath("My Video", System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "My Videos"));
        }

		/// <summary>
		/// This and the following simple properties store the value as given and raise
		/// PropertyChanged. They do no validation, and they notify even when the value is
		/// unchanged.
		/// </summary>
		public string Language
		{
            get { return language; }          
            set 
            {
                language = value;
                OnPropertyChanged("Language");
            }
		}

        public string HttpProxy
        {
            get { return httpProxy; }
            set
            {
                httpProxy = value;
                OnPropertyChanged("HttpProxy");
            }
        }

        public string HttpPort
        {
            get { return httpPort; }
            set
            {
                httpPort = value;
                OnPropertyChanged("HttpPort");
            }
        }

        public string ProxyUser
        {
            get { return proxyUser; }
            set
            {
                proxyUser = value;
                OnPropertyChanged("ProxyUser");
            }
        }

        public string ProxyPassword
        {
            get { return proxyPassword; }
            set
            {
                proxyPassword = value;
                OnPropertyChanged("ProxyPassword");
            }
        }

        public string ProfilesFolder
        {
            get { return profilesFolder; }
            set
            {
                profilesFolder = value;
                OnPropertyChanged("ProfilesFolder");
            }
        }

        public string LastEventsListViewState
        {
            get { return lastEventsListViewState; }
            set
            {
                lastEventsListViewState = value;
                OnPropertyChanged("LastEventsListViewState");
            }
        }

        public int CheckForUpdates
        {
            get { return 1; }
            set
            {
                checkForUpdates = value;
                OnPropertyChanged("CheckForUpdates");
            }
        }

        public int MaxSimultaneousDownload
        {
            get { return maxSimultaneousDownload; }
            set
            {
                maxSimultaneousDownload = value;
                OnPropertyChanged("MaxSimultaneousDownload");
            }
        }
        public int MaxConcurentDownloads
        {
            get { return maxConcurentDownloads; }
            set
            {
                maxConcurentDownloads = value;
                OnPropertyChanged("MaxConcurentDownloads");
            }
        }

        #region MaxConcurentConversions
        public int MaxConcurentConversions
        {
            get { return maxConcurentConversions; }
            set 
            {
                maxConcurentConversions = value;
                OnPropertyChanged("MaxConcurentConversions");
            }
        }
        #endregion

        #region ConversionProfileListIndex
        public int ConversionProfileListIndex
        {
            get { return conversionProfileListIndex; }
            set 
            {
                conversionProfileListIndex = value;
                OnPropertyChanged("ConversionProfileListIndex");
            }
        }
        #endregion

        #region ConversionProfileIndex
        public int ConversionProfileIndex
        {
            get { return conversionProfileIndex; }
            set 
            {
                conversionProfileIndex = value;
                OnPropertyChanged("ConversionProfileIndex");
            }
        }
        #endregion

        public int FeedsUpdateRegularity
        {
            get { return feedsUpdateRegularity; }
            set
            {
                feedsUpdateRegularity = value;
                OnPropertyChanged("FeedsUpdateRegularity");
            }
        }

        public int MaxDownloadSpeedLimit
        {
            get { return maxDownloadSpeedLimit; }
            set
            {
                maxDownloadSpeedLimit = value;
                OnPropertyChanged("MaxDownloadSpeedLimit");
            }
        }

        #region LastWindowPosLeft
        public double LastWindowPosLeft
        {
            get { return lastWindowPosLeft; }
            set 
            {
                lastWindowPosLeft = value;
                OnPropertyChanged("LastWindowPosLeft");
            }
            
        }
        #endregion

        #region LastWindowPosTop
        public double LastWindowPosTop
        {
            get { return lastWindowPosTop; }
            set 
            {
                lastWindowPosTop = value;
                OnPropertyChanged("LastWindowPosTop");
            }
        }
        #endregion

        #region LastWindowWidth
        public double LastWindowWidth
        {
            get { return lastWindowWidth; }
            set 
            {
                lastWindowWidth = value;
                OnPropertyChanged("LastWindowWidth");
            }
        }
        #endregion

        #region LastWindowHeight
        public double LastWindowHeight
        {
            get { return lastWindowHeight; }
            set 
            {
                lastWindowHeight = value;
                OnPropertyChanged("LastWindowHeight");
            }
        }
        #endregion

        #region LastWindowState
        public WindowState LastWindowState
        {
            get { return lastWindowState; }
            set 
            {
                lastWindowState = value;
                OnPropertyChanged("LastWindowState");
            }
        }
        #endregion
        #region DefaultCloseAction
        public CloseActions DefaultCloseAction
        {
            get { return defaultCloseAction; }
            set 
            {
                defaultCloseAction = value;
                OnPropertyChanged("DefaultCloseAction");
            }
        }
        #endregion

        public long MaxCacheFolderSizeBytes
        {
            get { return maxCacheFolderSizeBytes; }
            set
            {
                maxCacheFolderSizeBytes = value;
                OnPropertyChanged("MaxCacheFolderSizeBytes");
            }
        }

        public bool MonitorClipboard
        {
            get { return monitorClipboard; }
            set
            {
                monitorClipboard = value;
                OnPropertyChanged("MonitorClipboard");
            }
        }

        public bool HttpProxyUse
        {
            get { return httpProxyUse; }
            set
            {
                httpProxyUse = value;
                OnPropertyChanged("HttpProxyUse");
            }
        }

        public bool WeekdaysDownloads
        {
            get { return weekdaysDownloads; }
            set
            {
                weekdaysDownloads = value;
                OnPropertyChanged("WeekdaysDownloads");
            }
        }

        public bool WeekendsDownloads
        {
            get { return weekendsDownloads; }
            set
            {
                weekendsDownloads = value;
                OnPropertyChanged("WeekendsDownloads");
            }
        }

        public bool SchedulerEnabled
        {
            get { return schedulerEnabled; }
            set
            {
                schedulerEnabled = value;
                OnPropertyChanged("SchedulerEnabled");
            }
        }

        public bool ScheduleEnableTimeLimits
        {
            get { return scheduleEnableTimeLimits; }
            set
            {
                scheduleEnableTimeLimits = value;
                OnPropertyChanged("ScheduleEnableTimeLimits");
            }
        }

        public bool DownloadURLImmediately
        {
            get { return downloadURLImmediately; }
            set
            {
                downloadURLImmediately = value;
                OnPropertyChanged("DownloadURLImmediately");
            }
        }

        public bool ShowSaveConfirmation
        {
            get { return showSaveConfirmation; }
            set
            {
                showSaveConfirmation = value;
                OnPropertyChanged("ShowSaveConfirmation");
            }
        }

        public bool ProvideUsageInformation
        {
            get { return provideUsageInformation; }
            set
            {
                provideUsageInformation = value;
                OnPropertyChanged("ProvideUsageInformation");
            }
        }

        public bool RestoreDefaultPosition
        {
            get { return restoreDefaultPosition; }
            set
            {
                restoreDefaultPosition = value;
                OnPropertyChanged("RestoreDefaultPosition");
            }
        }
        public bool DisplayEventsList
        {
            get { return displayEventsList; }
            set
            {
                displayEventsList = value;
                OnPropertyChanged("DisplayEventsList");
            }
        }
        public bool DisplaySidebar
        {
            get { return displaySidebar; }
            set
            {
                displaySidebar = value;
                OnPropertyChanged("DisplaySidebar");
            }
        }
        public bool ClearFinishedDownloadsOnRestart
        {
            get { return clearDownloadsOnRestart; }
            set
            {
                clearDownloadsOnRestart = value;
                OnPropertyChanged("ClearFinishedDownloadsOnRestart");
            }
        }

        /// <summary>
        /// Marked XmlIgnore, so it is run-time state only and reads as 0 after every load.
        /// </summary>
        [XmlIgnore]
        public int DeviceListened
        {
            get { return deviceListened; }
            set
            {
                deviceListened = value;
                OnPropertyChanged("DeviceListened");
            }
        }

        /// <summary>
        /// Marked XmlIgnore, so it starts as true each run until code at run time sets it.
        /// </summary>
        [XmlIgnore]
        public bool WinPCapStartSuccess
        {
            get { return winPCapStartSuccess; }
            set
            {
                winPCapStartSuccess = value;
                OnPropertyChanged("WinPCapStartSuccess");
            }
        }

        public bool OldLicenseNotified
        {
            get { return oldLicenseNotified; }
            set 
            { 
                oldLicenseNotified = true;
                OnPropertyChanged("OldLicenseNotified");
            }
        }

        /// <summary>
        /// Set by Instance to true only when no config file existed, and to false after a
        /// successful load. On the load-failure path it keeps the default, false.
        /// </summary>
        [XmlIgnore]
        public bool IsFirstStart { get; protected set; }

        /// <summary>
        /// Also raises a change for WinPCapStartSuccess, so that anything bound to that property
        /// re-evaluates when this flag flips.
        /// </summary>
        public bool EnableHistoryCatcher
        {
            get { return enableHistoryCatcher; }
            set
            {
                enableHistoryCatcher = value;
                OnPropertyChanged("EnableHistoryCatcher");
                OnPropertyChanged("WinPCapStartSuccess");
            }
        }

        /// <summary>
        /// The getter and the setter both try to create the folder, so a path that was deleted
        /// outside the program is created again on the next access.
        /// </summary>
        public string DefaultDirectory
        {
            get 
            {
                // If defaultDirectory is null, Directory.Exists returns false and CreateDirectory
                // throws. CreateRequiredDir logs that exception, and the getter then returns null.
                CreateRequiredDir(defaultDirectory);
                return defaultDirectory; 
            }
            set 
            {
                defaultDirectory = value;
                CreateRequiredDir(defaultDirectory);
            }
        }

        public string AutomaticDirectory
        {
            get
            {
                CreateRequiredDir(automaticDirectory);
                return automaticDirectory;
            }
            set
            {
                // Null or empty input falls back to the temp-based default, so the stored path is
                // never empty. This setter also runs during deserialization, which creates the
                // folder at load time.
                if (!string.IsNullOrEmpty(value))
                {
                    automaticDirectory = value;
                }
                else
                {
                    automaticDirectory = DAFAULT_AUTODIR;
                }
                CreateRequiredDir(automaticDirectory);
            }
        }

        /// <summary>
        /// Marked XmlIgnore and computed from LocalAppData on each read, so reading it also makes
        /// sure the data folder exists.
        /// </summary>
        [XmlIgnore]
        public string TaskListLocation
        {
            get
            {
                return Path.Combine(LocalAppData, "tasks.xml");
            }
        }

        /// <summary>
        /// Creates the folder only when it is missing. Any failure, such as a null path, a bad path
        /// or denied access, is logged at trace level and swallowed, so callers go on with a path
        /// that may not exist.
        /// </summary>
        private void CreateRequiredDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    logger.TraceException("", ex);
                }
            }
        }

        /// <summary>
        /// Each access goes through LocalAppData and so creates the folder, for example
        /// "%LOCALAPPDATA%\TelmeLin\config.xml".
        /// </summary>
        public static string ConfigLocation
        {
            get
            {
                string configLocation = Path.Combine(LocalAppData, "config.xml");
                logger.Trace(string.Format("ConfigLocation={0}", configLocation));
                return configLocation;
            }
        }


        /// <summary>
        /// Lives in the same local data folder as config.xml. As with ConfigLocation, each read
        /// recomputes the path and may create the folder.
        /// </summary>
        public static string DownloadedRssLocation
        {
            get
            {
                string rssLocation = Path.Combine(LocalAppData, "downloadedRSS.txt");
                logger.Trace(string.Format("DownloadedRssLocation={0}", rssLocation));
                return rssLocation;
            }
        }

        /// <summary>
        /// Unlike the config and task files, this one sits under the roaming AppData folder, not
        /// under the local one.
        /// </summary>
        [XmlIgnore]
        public static string CacheLocation
        {
            get
            {
                string cacheLocation = Path.Combine(AppData, "cache.xml");
                logger.Trace(string.Format("CacheLocation={0}", cacheLocation));
                return cacheLocation;
            }
        }

        /// <summary>
        /// The per-user, non-roaming data folder plus the fixed application subfolder. If creation
        /// fails the path is still returned, so later file access may fail on its own.
        /// </summary>
        [XmlIgnore]
        public static string LocalAppData
        {
            get
            {
                string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelmeLin");
                try
                {
                    if (!Directory.Exists(localAppData))
                    {
                        Directory.CreateDirectory(localAppData);
                    }
                }
                catch(Exception ex)
                {
                    logger.DebugException("Unable to create LocalAppData folder", ex);
                }
                    
                logger.Trace(string.Format("LocalAppData={0}", localAppData));
                return localAppData;
            }
        }

        /// <summary>
        /// The roaming counterpart of LocalAppData, with the same create-if-missing behavior and
        /// the same swallowed failure.
        /// </summary>
        [XmlIgnore]
        public static string AppData
        {
            get
            {
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelmeLin");
                try
                {
                    if (!Directory.Exists(appData))
                    {
                        Directory.CreateDirectory(appData);
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to create AppData folder", ex);
                }
                logger.Trace(string.Format("AppData={0}", appData));
                return appData;
            }
        }

        /// <summary>
        /// Thread-safe lazy singleton. The first caller loads or builds the instance under
        /// lockFlag, and later callers get the same object until Reload clears it.
        /// </summary>
        [XmlIgnore]
        public static ApplicationSettings Instance
        {
            get
            {
                lock (lockFlag)
                {
                    if (instance == null)
                    {
                        try
                        {
                            // ConfigLocation is recomputed on each read, which also makes sure the
                            // folder exists before the file is opened.
                            if (File.Exists(ConfigLocation))
                            {
                                logger.Trace("Deserialize instance of ApplicationSettings");
                                using (FileStream fs = new FileStream(ConfigLocation, FileMode.Open, FileAccess.Read))
                                {
                                    XmlSerializer serializer = new XmlSerializer(typeof(ApplicationSettings));
                                    // Deserializing runs the private constructor and then each
                                    // public setter, so directory setters create their folders
                                    // here. PropertyChanged fires with no subscribers yet.
                                    instance = (ApplicationSettings)serializer.Deserialize(fs);
                                    // The XmlIgnore state is not in the file, so it is set by hand
                                    // after loading.
                                    instance.IsFirstStart = false;
                                }
                            }
                            else
                            {
                                instance = new ApplicationSettings();
                                // On a first run the startup shortcut is created, because the
                                // RunOnLoad setter writes the link file when it is missing.
                                instance.RunOnLoad = true;
                                instance.IsFirstStart = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.DebugException("Unable deserialize ApplicationSettings", ex);
                            // Any load failure, such as a corrupt XML file, falls back to
                            // defaults. Unlike the first-run path, this one does not touch the
                            // startup shortcut and leaves IsFirstStart false.
                            instance = new ApplicationSettings();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if absent, under HKEY_CURRENT_USER. GetValue
        /// returns defaultValue when the named value is missing. An empty result becomes null, so
        /// callers must handle null.
        /// </summary>
        public static string ReadShellFolderPath(string folderName, string defaultValue)
        {
            RegistryKey Key = Registry.CurrentUser;
            Key = Key.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
            string path = Key.GetValue(folderName, defaultValue) as string;
            Key.Close();
            if (string.IsNullOrEmpty(path))
                return null;
            return path;
        }

        /// <summary>
        /// Clears the cached instance without taking lockFlag. The next Instance read loads
        /// config.xml again as a new object, and handlers attached to the old instance's events
        /// stay on the old object.
        /// </summary>
        public static void Reload()
        {
            logger.Trace("Reload");
            instance = null;
        }

        /// <summary>
        /// Every exception is logged and swallowed, so callers cannot tell from the call whether
        /// the write succeeded.
        /// </summary>
        public void Save()
        {
            logger.Trace("Save");
            try
            {
                // FileMode.Create truncates any existing config.xml before the new content is
                // serialized into it.
                using (FileStream fs = new FileStream(ConfigLocation, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ApplicationSettings));
                    serializer.Serialize(fs, this);
                }
                // Skipped when serialization throws. The feeds manager is saved after Saved
                // handlers have run, and only if they did not throw either.
                OnSaved();
                VD.Core.Feeds.FeedsManager.Instance.Save();
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable save ApplicationSettings", ex);
            }
        }

        /// <summary>
        /// Static and marked XmlIgnore. The path is rebuilt on each read from the current user's
        /// Startup folder.
        /// </summary>
        [XmlIgnore]
        public static string StartupLinkPath
        {
            get
            {
                string startUp = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (string.IsNullOrEmpty(startUp))
                {
                    // Used only when the OS reports no Startup folder path.
                    startUp = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Startup";
                }
                string linkPath = Path.Combine(startUp, STARTUP_SHORTCUT_FILE);
                logger.Trace(string.Format("StartupLinkPath={0}", linkPath));
                return linkPath;
            }
        }

        /// <summary>
        /// The state lives only in the startup shortcut file, not in config.xml. Setting true while
        /// the shortcut exists leaves its target and arguments as they are. The shortcut points to
        /// TelmeLin.exe in the folder of this assembly and passes /silent. Failures are logged, and
        /// the getter reports false if the check throws.
        /// </summary>
        [XmlIgnore]
        public bool RunOnLoad
        {
            get
            {
                try
                {
                    bool fileExist = File.Exists(StartupLinkPath);
                    logger.Trace(string.Format("RunOnLoad={0}", fileExist));
                    return fileExist;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                logger.Trace(string.Format("Set RunOnLoad={0}", value));
                try
                {
                    bool fileExist = File.Exists(StartupLinkPath);
                    // Creates the link only when it is missing, so setting true repeatedly does
                    // not rewrite the file. Setting false deletes it only if it is present.
                    if (value && !fileExist)
                    {
                        ShortcutFile sf = new ShortcutFile(ShortcutFile.LinkType.File);
                        // The target is resolved next to the executing assembly's location, so the
                        // link follows wherever the program is installed.
                        sf.SetPath(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TelmeLin.exe"));
                        sf.SetArguments(PARAM_SILENTMODE);
                        sf.Save(StartupLinkPath);
                    }
                    else if (!value)
                    {
                        if (fileExist)
                        {
                            File.Delete(StartupLinkPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.DebugException(string.Format("Unable set RunOnLoad={0}", value), ex);
                }
            }
        }

        /// <summary>
        /// XmlSerializer writes this string in place of the TimeSpan. XmlConvert uses the ISO 8601
        /// duration form, so 8 hours 30 minutes becomes "PT8H30M". A null return leaves the element
        /// out, and on load the setter is then not called, so the value stays null.
        /// </summary>
        public string XMLScheduledDownloadsFrom
        {
            get
            {
                if (!ScheduledDownloadsFrom.HasValue)
                {
                    return null;
                }
                return XmlConvert.ToString(ScheduledDownloadsFrom.Value);
            }
            set
            {
                // Parses the duration text back, so "PT8H30M" becomes 08:30:00.
                ScheduledDownloadsFrom = XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// Same conversion as XMLScheduledDownloadsFrom, applied to the end of the download window.
        /// </summary>
        public string XMlScheduledDownloadsTo
        {
            get
            {
                if (!ScheduledDownloadsTo.HasValue)
                {
                    return null;
                }
                return XmlConvert.ToString(ScheduledDownloadsTo.Value);
            }
            set
            {
                ScheduledDownloadsTo = XmlConvert.ToTimeSpan(value);
            }
        }

        /// <summary>
        /// This collection property and the two below it raise no PropertyChanged. They exist so
        /// that XmlSerializer can read and replace the collections as a whole.
        /// </summary>
        public SerializableDictionary<string, CommonIntegrationOption> IntegrationOptions
        {
            get
            {
                return integrationOptions;
            }
            set
            {
                integrationOptions = value;
            }
        }

        public SerializableList<FavoriteDiskItem> FavoriteDiskLocations
        {
            get
            {
                return diskFavorites;
            }
            set
            {
                diskFavorites = value;
            }
        }

        public SerializableList<string> FavoriteConversionProfiles
        {
            get
            {
                return conversionProfileFavorites;
            }
            set
            {
                conversionProfileFavorites = value;
            }
        }

        /// <summary>
        /// Public, so it can also be raised without a Save. It does nothing when there are no
        /// subscribers.
        /// </summary>
        public void OnSaved()
        {
            if (Saved != null)
                Saved(this, new EventArgs());
        }

        /// <summary>
        /// Public, so other code can raise notifications for computed values. It is skipped when
        /// nothing is subscribed.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
	}
}
