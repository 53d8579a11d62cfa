using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using TelmeLin.UI;
using VD.Core;
using VD.Core.ErrorManagement;
using VD.Core.Tasks;
using VD.Core.VideoConversion;

namespace TelmeLin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the task list and, when the licence allows it, the
    /// RSS panel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            InitializeComponent();
            lstTasks.ItemsSource = TaskManager.Instance.Tasks;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            logger.Trace("Window_Loaded");
            if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Rss, true, this))
            {
                RssPanel rssPanel = new RssPanel();
                rssPanel.Download += rssPanel_Download;
                rssPanel.Play += rssPanel_OpenUrl;
                rssPanel.Browse += rssPanel_OpenUrl;
                rssHost.Content = rssPanel;
            }
        }

        /// <summary>
        /// Queues the video with the item's profile (the Original profile when it names none that
        /// exists) into the item's folder (the default folder when it names none).
        /// </summary>
        private void rssPanel_Download(object sender, DownloadEventArgs e)
        {
            logger.Trace("rssPanel_Download");
            try
            {
                ConversionProfileManager profiles = ConversionProfileManager.Instance;
                VideoConversionProfile profile = profiles.SimpleProfiles.Concat(profiles.AdvancedProfiles).FirstOrDefault(p => p.Identity == e.ProfileIdentity) ??
                    profiles.AdvancedProfiles.FirstOrDefault(p => p.TargetDevice == VideoConversionProfile.TargetDevices.Original);
                string folder = string.IsNullOrEmpty(e.Folder) ? ApplicationSettings.Instance.DefaultDirectory : e.Folder;
                TaskManager.Instance.AddDownloadTask(e.Url, folder, profile);
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to queue the download", ex);
                LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
            }
        }

        private void rssPanel_OpenUrl(object sender, UrlEventArgs e)
        {
            logger.Trace("rssPanel_OpenUrl");
            Utils.OpenByShell(e.Url);
        }

        /// <summary>
        /// Disposing the task queue is what saves tasks.xml.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            logger.Trace("Window_Closing");
            TaskManager.Instance.Dispose();
            ApplicationSettings.Instance.Save();
        }
    }
}
