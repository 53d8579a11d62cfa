/*
 * Fetches the user's configured feeds in the background, turns their RSS and Atom entries into
 * video items, and shows them in a sortable list that can be filtered by feed. A run starts on the
 * first time the panel is shown, on each tick of a timer whose period comes from the settings, on
 * a change to the feed list, or from the update button. UpdatePanelData starts the
 * BackgroundWorker, DoWork builds the item list, and RunWorkerCompleted fills the list and clears
 * the busy state set through SetState. The list's play, browse and download requests, along with
 * context-menu actions, are passed on to the host through this control's public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using VD.Core;
using System.Xml;
using VD.Core.Video;
using System.ComponentModel;
using VD.Core.Feeds;
using VD.Core.ErrorManagement;
using WPFLocalization;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for RssPanel.xaml
    /// </summary>
    public partial class RssPanel : UserControl
    {
        /// <summary>
        /// One logger shared by all instances; it traces control flow and per-item parse failures.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public event EventHandler<UrlEventArgs> Play;

        public event EventHandler<DownloadEventArgs> Download;

        public event EventHandler<UrlEventArgs> Browse;

        public event EventHandler<VD.Core.Common.EventArgs<string>> OpenSettings;

        /// <summary>
        /// Fires on a thread-pool thread; its handler marshals to the Dispatcher before touching
        /// the panel.
        /// </summary>
        private System.Timers.Timer updateTimer;

        /// <summary>
        /// Set by UpdatePanelData when a run starts, so that later visibility changes no longer
        /// trigger a refresh.
        /// </summary>
        private bool IsFirstTimeUpdated = false;

        public RssPanel()
        {
            logger.Trace("Init RssPanel");

            InitializeComponent();
            // The worker must exist before anything can call UpdatePanelData, which reads
            // backgroundWorker.IsBusy.
            InitWorker();
            UpdateFeedFilterOptions();
            this.IsVisibleChanged += RssPanel_IsVisibleChanged;
            ApplicationSettings.Instance.Saved += Instance_Saved;
            // The setting is in minutes and the timer works in milliseconds, so a value of 15
            // gives 15 * 60 * 1000 = 900000 ms.
            updateTimer = new System.Timers.Timer(ApplicationSettings.Instance.FeedsUpdateRegularity * 60 * 1000);
            updateTimer.Elapsed += updateTimer_Elapsed;
            updateTimer.Start();

            InitWarningMessage();

            // Newest items first; items with no parsed date have a null Published value.
            itemsExplorer.SetSortOrder("Published", ListSortDirection.Descending);
        }

        private void InitWarningMessage()
        {
            // The warning that links to the settings is visible only while no feeds are
            // configured; the collection handler keeps it in step.
            txtWarning.Visibility = FeedsManager.Instance.FeedDescriptions.Count>0 ? Visibility.Hidden : Visibility.Visible;

            FeedsManager.Instance.FeedDescriptions.CollectionChanged += FeedDescriptions_CollectionChanged;
        }

        private BackgroundWorker backgroundWorker;

        private void InitWorker()
        {
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
        }

        private void backgroundWorker_RunWorkerCompleted(object sender,RunWorkerCompletedEventArgs e)
        {
          try
          {
            // e.Result is null when DoWork failed outside the per-feed handler, and then the list
            // is left unchanged.
            if(e.Result is IList<FeedItemInfo>) {
     
            IList<FeedItemInfo> results = (IList<FeedItemInfo>)e.Result;
                                  
            // RunWorkerCompleted normally arrives on the UI thread. Going through the Dispatcher
            // keeps Fill on the UI thread in any case.
            // Fill receives only this run's items, with false as its second argument.
            this.Dispatcher.BeginInvoke(new Action( () => {
              // Cast needs every FeedItemInfo to be a MovieInfo, otherwise enumeration throws and
              // the outer catch logs it.
              itemsExplorer.Fill(results.Cast<MovieInfo>().ToList(),false);
            }));

          }

          var feedDescriptions = FeedsManager.Instance.FeedDescriptions;
          // The "updated" notice is logged only when at least one feed is configured, even if some
          // feeds failed.
          if(feedDescriptions.Count>0) {
             LogManager.Instance.Add(new LogItem{ Description=LocExtension.GetString("RSSUpdatedNotification"), Occured =DateTime.Now, Exception = null, Type=LogItemType.Information} );
          }

          } catch(Exception ex) {
            LogManager.Instance.Add(new LogItem{Type=LogItemType.Error, Description=LocExtension.GetString("RssProcessingError"), Occured = DateTime.Now, Exception=ex} );            
          } finally {
            // In finally, so the busy state and wait cursor are cleared after failed runs too, and
            // the next UpdatePanelData call can pass its IsActive check.
            SetState(false);
          }
        }

        void backgroundWorker_DoWork(object sender,DoWorkEventArgs e)
        {
          try
          {
           // ToArray takes a snapshot so the UI thread can change the collection while this loop
           // runs.
           var feedDescriptions = FeedsManager.Instance.FeedDescriptions.ToArray();
            IList<VD.Core.FeedItemInfo> results = new List<VD.Core.FeedItemInfo>();
            foreach (var feedDescription in feedDescriptions)
            {
              // Per-feed try: one unreachable or malformed feed is logged and skipped, and the
              // other feeds still contribute items.
              try
              {

              var provider = ProtocolProviderFactory.GetProvider( feedDescription.Location.URL );
              // Its return value is not used; the document is read again below from the same URL
              // through XmlReader.
              provider.GetData(feedDescription.Location);

              XmlReaderSettings settings = new XmlReaderSettings();
              // A DTD is parsed, but with XmlResolver null no external DTD or entity is fetched.
              settings.DtdProcessing = DtdProcessing.Parse;
              settings.XmlResolver = null;
              XDocument infoXML;
              using (XmlReader reader = XmlReader.Create(feedDescription.Location.URL, settings))
              {
                infoXML = XDocument.Load(reader);
              }
              // The feed's AutoDownload flag and conversion profile are copied into each of its
              // items.
              ParseRss(feedDescription, infoXML, results, feedDescription.ConversionProfileIdentity, feedDescription.AutoDownload);

              // Only reached after a successful parse, so a failed feed keeps its old
              // DownloadSince and its items are compared with that older time on the next run.
              feedDescription.DownloadSince = DateTime.Now;
              }catch(Exception ex) 
              {
                  LogManager.Instance.Add(new LogItem{Type=LogItemType.Error, Description=LocExtension.GetString("RssProcessingError"), Occured = DateTime.Now, Exception=ex} );            
              }
            }
            // Saved once after all feeds so the new DownloadSince values persist; a failure here
            // skips setting e.Result.
            FeedsManager.Instance.Save();
            e.Result = results;

          } catch(Exception ex) 
          {
              LogManager.Instance.Add(new LogItem{Type=LogItemType.Error, Description=LocExtension.GetString("RssProcessingError"), Occured = DateTime.Now, Exception=ex} );            
          }
        }

        private void FeedDescriptions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
          UpdateFeedFilterOptions();
          txtWarning.Visibility = FeedsManager.Instance.FeedDescriptions.Count>0 ? Visibility.Hidden : Visibility.Visible;
          // Any add or remove of a feed rebuilds the filter list and starts a refresh, unless a
          // run is already going.
          UpdatePanelData();
        }

        private void Instance_Saved(object sender, EventArgs e)
        {
            // Applies a changed refresh period from the settings to the running timer without
            // recreating it.
            updateTimer.Interval = ApplicationSettings.Instance.FeedsUpdateRegularity * 60 * 1000;
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the run is started on the UI thread, where the
        /// IsBusy check in UpdatePanelData prevents overlapping runs.
        /// </summary>
        private void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(UpdatePanelData));
        }

        void RssPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes only on a hidden-to-visible change, and only while no run has started yet.
            if (!IsFirstTimeUpdated && (bool)e.NewValue && !(bool)e.OldValue)
            {
                UpdatePanelData();
            }
        }
        

        public void UpdatePanelData()
        {
            // IsActive is set later through the Dispatcher by SetState, so IsBusy is what blocks a
            // second RunWorkerAsync right after the first, which would otherwise throw.
            if (!IsActive&&!backgroundWorker.IsBusy)
            {
                IsFirstTimeUpdated = true;
                SetState(true);
                backgroundWorker.RunWorkerAsync();
            }
        }

        private void ParseRss(FeedDescription feed,XDocument infoXML, IList<FeedItemInfo> results,string preferedProfileIdentity,bool downloadImmediately)
        {
          // Both parsers run on every document: RSS reads un-namespaced item elements and Atom
          // reads entry elements in the Atom namespace, so a document holding both kinds yields
          // items from both.
          ParseRssFeed(feed,infoXML,results,preferedProfileIdentity,downloadImmediately);
          ParseAtomFeed(feed,infoXML,results,preferedProfileIdentity,downloadImmediately);
        }

        private void ParseAtomFeed(FeedDescription feed,XDocument infoXML, IList<FeedItemInfo> results,string preferedProfileIdentity,bool downloadImmediately)
        {
            foreach (var item in infoXML.Descendants(XName.Get("entry", "http://www.w3.org/2005/Atom")))
            {
                try
                {
                    var title = item.Element(XName.Get("title", "http://www.w3.org/2005/Atom"));
                    var logo = item.Element(XName.Get("logo", "http://www.w3.org/2005/Atom"));
                    var content = item.Element(XName.Get("content", "http://www.w3.org/2005/Atom"));
                    var pubDate = item.Element(XName.Get("published", "http://www.w3.org/2005/Atom"));
                    // Thumbnail order: the logo's url attribute (in the Atom namespace), then the
                    // logo's text, then the first image src found in the content, else null.
                    var thumb = logo != null ? (logo.Attribute(XName.Get("url", "http://www.w3.org/2005/Atom")) != null ? 
                            logo.Attribute(XName.Get("url", "http://www.w3.org/2005/Atom")).Value : 
                            logo.Value != null ? logo.Value : null) : 
                            content != null? GetImgUrlSubstr(content.Value) : null;
                    var videoLink = string.Empty;
                    // Each link's text is used if present, else its href; the last link that has a
                    // handler wins, so a later video link replaces an earlier one.
                    foreach (var link in item.Elements(XName.Get("link", "http://www.w3.org/2005/Atom")))
                    {
                        var linkValue = link != null ? (!string.IsNullOrEmpty(link.Value) ? link.Value : 
                            (link.Attribute(XName.Get("href")) != null ? link.Attribute(XName.Get("href")).Value : string.Empty ) ) : string.Empty;

                        var handler = linkValue.GetHandlerByURL();
                        if (handler != null)
                        {
                            videoLink = linkValue;
                        }
                    }

                         DateTime parsedDate;
                         DateTime? PublishedOn;
                        if (pubDate != null && !string.IsNullOrEmpty(pubDate.Value) && DateTime.TryParse(pubDate.Value, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out parsedDate))
                        {
                            PublishedOn = parsedDate;
                        }
                        else
                        {
                            PublishedOn = null;
                        }

                        // Due unless the feed has a DownloadSince and the entry has date text:
                        // then only a date that parses and is not earlier than DownloadSince
                        // counts. With DownloadSince 10:00, an entry published 09:30 is not due
                        // and one at 10:15 is; unparseable text is not due, and an entry without a
                        // published element is always due.
                        var isDueForDownload = feed.DownloadSince.HasValue && pubDate != null  && !string.IsNullOrEmpty(pubDate.Value)?  (feed.DownloadSince.HasValue && PublishedOn.HasValue? PublishedOn>=feed.DownloadSince : false): true ;
                        // Entries with no recognised video link are dropped.
                        if (!string.IsNullOrEmpty(videoLink))
                        {
                            results.Add(new FeedItemInfo { Feed = feed, VideoName = (title != null ? title.Value.Replace("\n", " ").Trim() : string.Empty), 
                                LinkUrl = videoLink.Replace("http://youtube.com/?v=", "http://www.youtube.com/watch?v="), 
                                ThumnailUrl = thumb, PreferedConversionProfileIdentity=preferedProfileIdentity, 
                                DownloadImmediately = downloadImmediately? isDueForDownload : false,
                                DefaultDownloadLocation = feed.DefaultLocation,
                                Published = PublishedOn
                            });
                        }
                        
                   
                }
                catch(Exception ex)
                {
                    // Per-entry catch: a bad entry is only traced, and the rest of the feed
                    // continues.
                    logger.TraceException("Rss item parse exception", ex);
                }
            }
        }

        private void ParseRssFeed(FeedDescription feed,XDocument infoXML, IList<FeedItemInfo> results,string preferedProfileIdentity,bool downloadImmediately)
        {
            // Descendants("item") matches only un-namespaced item elements, wherever they appear
            // in the document.
            foreach (XElement item in infoXML.Descendants("item"))
            {
                try
                {
                    var link = item.Element(XName.Get("link"));
                    var title = item.Element(XName.Get("title"));
                    var description = item.Element(XName.Get("description"));
                    var pubDate = item.Element(XName.Get("pubDate"));
                    string linkUrl = link != null ? link.Value : string.Empty;

                    DateTime parsedDate;
                    DateTime? PublishedOn;
                        if (pubDate != null && !string.IsNullOrEmpty(pubDate.Value) && DateTime.TryParse(pubDate.Value, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.None, out parsedDate))
                        {
                            PublishedOn = parsedDate;
                        }
                        else
                        {
                            PublishedOn = null;
                        }

                        // The same due-for-download rule as the Atom parser, applied to the RSS
                        // pubDate.
                        var isDueForDownload = feed.DownloadSince.HasValue && pubDate != null  && !string.IsNullOrEmpty(pubDate.Value)?  (feed.DownloadSince.HasValue && PublishedOn.HasValue? PublishedOn>=feed.DownloadSince : false): true ;

                    if (!string.IsNullOrEmpty(linkUrl))
                    {
                        var handler = linkUrl.GetHandlerByURL();
                        if (handler != null)
                        {
                            results.Add(new FeedItemInfo
                            {                               
                              Feed= feed,
                              VideoName = (title != null? title.Value.Replace("\n", " ").Trim() :string.Empty),
                              LinkUrl = linkUrl.Replace("http://youtube.com/?v=", "http://www.youtube.com/watch?v="),
                              ThumnailUrl =  (description != null? GetImgUrlSubstr(description.Value): string.Empty),
                              PreferedConversionProfileIdentity = preferedProfileIdentity,
                              DownloadImmediately = downloadImmediately? isDueForDownload : false,
                              DefaultDownloadLocation = feed.DefaultLocation,
                              Published = PublishedOn
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                  logger.TraceException("Rss item parse exception", ex);
                }
            }
        }

        /// <summary>
        /// Returns the first src value from TextUtil.JustAfter that contains .jpg, .gif or .png, or
        /// null. A non-empty value without one of these extensions ends the search with null. An
        /// empty value drops one leading character (IndexOf of an empty string is 0) and searches
        /// again while the text is longer than the pattern.
        /// </summary>
        private string GetImgUrlSubstr(string text)
        {
            string pattern = "src=\"";

            do
            {
                var result = TextUtil.JustAfter(text, pattern, "\"");

                if (result.Contains(".jpg") || result.Contains(".gif") || result.Contains(".png"))
                {
                    return result;
                }
                else if (!string.IsNullOrEmpty(result))
                {
                    return null;
                }
                else if (text.Length > result.Length)
                {
                    text = text.Substring(text.IndexOf(result) + 1);
                }
                else
                {
                    text = string.Empty;
                    break;
                }

            } while (text.Length > pattern.Length);


            return null;
        }

        public event EventHandler ActivityChange;
        public bool IsActive
        {
            get 
            {
              // The getter traces each read; UpdatePanelData reads it on every refresh attempt.
              logger.Trace(string.Format("IsActive={0}", isActive));
              return isActive; 
            }
            set
            {
                logger.Trace(string.Format("set IsActive={0}",value));
                // Every assignment raises ActivityChange, even when the value is the same.
                isActive = value;
                OnActivityChanged();
            }
        }

        private bool isActive;
        private void OnActivityChanged()
        {
          logger.Trace("OnActivityChanged");

            if (ActivityChange != null)
                ActivityChange(this, new EventArgs());
        }

        /// <summary>
        /// Can be called from the worker thread, so the property and cursor change is queued on the
        /// Dispatcher and happens after the call returns.
        /// </summary>
        private void SetState(bool isActive)
        {
            logger.Trace(string.Format("SetState isActive={0}",isActive));

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
            if (isActive)
            {
                this.IsActive = true;
                this.Cursor = Cursors.Wait;
            }
            else
            {
                this.IsActive = false;
                this.Cursor = Cursors.Arrow;
            }
            }));
        }
        
        /// <summary>
        /// Only traces; requests for more items are not acted on.
        /// </summary>
        private void itemsExplorer_AskMore(object sender, EventArgs e)
        {
          logger.Trace("itemsExplorer_AskMore");
          
        }

        private void itemsExplorer_Play(object sender, UrlEventArgs e)
        {
          logger.Trace("itemsExplorer_Play");
          OnPlay(e.Url);
        }

        private void itemsExplorer_Browse(object sender, UrlEventArgs e)
        {
          logger.Trace("itemsExplorer_Browse");
          OnBrowse(e.Url);
        }

        /// <summary>
        /// Named like a raiser but wired as a handler: it re-raises the list's download request
        /// with this panel as the sender.
        /// </summary>
        private void OnDownload(object sender ,DownloadEventArgs e)
        {
          logger.Trace("OnDownload");
          if (Download != null)
          {
            Download(this, e);
          }
        }

      
        private void OnPlay(string url)
        {
          logger.Trace("OnPlay");
          if (Play != null)
          {
            Play(this, new UrlEventArgs { Url = url });
          }
        }

        private void OnBrowse(string url)
        {
          if (Browse != null)
          {
            Browse(this, new UrlEventArgs { Url = url });
          }
        }

        private void MenuContextItemCopyURL_Click(object sender, RoutedEventArgs e)
        {
          logger.Trace("MenuContextItemCopyURL_Click");
            
          if (itemsExplorer.SelectedItem!=null)
          {
            if (itemsExplorer.SelectedItem is MovieInfo )
            {
              // Copies the link of the focused item only, not of every selected item.
              Clipboard.SetText(((MovieInfo)itemsExplorer.SelectedItem).LinkUrl);
            }

          }
        }

        private void MenuContextItemOpenVideo_Click(object sender, RoutedEventArgs e)
        {
          logger.Trace("MenuContextItemOpenVideo_Click");

            if (itemsExplorer.SelectedItem!=null)
          {
            if (itemsExplorer.SelectedItem is MovieInfo )
            {
              var mi = (MovieInfo)itemsExplorer.SelectedItem;
              OnBrowse(mi.LinkUrl);
            }
          }
        }

        private void MenuContextItemDownloadVideo_Click(object sender, RoutedEventArgs e)
        {
          logger.Trace("MenuContextItemDownloadVideo_Click");

          // Every selected item is started, with false passed to InitDownload.
          foreach(MovieInfo item in itemsExplorer.SelectedItems)
          {
            itemsExplorer.InitDownload(item.LinkUrl,false);
          }
        }
        
      
        public void UpdateFeedFilterOptions()
        {
            // Rebuilt from scratch on each call; the first entry is a placeholder FeedDescription
            // named with the localised "AllFeeds" text.
            cbMyLists.Items.Clear();
            cbMyLists.Items.Add(new FeedDescription { Name = LocExtension.GetString("AllFeeds") });

          foreach(var description in FeedsManager.Instance.FeedDescriptions)
            {
                cbMyLists.Items.Add(description);
            }
           
        }
        
      

        private void SetFilter(FeedDescription feedDescription)
        {
            // Called from selection changes that may arrive before the list is initialised; in
            // that case no filter is set.
            if (itemsExplorer !=null && itemsExplorer.IsInitialized)
            {
                if (feedDescription != null)
                {
                    // The filter keeps only items whose Feed is == to the chosen description; the
                    // lambda captures feedDescription.
                    itemsExplorer.Filter = obj => (obj is FeedItemInfo) && 
                        ((FeedItemInfo)obj).Feed == feedDescription;
                }
                else
                {
                    itemsExplorer.Filter = null;
                }
            }
        }


        private void cbMyLists_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender != null)
            {
                if (e.AddedItems.Count > 0)
                {
                    FeedDescription selectedFeedDescription = (FeedDescription)e.AddedItems[0];

                    // "All feeds" is recognised by name, so any FeedDescription whose Name equals
                    // the localised placeholder text clears the filter.
                    if (selectedFeedDescription.Name != LocExtension.GetString("AllFeeds"))
                    {
                        SetFilter(selectedFeedDescription);
                    }
                    else
                    {
                        SetFilter(null);
                    }
                }
            }
        }

        private void OnOpenSettings()
        {
            if (OpenSettings != null)
            {
                // "tabRss" tells the host which settings tab to open.
                OpenSettings(this, new VD.Core.Common.EventArgs<string>("tabRss"));
            }
        }
        
        /// <summary>
        /// The warning text acts as a link to the feed settings when no feeds exist.
        /// </summary>
        private void txtWarning_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OnOpenSettings();
        }

        private void btnUpdateFeed_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a run is in progress, because UpdatePanelData checks IsActive and
            // IsBusy.
            UpdatePanelData();
        }

    }
}
