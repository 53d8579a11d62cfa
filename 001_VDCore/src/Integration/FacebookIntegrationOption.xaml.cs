/*
 * Provides a WPF settings panel that connects the application to Facebook, keeps the access token
 * and the post-my-activity choice in the inherited parameter store, and posts messages to the
 * user's feed. The access token drives the UI. Setting it raises AccessTokenChanged, whose handler
 * refreshes the status text, while UpdateButtonsState enables Connect only when there is no token
 * and Disconnect only when there is one. Authorization opens a modal FacebookAuthorization window,
 * and its TokenReceived handler stores the token. The static PublishMessage and PublishVideoEvent
 * methods look up the shared instance in ApplicationSettings.IntegrationOptions and call
 * PostMessage, which authorizes first when no token is stored.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Web;
using System.Text.RegularExpressions;

using VD.Core.ErrorManagement;
using WPFLocalization;
using VD.Core.Protocols;
using VD.Core.Common;

namespace VD.Core.Integration {
    /// <summary>
    /// Interaction logic for FacebookIntegrationOption.xaml
    /// </summary>
    public partial class FacebookIntegrationOption : CommonIntegrationOption {

        #region Fields
        const string APP_ID = "YOUR_FACEBOOK_APP_ID";
        //read values stored in inputs on the form
        const String FORM_FIELDS_PATTERN = @"<input(?:\s+((?<inputType>type=""[^""]*"")|(?<inputValue>value=""[^""]*"")|(?<inputName>name=""\w*"")|(?:\w*=""[^""]*"")))* \/\>";
        private static Regex SITE_URL_VALIDATOR = new Regex(@"(?:[fF][aA][cC][eE][Bb][oO][oO][kK]\.[Cc][Oo][Mm]([/\W|\w|-]*)/[vV][iI][dD][eE][oO]/[vV][iI][dD][eE][oO].[pP][hH][pP]\?v=)(\w[\w|-]*)");
        #endregion //Fields

        /// <summary>
        /// Raised only by OnAccessTokenChanged; the parameterless constructor subscribes this
        /// panel's own handler so the status text follows every token change.
        /// </summary>
        event EventHandler AccessTokenChanged;

        #region Ctor
        public FacebookIntegrationOption() {
            InitializeComponent();
            // Subscribed before the settings constructor runs, so its later OnAccessTokenChanged
            // call reaches the handler and refreshes the status text.
            AccessTokenChanged += FacebookIntegrationOption_AccessTokenChanged;
            txtConnectionStatus.Text = ConnectionStatusString;
        }

        public FacebookIntegrationOption(SerializableDictionary<String, Object> itegrationSettings)
            : this() {
            // The settings must be assigned before raising the event, because
            // ConnectionStatusString reads AccessToken from them; assigning the dictionary does
            // not go through the AccessToken setter, so the event is raised by hand.
            ItegrationSettings = itegrationSettings;
            OnAccessTokenChanged();
            UpdateButtonsState();
        }
        #endregion //Ctor

        public override String LogoFilePath {            
            get { return "/TelmeLin;component/img/gui/icons/60x150/facebook.png"; }
        }

        public override String IntegrationName {
            get { return "Facebook integration"; }
        }

        public Boolean PostMyActivity {
            get {
                logger.Trace("PostMyActivity GET");
                return GetParameter<Boolean>("PostMyActivity");
            }
            set {
                logger.Trace("PostMyActivity SET");
                SetParameter("PostMyActivity", value);
            }
        }

        public String AccessToken {
            get {
                logger.Trace("AccessToken GET");
                return GetParameter<String>("AccessToken");
            }
            set {
                logger.Trace("AccessToken SET");
                // Every assignment raises the change event, including the null assigned by
                // Disconnect, so the status text stays in step with the stored token.
                SetParameter("AccessToken", value);
                //raise AccessToken changed event
                OnAccessTokenChanged();
            }
        }
        
        #region Facebook API
        

        /// <summary>
        /// Runs when the box is checked or unchecked and stores the choice; authorization starts
        /// only when it is checked and no token is stored.
        /// </summary>
        private void chkFacebookNotifier_Checked(object sender, RoutedEventArgs e) {
            logger.Trace("chkFacebookNotifier_Checked");
            // IsChecked is a nullable bool; comparing it with true stores false for both unchecked
            // and indeterminate.
            PostMyActivity = chkFacebookNotifier.IsChecked == true;
            if (chkFacebookNotifier.IsChecked == true && String.IsNullOrEmpty(AccessToken)) {
                MessageBox.Show(LocExtension.GetString("FacebookPublishNotification"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
                AuthorizeApplication();
            }                
        }

        private void authWindow_TokenReceived(object sender, EventArgs e) {
            logger.Trace("authWindow_TokenReceived");
            // The sender is the FacebookAuthorization window that raised TokenReceived; the
            // assignment goes through the setter, so the status text updates at once.
            AccessToken = (sender as FacebookAuthorization).AccessKey;
            MessageBox.Show(LocExtension.GetString("FacebookApplicationAuthorized"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void AuthorizeApplication() {
            logger.Trace("AuthorizeApplication");

            FacebookAuthorization authWindow = new FacebookAuthorization();
            authWindow.BeginAuthorization(APP_ID);
            authWindow.TokenReceived += new EventHandler(authWindow_TokenReceived);
            // ShowDialog blocks until the window closes, so the button refresh on the next line
            // sees any token stored by authWindow_TokenReceived.
            authWindow.ShowDialog();
            UpdateButtonsState();
        }

        /// <summary>
        /// Every failure, including the no-token case, is rethrown as TelmeLinException with the
        /// post-error message.
        /// </summary>
        public void PostMessage(String url, String caption, String message) {
            logger.Trace("PostMessage");            
            try {                
                if (String.IsNullOrEmpty(AccessToken)) {
                    AuthorizeApplication();
                }
                
                // Checked again because the user may have closed the authorization window without
                // granting access, leaving the token empty.
                if (!String.IsNullOrEmpty(AccessToken)) {
                    HttpProtocolProvider handler = new HttpProtocolProvider();
                    // The Graph API feed endpoint for the authorized user; the parameters below
                    // are sent as the request's PostData.
                    ResourceLocation postPictureUri = new ResourceLocation("https://graph.facebook.com/me/feed");

                    //prepare data
                    StringBuilder sb = new StringBuilder(); //request query
                    // Message, link and caption are URL-encoded, so for example the message "a
                    // b&c" is sent as "a+b%26c". The token is appended as stored.
                    sb.AppendFormat("access_token={0}", AccessToken);
                    sb.AppendFormat("&message={0}", HttpUtility.UrlEncode(message));
                    // The link is added only for a non-empty url, while the caption is always
                    // sent, even when empty.
                    if (!String.IsNullOrEmpty(url)) {
                        sb.AppendFormat("&link={0}", HttpUtility.UrlEncode(url));
                    }
                    sb.AppendFormat("&caption={0}", HttpUtility.UrlEncode(caption));

                    postPictureUri.PostData = sb.ToString();

                    //public message
                    handler.GetData(postPictureUri);

                    LogManager.Instance.Add(new LogItem() { Description = LocExtension.GetString("FacebookMessagePostedNotification"), Type = LogItemType.UserOperation, Occured = DateTime.Now });
                } else {
                    // This exception is caught by the handler below and replaced with the generic
                    // post-error exception.
                    throw new TelmeLinException(LocExtension.GetString("FacebookAuthorizationError"));
                }
            } catch (Exception ex) {
                logger.DebugException("Unable to post message to Facebook", ex);
                throw new TelmeLinException(LocExtension.GetString("FacebookPostError"), ex);
            }
        }

        public static void PublishMessage(String url, String caption, String message) {
            String fullTypeName = typeof(FacebookIntegrationOption).FullName;
            String typeName = typeof(FacebookIntegrationOption).Name;
            FacebookIntegrationOption handler = null;
            // The instance is looked up by the full type name first, then by the short name. If
            // neither key exists, a new instance is registered under the full name, so later calls
            // reuse it.
            if (ApplicationSettings.Instance.IntegrationOptions.ContainsKey(fullTypeName)) {
                handler = (FacebookIntegrationOption)ApplicationSettings.Instance.IntegrationOptions[fullTypeName];
            } else if (ApplicationSettings.Instance.IntegrationOptions.ContainsKey(typeName)) {
                handler = (FacebookIntegrationOption)ApplicationSettings.Instance.IntegrationOptions[typeName];
            } else {
                handler = new FacebookIntegrationOption();
                ApplicationSettings.Instance.IntegrationOptions.Add(fullTypeName, handler);
            }

            if (handler != null) {
                handler.PostMessage(url, caption, message);
                // This entry is logged only when PostMessage returns; if it throws, the exception
                // reaches the caller and nothing is logged here.
                LogManager.Instance.Add(new LogItem() { Type = LogItemType.UserOperation, Description = String.Format(LocExtension.GetString("FacebookPostEventNotification"), caption), Occured = DateTime.Now });
            }
        }

        public static void PublishVideoEvent(String url, String caption, Boolean checkPostMyActivityParam) {
            
            String fullTypeName = typeof(FacebookIntegrationOption).FullName;
            try {
                // Only the full type name is checked and no instance is created, so a missing
                // entry means nothing is posted.
                if (ApplicationSettings.Instance.IntegrationOptions.ContainsKey(fullTypeName)) {
                    FacebookIntegrationOption handler = (FacebookIntegrationOption)ApplicationSettings.Instance.IntegrationOptions[fullTypeName];
                    // When checkPostMyActivityParam is false, the message is posted whatever the
                    // stored PostMyActivity choice is.
                    if (!checkPostMyActivityParam || handler.PostMyActivity) {
                        handler.PostMessage(url, caption, LocExtension.GetString("FacebookEventMessage_Downloaded"));                        
                    }
                }
            } catch (Exception ex) {
                // Failures are logged as Critical entries and not rethrown, so a failed
                // video-event post never interrupts the caller.
                LogManager.Instance.Add(new LogItem() { Type = LogItemType.Critical, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
            }
        }

        #endregion //Facebook API

        private void btnConnect_Click(object sender, RoutedEventArgs e) {
            logger.Trace("btnConnect_Click");
            
            if (String.IsNullOrEmpty(AccessToken)) {
                AuthorizeApplication();
                // A null token after the dialog means authorization did not complete, so the
                // connection status is logged only when a token was obtained.
                if (AccessToken != null) {
                    LogManager.Instance.Add(new LogItem() { Type = LogItemType.UserOperation, Description = ConnectionStatusString, Occured = DateTime.Now });
                }
            } else if (AccessToken != null) {
                MessageBox.Show(LocExtension.GetString("AlreadyLogged"), LocExtension.GetString("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            UpdateButtonsState();
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e) {
            AccessToken = null;
            txtConnectionStatus.Text = ConnectionStatusString;
            UpdateButtonsState();
        }

        /// <summary>
        /// Fills the localized Connected or Disconnected template with the service name; an empty
        /// token counts as disconnected, the same as null.
        /// </summary>
        protected String ConnectionStatusString {
            get { 
                if (!String.IsNullOrEmpty(AccessToken)) {
                    return String.Format(LocExtension.GetString("Connected"), "Facebook");
                } else {
                    return String.Format(LocExtension.GetString("Disconnected"), "Facebook");
                }
            }
        }

        protected Boolean IsConnectionReady {
            get { return String.IsNullOrEmpty(AccessToken); }
        }

        private void UpdateButtonsState() {            
            btnConnect.IsEnabled = String.IsNullOrEmpty(AccessToken);
            btnDisconnect.IsEnabled = !String.IsNullOrEmpty(AccessToken);
        }

        private void OnAccessTokenChanged() {
            if (AccessTokenChanged != null)
                AccessTokenChanged(this, new EventArgs());
        }

        private void FacebookIntegrationOption_AccessTokenChanged(object sender, EventArgs e) {
            txtConnectionStatus.Text = ConnectionStatusString;
        }

        /// <summary>
        /// Re-syncs only the button states with the stored token; the status text is kept current
        /// by the change event.
        /// </summary>
        public override void SyncState() {
            UpdateButtonsState();
        }

    }
}
