using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using NLog;
using WPFLocalization;

namespace VD.Core.Integration
{
    /// <summary>
    /// Opens Facebook's OAuth dialog for the application in a browser and takes the access token
    /// from the page it redirects to.
    /// </summary>
    public class FacebookAuthorization : Window
    {
        private const string AUTHORIZE_URL_TEMPLATE = "https://www.facebook.com/dialog/oauth?client_id={0}&redirect_uri={1}&response_type=token&scope=publish_stream";
        private const string REDIRECT_URL = "https://www.facebook.com/connect/login_success.html";

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly WebBrowser browser = new WebBrowser();

        /// <summary>
        /// Raised with this window as the sender once AccessKey holds the token.
        /// </summary>
        public event EventHandler TokenReceived;

        public FacebookAuthorization()
        {
            Title = LocExtension.GetString("ApplicationName");
            Width = 640;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = browser;
            browser.Navigated += browser_Navigated;
        }

        public string AccessKey { get; private set; }

        public void BeginAuthorization(string appId)
        {
            logger.Trace("BeginAuthorization");
            browser.Navigate(new Uri(string.Format(AUTHORIZE_URL_TEMPLATE, HttpUtility.UrlEncode(appId), HttpUtility.UrlEncode(REDIRECT_URL))));
        }

        /// <summary>
        /// The redirect carries "#access_token=...&amp;expires_in=..." when the user allowed the
        /// application, and an error otherwise; either way the window closes.
        /// </summary>
        private void browser_Navigated(object sender, NavigationEventArgs e)
        {
            logger.Trace("browser_Navigated");
            if (e.Uri != null && e.Uri.AbsoluteUri.StartsWith(REDIRECT_URL))
            {
                AccessKey = HttpUtility.ParseQueryString(e.Uri.Fragment.TrimStart('#'))["access_token"];
                if (!string.IsNullOrEmpty(AccessKey) && TokenReceived != null)
                {
                    TokenReceived(this, EventArgs.Empty);
                }
                Close();
            }
        }
    }
}
