/*
 * Turns what the user enters into TaskManager calls: lines of the URL box become download or merge
 * tasks, and chosen files become conversion or burning tasks, using the profile picked through two
 * linked combo boxes. The type, text and start index of the last search are kept in fields, so
 * that a request for more results continues the same query one page further on. The RSS panel is
 * built on demand, and its download event goes back into the same queueing path. Failures are
 * routed through ShowError, and closing the window disposes the task manager and then saves the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelmeLin.UI;
using VD.Core;
using VD.Core.Common;
using VD.Core.DVDBurning;
using VD.Core.ErrorManagement;
using VD.Core.Feeds;
using VD.Core.Tasks;
using VD.Core.Video.Search;
using VD.Core.VideoConversion;
using WPFLocalization;

namespace TelmeLin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: downloads by page URL, conversion and burning, the
    /// video search, the RSS panel when the licence allows it, and the task list.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Results asked for per search page, and also the step by which searchStartIndex moves
        /// when more are requested.
        /// </summary>
        private const int SEARCH_PAGE_SIZE = 20;

        /// <summary>
        /// The names of all the searchers of VideoSearchManager.
        /// </summary>
        private static readonly string[] SEARCH_SITES = { "youtube.com", "video.google.com", "video.yahoo.com", "www.dailymotion.com" };

        /// <summary>
        /// The query of the last search, kept for searchExplorer_AskMore; searchText stays null
        /// until the first search, which tells AskMore there is nothing to continue.
        /// </summary>
        private SearchType searchType;
        private string searchText;
        private int searchStartIndex;

        public MainWindow()
        {
            InitializeComponent();
            // Binds to the manager's own collection, so tasks that TaskManager adds or removes
            // appear in the list without any refresh here.
            lstTasks.ItemsSource = TaskManager.Instance.Tasks;
            cbVideoFormat.ItemsSource = Enum.GetValues(typeof(VideoFormat));
            // Preselecting the first entry keeps SelectedItem non-null for the casts in
            // btnBurn_Click and btnSearch_Click.
            cbVideoFormat.SelectedIndex = 0;
            cbSearchType.ItemsSource = Enum.GetValues(typeof(SearchType));
            cbSearchType.SelectedIndex = 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            logger.Trace("Window_Loaded");
            ConversionProfileManager profiles = ConversionProfileManager.Instance;
            // Each item is a whole profile list; choosing one fills cbProfile. Setting
            // SelectedIndex from the saved setting raises cbProfileList_SelectionChanged, which
            // then restores the saved profile.
            cbProfileList.ItemsSource = new[] { profiles.SimpleProfiles, profiles.AdvancedProfiles, profiles.FavoritesProfiles };
            cbProfileList.SelectedIndex = ApplicationSettings.Instance.ConversionProfileListIndex;
        }

        #region Download, conversion and burning

        private VideoConversionProfile SelectedProfile
        {
            // Null when nothing is selected; the task methods receive it unchanged.
            get { return cbProfile.SelectedItem as VideoConversionProfile; }
        }

        /// <summary>
        /// The lines of the URL box, without blank ones.
        /// </summary>
        private string[] Urls
        {
            // Splitting on both '\r' and '\n' handles either line ending. For example, "a\r\n
            // \r\n b " yields "a", "  " and " b ", which trim to "a", "" and "b"; the empty entry
            // is dropped, leaving two URLs.
            get { return txtUrls.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => u.Length > 0).ToArray(); }
        }

        private void cbProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logger.Trace("cbProfileList_SelectionChanged");
            // Read before cbProfile is refilled, because refilling raises
            // cbProfile_SelectionChanged, which writes ConversionProfileIndex.
            int profileIndex = ApplicationSettings.Instance.ConversionProfileIndex;
            ApplicationSettings.Instance.ConversionProfileListIndex = cbProfileList.SelectedIndex;
            cbProfile.ItemsSource = cbProfileList.SelectedItem as ConversionProfileList;
            // A saved index that the new list is too short for falls back to the first profile.
            // For example, a saved 5 with three profiles selects 0.
            cbProfile.SelectedIndex = profileIndex < cbProfile.Items.Count ? profileIndex : 0;
        }

        private void cbProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logger.Trace("cbProfile_SelectionChanged");
            // Replacing cbProfile's items can leave the selection at -1 for a moment; skipping
            // that value keeps the saved index from being overwritten.
            if (cbProfile.SelectedIndex >= 0)
            {
                ApplicationSettings.Instance.ConversionProfileIndex = cbProfile.SelectedIndex;
            }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnDownload_Click");
            foreach (string url in Urls)
            {
                try
                {
                    // Each line is queued on its own, so a line that returns Guid.Empty or throws
                    // shows its message and the later lines are still tried.
                    if (TaskManager.Instance.AddDownloadTask(url, ApplicationSettings.Instance.DefaultDirectory, SelectedProfile) == Guid.Empty)
                    {
                        MessageBox.Show(this, string.Format(LocExtension.GetString("UnsupportedSite"), url), LocExtension.GetString("ApplicationName"));
                    }
                }
                catch (Exception ex)
                {
                    ShowError(this, ex);
                }
            }
        }

        /// <summary>
        /// The lines of the URL box are the parts of one video, downloaded into the default folder
        /// and merged into the chosen file.
        /// </summary>
        private void btnMerge_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnMerge_Click");
            string[] urls = Urls;
            SaveFileDialog dialog = new SaveFileDialog();
            // With no URL lines, no dialog opens and nothing is queued.
            if (urls.Length > 0 && dialog.ShowDialog(this) == true)
            {
                try
                {
                    TaskManager.Instance.AddMergeTask(urls, dialog.FileName, ApplicationSettings.Instance.DefaultDirectory, SelectedProfile);
                }
                catch (Exception ex)
                {
                    ShowError(this, ex);
                }
            }
        }

        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnConvert_Click");
            OpenFileDialog dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog(this) == true)
            {
                TaskManager.Instance.AddConversionTasks(dialog.FileNames, SelectedProfile);
            }
        }

        /// <summary>
        /// Burns the chosen video files to the recorder, or writes them to an image file when
        /// asked.
        /// </summary>
        private void btnBurn_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnBurn_Click");
            // The availability check comes before any dialog, so an unavailable burner ends the
            // click at once.
            if (!FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Burner, true, LocExtension.GetString("BurnerUnavailable"), this))
            {
                return;
            }
            OpenFileDialog files = new OpenFileDialog { Multiselect = true };
            if (files.ShowDialog(this) != true)
            {
                return;
            }
            BurningDevice device = null;
            string imageFile = null;
            // Exactly one of imageFile and device is set, and the other is passed as null;
            // cancelling the image dialog abandons the whole burn.
            if (chkBurnToImage.IsChecked == true)
            {
                SaveFileDialog image = new SaveFileDialog { DefaultExt = "iso", Filter = "ISO|*.iso" };
                if (image.ShowDialog(this) != true)
                {
                    return;
                }
                imageFile = image.FileName;
            }
            else
            {
                device = new BurningDevice();
            }
            TaskManager.Instance.AddBurningTask(txtDiscTitle.Text, files.FileNames, device, imageFile, (VideoFormat)cbVideoFormat.SelectedItem);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnSettings_Click");
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        #endregion

        #region Task list

        private Task SelectedTask
        {
            get { return lstTasks.SelectedItem as Task; }
        }

        private void menuPause_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuPause_Click");
            // SelectedTask is null both when nothing is selected and when the selected item is not
            // a Task.
            if (SelectedTask != null)
            {
                TaskManager.Instance.PauseTask(SelectedTask);
            }
        }

        private void menuResume_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuResume_Click");
            if (SelectedTask != null)
            {
                TaskManager.Instance.ResumeTask(SelectedTask);
            }
        }

        private void menuRestart_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuRestart_Click");
            // Only download tasks can be restarted, and each restarts with its own OutputProfile;
            // other kinds are ignored.
            DownloadTask task = SelectedTask as DownloadTask;
            if (task != null)
            {
                try
                {
                    TaskManager.Instance.RestartTask(task, task.OutputProfile);
                }
                catch (Exception ex)
                {
                    ShowError(this, ex);
                }
            }
        }

        private void menuDelete_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuDelete_Click");
            if (SelectedTask != null)
            {
                TaskManager.Instance.DeleteTask(SelectedTask);
            }
        }

        private void menuMoveUp_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuMoveUp_Click");
            if (SelectedTask != null)
            {
                TaskManager.Instance.ChangeTaskPriority(SelectedTask, TaskManager.TaskPriorityChange.MoveUp);
            }
        }

        private void menuMoveDown_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("menuMoveDown_Click");
            if (SelectedTask != null)
            {
                TaskManager.Instance.ChangeTaskPriority(SelectedTask, TaskManager.TaskPriorityChange.MoveDown);
            }
        }

        #endregion

        #region Search

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnSearch_Click");
            searchType = (SearchType)cbSearchType.SelectedItem;
            searchText = txtSearch.Text;
            // A new search starts at 1, so start indexes are 1-based: the pages begin at 1, 21, 41
            // and so on.
            searchStartIndex = 1;
            Search(false);
        }

        private void searchExplorer_AskMore(object sender, EventArgs e)
        {
            logger.Trace("searchExplorer_AskMore");
            if (searchText != null)
            {
                // For example, after the first page at 1, the next request asks for 20 results
                // from 21.
                searchStartIndex += SEARCH_PAGE_SIZE;
                Search(true);
            }
        }

        private void Search(bool append)
        {
            logger.Trace("Search");
            try
            {
                IList<MovieInfo> items = VideoSearchManager.SearchVideos(searchType, searchText, searchStartIndex, SEARCH_PAGE_SIZE, SEARCH_SITES);
                // append false replaces the shown results, while true adds the new page after
                // them.
                searchExplorer.Fill(items, append);
            }
            catch (Exception ex)
            {
                ShowError(this, ex);
            }
        }

        #endregion

        #region RSS

        /// <summary>
        /// The RSS panel is hosted the first time its tab is selected while the licence allows it.
        /// </summary>
        private void tabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, so only tabMain's own
            // changes count. A non-null rssHost.Content means the panel already exists. If the
            // licence check fails, Content stays null and the check runs again the next time the
            // tab is chosen.
            if (e.Source == tabMain && tabMain.SelectedItem == tabRss && rssHost.Content == null)
            {
                logger.Trace("tabMain_SelectionChanged");
                if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.Rss, true, LocExtension.GetString("RssUnavailable"), this))
                {
                    RssPanel rssPanel = new RssPanel();
                    // Play and Browse both open the item's URL through the shell; only Download
                    // queues a task.
                    rssPanel.Download += videoList_Download;
                    rssPanel.Play += videoList_OpenUrl;
                    rssPanel.Browse += videoList_OpenUrl;
                    rssPanel.OpenSettings += rssPanel_OpenSettings;
                    rssHost.Content = rssPanel;
                }
            }
        }

        /// <summary>
        /// Queues the video with the item's profile (the Original profile when it names none that
        /// exists) into the item's folder (the default folder when it names none).
        /// </summary>
        private void videoList_Download(object sender, DownloadEventArgs e)
        {
            logger.Trace("videoList_Download");
            try
            {
                ConversionProfileManager profiles = ConversionProfileManager.Instance;
                // Favorites are not searched. If no profile matches and no Original profile
                // exists, profile stays null and is passed on as such.
                VideoConversionProfile profile = profiles.SimpleProfiles.Concat(profiles.AdvancedProfiles).FirstOrDefault(p => p.Identity == e.ProfileIdentity) ??
                    profiles.AdvancedProfiles.FirstOrDefault(p => p.TargetDevice == VideoConversionProfile.TargetDevices.Original);
                // An item that names no folder falls back to the default directory, as the buttons
                // do.
                string folder = string.IsNullOrEmpty(e.Folder) ? ApplicationSettings.Instance.DefaultDirectory : e.Folder;
                TaskManager.Instance.AddDownloadTask(e.Url, folder, profile);
            }
            catch (Exception ex)
            {
                ShowError(this, ex);
            }
        }

        private void videoList_OpenUrl(object sender, UrlEventArgs e)
        {
            logger.Trace("videoList_OpenUrl");
            Utils.OpenByShell(e.Url);
        }

        /// <summary>
        /// Feeds are edited in feeds.xml, so the folder that holds it is opened.
        /// </summary>
        private void rssPanel_OpenSettings(object sender, EventArgs<string> e)
        {
            logger.Trace("rssPanel_OpenSettings");
            Utils.OpenByShell(FeedsManager.LocalAppData);
        }

        #endregion

        /// <summary>
        /// Logs the error to the event log and shows its message.
        /// </summary>
        internal static void ShowError(Window owner, Exception ex)
        {
            logger.DebugException("Operation failed", ex);
            // Besides the debug log, the error goes to the in-app log list with its time and
            // exception.
            LogManager.Instance.Add(new LogItem { Type = LogItemType.Error, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
            MessageBox.Show(owner, ex.Message, LocExtension.GetString("ApplicationName"));
        }

        /// <summary>
        /// Disposing the task queue is what saves tasks.xml.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            logger.Trace("Window_Closing");
            // The manager is disposed before the settings are saved; the close itself is never
            // cancelled here.
            TaskManager.Instance.Dispose();
            ApplicationSettings.Instance.Save();
        }
    }
}
