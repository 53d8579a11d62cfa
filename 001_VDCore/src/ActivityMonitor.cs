/*
 * Sends usage pings over HTTP. When usage information is switched on in ApplicationSettings,
 * LogUserAction builds a query URL and requests it on a new thread. The URL carries the action
 * name, Version, UI language, OS version, local time, primary screen size and culture country.
 * Callers get the single object through the lazily created Instance property. Enabled reads and
 * writes the shared setting. Version is set by callers; if it is still null, string.Format puts an
 * empty value in its place.
 */
using System;
using System.Threading;
using VD.Core.Protocols;
using System.Windows.Forms;
using VD.Core.Instrumentation;
using WPFLocalization;
using System.Globalization;
using System.Windows;

namespace VD.Core
{
    /// <summary>
    /// Utility class to provide online usage instrumentration information 
    /// </summary>
    public class ActivityMonitor
    {
        #region Constants
        /// <summary>
        /// Placeholders are numbered by argument position, not by their order in the query: {0} is
        /// the action, {1} Version, {2} UI language, {3} OS version, {4} short local time, {5} and
        /// {6} the primary monitor width and height, and {7} the country text.
        /// </summary>
        const string LOG_URL_TEMPLATE = "http://stats.example/track?Action={0}&Language={2}&ResolutionX={5}&ResolutionY={6}&Version={1}&LocalTime='{4}'&Country={7}&OperatingSystem={3}";
        #endregion Constants

        #region Construction
        ActivityMonitor()
        {
            logger.Trace("ActivityMonitor");
        }
        #endregion Construction

        #region Properties
        public static ActivityMonitor Instance
        {
            get
            {
                logger.Trace("Instance get");
                // Created on first access; the constructor has no access modifier and so is
                // private, which makes this getter the only source of instances.
                if (instance == null)
                    instance = new ActivityMonitor();

                return instance;
            }
        }

        /// <summary>
        /// Logging is enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Backed by the shared ApplicationSettings singleton, so toggling here changes the
                // stored user preference rather than any field of this class.
                return ApplicationSettings.Instance.ProvideUsageInformation;
            }
            set
            {
                ApplicationSettings.Instance.ProvideUsageInformation = value;
            }
        }

        /// <summary>
        /// Specify overall version information
        /// </summary>
        public string Version { get; set; }
        #endregion Properties

        #region Public Methods
        public void LogUserAction(UserActions action)
        {
            logger.Trace("LogUserAction");
            // Checked once per call; when disabled, nothing is built and no thread is started.
            if (!Enabled)
                return;

            // Each call gets its own new thread so the HTTP request never blocks the caller; a
            // Thread created like this is a foreground thread, so a pending request can keep the
            // process alive until it finishes.
            Thread logThread = new Thread(() =>
            {
                try
                {
                    // The current culture's EnglishName is passed to TextUtil.JustAfter with
                    // parentheses as the delimiters to produce the Country parameter.
                    string country = CultureInfo.CurrentCulture.EnglishName;
                    string resourceLocationStr = string.Format(LOG_URL_TEMPLATE,
                                                               Enum.GetName(typeof(UserActions), action),
                                                               Version,
                                                               LocalizationManager.UICulture.TwoLetterISOLanguageName,
                                                               Environment.OSVersion.VersionString,
                                                               DateTime.Now.ToShortTimeString(),
                                                               SystemInformation.PrimaryMonitorSize.Width,
                                                               SystemInformation.PrimaryMonitorSize.Height,
                                                               TextUtil.JustAfter(country, "(", ")"));

                    HttpProtocolProvider http = new HttpProtocolProvider();
                    // Only the request itself matters; the data it returns is discarded.
                    http.GetData(new ResourceLocation(resourceLocationStr));
                }
                catch (Exception ex)
                {
                    // Any failure inside the worker thread is only traced, so usage logging never
                    // surfaces an error to the user.
                    logger.TraceException("LogUserAction",ex);
                }
            });

            try
            {
                // Start itself can throw, for example when the thread cannot be created; that is
                // traced and swallowed too.
                logThread.Start();
            }
            catch (Exception ex)
            {
                logger.TraceException("LogUserAction", ex);
            }
        }
        #endregion Public Methods

        #region Fields
        private static ActivityMonitor instance = null;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion Fields
    }
}
