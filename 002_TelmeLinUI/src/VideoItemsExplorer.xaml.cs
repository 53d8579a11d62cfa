using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using VD.Core;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for VideoItemsExplorer.xaml: a list of videos (thumbnail, name, published
    /// date) to play, browse or download.
    /// </summary>
    public partial class VideoItemsExplorer : UserControl
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private ObservableCollection<MovieInfo> items = new ObservableCollection<MovieInfo>();

        public event EventHandler<UrlEventArgs> Play;

        public event EventHandler<UrlEventArgs> Browse;

        public event EventHandler<DownloadEventArgs> Download;

        public event EventHandler AskMore;

        public VideoItemsExplorer()
        {
            InitializeComponent();
            lstItems.ItemsSource = items;
        }

        private ICollectionView View
        {
            get { return CollectionViewSource.GetDefaultView(items); }
        }

        public object SelectedItem
        {
            get { return lstItems.SelectedItem; }
        }

        public IList SelectedItems
        {
            get { return lstItems.SelectedItems; }
        }

        /// <summary>
        /// Shows only the items it accepts; null shows all.
        /// </summary>
        public Predicate<object> Filter
        {
            get { return View.Filter; }
            set { View.Filter = value; }
        }

        public void SetSortOrder(string property, ListSortDirection direction)
        {
            logger.Trace("SetSortOrder");
            View.SortDescriptions.Clear();
            View.SortDescriptions.Add(new SortDescription(property, direction));
        }

        /// <summary>
        /// Lists the items, after the ones already listed when append is true, and downloads the
        /// items flagged DownloadImmediately.
        /// </summary>
        public void Fill(IList<MovieInfo> newItems, bool append)
        {
            logger.Trace("Fill");
            if (!append)
            {
                items.Clear();
            }
            foreach (MovieInfo item in newItems)
            {
                items.Add(item);
            }
            foreach (MovieInfo item in newItems.Where(i => i.DownloadImmediately && i.IsDownloadReady))
            {
                InitDownload(item.LinkUrl, false);
            }
        }

        /// <summary>
        /// Asks the host to download the video of the page, with the profile and folder of its
        /// listed item; askConfirmation lets the user decline first.
        /// </summary>
        public void InitDownload(string url, bool askConfirmation)
        {
            logger.Trace("InitDownload");
            if (askConfirmation && MessageBox.Show(url, WPFLocalization.LocExtension.GetString("ApplicationName"), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            MovieInfo item = items.FirstOrDefault(i => i.LinkUrl == url);
            FeedItemInfo feedItem = item as FeedItemInfo;
            if (Download != null)
            {
                Download(this, new DownloadEventArgs
                {
                    Url = url,
                    ProfileIdentity = item != null ? item.PreferedConversionProfileIdentity : null,
                    Folder = feedItem != null ? feedItem.DefaultDownloadLocation : null
                });
            }
        }

        private void lstItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            logger.Trace("lstItems_MouseDoubleClick");
            MovieInfo item = lstItems.SelectedItem as MovieInfo;
            if (item != null && Play != null)
            {
                Play(this, new UrlEventArgs { Url = item.IsBrowseReady ? item.EmbedUrl : item.LinkUrl });
            }
        }

        private void lnkName_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("lnkName_Click");
            MovieInfo item = ((FrameworkContentElement)sender).DataContext as MovieInfo;
            if (item != null && Browse != null)
            {
                Browse(this, new UrlEventArgs { Url = item.LinkUrl });
            }
        }

        private void btnMore_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnMore_Click");
            if (AskMore != null)
            {
                AskMore(this, EventArgs.Empty);
            }
        }
    }

    public class UrlEventArgs : EventArgs
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// A video to queue: its page, the identity of the conversion profile and the folder to save
    /// it in (null when the item names none).
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        public string Url { get; set; }

        public string ProfileIdentity { get; set; }

        public string Folder { get; set; }
    }
}
