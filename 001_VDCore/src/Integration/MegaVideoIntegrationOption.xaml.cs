/*
 * Lets the user enter credentials for the video site, log in from a settings panel, and share the
 * resulting session cookies with download requests. Username and password are kept in the
 * integration settings through GetParameter and SetParameter, while the cookie container exists
 * only in memory. Every assignment to LocalCookieContainer raises CookieContainerChanged, whose
 * handler refreshes the status text. UpdateButtonsState recomputes both buttons after each
 * credential or login change. LogIn runs from the Connect button, or lazily from
 * EmbedSecurityOptions and GetSecurityCookies when credentials exist but no session does.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Protocols;
using WPFLocalization;

namespace VD.Core.Integration
{
  /// <summary>
  /// Interaction logic for MegaVideoIntegrationOption.xaml
  /// </summary>
  public partial class MegaVideoIntegrationOption : CommonIntegrationOption, ISecurityIntegrator
  {
    /// <summary>
    /// Form body posted by LogIn. Both values are URL-encoded first, so a user name "a b&amp;c" is
    /// sent as "a+b%26c".
    /// </summary>
    private const string LOGIN_DATA_TEMPLATE = "login=1&redir=1&username={0}&password={1}";
    /// <summary>
    /// Matches the host case-insensitively through per-letter character classes, followed by
    /// "/?v=". Group 1 captures the id: a word character, then word characters, '|' or '-'. For
    /// example, ".../?v=AB12-x" yields "AB12-x".
    /// </summary>
    private static Regex SITE_URL_VALIDATOR = new Regex(@"(?:[Mm][Ee][Gg][Aa][Vv][Ii][Dd][Ee][Oo]\.[Cc][Oo][Mm]/\?v=)(\w[\w|-]*)");

    /// <summary>
    /// Session cookies from the last successful login; null means not logged in. Assign only
    /// through LocalCookieContainer so that the change event fires.
    /// </summary>
    private CookieContainer localCookieContainer;
    private event EventHandler CookieContainerChanged;

    public MegaVideoIntegrationOption()
    {
      logger.Trace("MegaVideoIntegrationOption");
      InitializeComponent();
      // Text changes and focus loss both go to the same handler, so the stored user name follows
      // every keystroke.
      txtUserName.TextChanged += new TextChangedEventHandler(txtUserName_LostFocus);
      txtUserName.LostFocus += new RoutedEventHandler(txtUserName_LostFocus);
      txtPassword.PasswordChanged += new RoutedEventHandler(txtPassword_PasswordChanged);
      txtPassword.LostFocus += new RoutedEventHandler(txtPassword_LostFocus);
      CookieContainerChanged += new EventHandler(MegaVideoIntegrationOption_CookieContainerChanged);
      txtConnectionStatus.Text = ConnectionStatusString;
    }

    void txtUserName_LostFocus(object sender, RoutedEventArgs e)
    {
      Username = txtUserName.Text;
      UpdateButtonsState();
    }

    void txtPassword_LostFocus(object sender, RoutedEventArgs e)
    {
      Password = txtPassword.Password;
      UpdateButtonsState();
    }

    void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
      Password = txtPassword.Password;
      UpdateButtonsState();
    }

    /// <summary>
    /// Chains to the parameterless constructor so that controls and handlers exist before the
    /// settings are applied. It then refreshes the status text and copies the stored password into
    /// the password box.
    /// </summary>
    public MegaVideoIntegrationOption(SerializableDictionary<string, object> itegrationSettings)
      : this()
    {
      logger.Trace("MegaVideoIntegrationOption");
      ItegrationSettings = itegrationSettings;
      OnCookieContainerChanged();
      txtPassword.Password = Password;
      UpdateButtonsState();
    }

    private void btnConnect_Click(object sender, RoutedEventArgs e)
    {
      logger.Trace("btnConnect_Click");
      // Logs in only when no session exists and both credentials are set. The other branches tell
      // the user why nothing was attempted.
      if (LocalCookieContainer == null && IsAuthorizable)
      {
        if (!LogIn())
        {
          System.Windows.Forms.MessageBox.Show(LocExtension.GetString("LoginFailed"), LocExtension.GetString("ApplicationName"));
        }
        else
        {
          LogManager.Instance.Add(new LogItem()
          {
            Type = LogItemType.UserOperation,
            Description = ConnectionStatusString, 
            Occured = DateTime.Now
          });
        }
      }
      else if (LocalCookieContainer != null)
      {
        System.Windows.Forms.MessageBox.Show(LocExtension.GetString("AlreadyLogged"), LocExtension.GetString("ApplicationName"));
      }
      else if (!IsAuthorizable)
      {
        System.Windows.Forms.MessageBox.Show(LocExtension.GetString("UsernameAndPasswordRequired"), LocExtension.GetString("ApplicationName"));
      }

      UpdateButtonsState();
    }

    private void btnDisconnect_Click(object sender, RoutedEventArgs e)
    {
      // Clearing the container fires the change event. Clearing the credentials also empties the
      // text boxes and the stored settings, so Connect stays disabled until new credentials are
      // typed.
      LocalCookieContainer = null;
      Password = null;
      Username = null;
      txtConnectionStatus.Text = ConnectionStatusString;
      UpdateButtonsState();
    }

    private void YouTubeIntegrationOption_CookieContainerChanged(object sender, EventArgs e)
    {
      txtConnectionStatus.Text = ConnectionStatusString;
    }

    #region ILogonableIntegrator Members
    /// <summary>
    /// Explains whether user name and password are set for connection to service
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsAuthorizable
    {
      get
      {
        return !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Username);
      }
    }

    /// <summary>
    /// Gets the path to resource that explains the logo of the APP
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public override string LogoFilePath
    {
      get { return "/TelmeLin;component/img/gui/icons/60x150/megavideo.png"; }
    }

    /// <summary>
    /// Gets the name of the APP intergrator
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public override string IntegrationName
    {
      get { return "MegaVideo integration"; }
    }

    /// <summary>
    /// Explains whether integratior option is ready to execute connection to service
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool IsConnectionReady
    {
      get
      {
        // Same condition that enables the Connect button.
        return LocalCookieContainer == null && IsAuthorizable;
      }
    }

    /// <summary>
    /// User name value
    /// </summary>
    public string Username
    {
      get
      {
        logger.Trace("Username GET");
        return GetParameter<string>("Username");
      }
      set
      {
        logger.Trace("Username SET");
        this.SetParameter("Username", value);
        txtUserName.Text = value;
        UpdateButtonsState();
      }
    }

    /// <summary>
    /// Password value
    /// </summary>
    public string Password
    {
      get
      {
        logger.Trace("Password GET");
        return GetParameter<string>("Password");
      }
      set
      {
        logger.Trace("Password SET");
        this.SetParameter("Password", value);
        // Assigning the box raises PasswordChanged, which calls this setter again. The comparison
        // stops that second call from assigning the box once more.
        if (txtPassword.Password != value)
        {
          txtPassword.Password = value;
        }

        UpdateButtonsState();
      }
    }

    /// <summary>
    /// Gets a regex valid for site corrector validatioin
    /// </summary>
    public Regex SiteUrlValidator
    {
      get { return SITE_URL_VALIDATOR; }
    }

    private CookieContainer LocalCookieContainer
    {
      get
      {
        return localCookieContainer;
      }

      set
      {
        localCookieContainer = value;
        OnCookieContainerChanged();
      }
    }

    protected string ConnectionStatusString
    {
      get
      {
        // An empty container counts as disconnected, so a login that returned no cookies still
        // shows the Disconnected text.
        if (LocalCookieContainer != null && LocalCookieContainer.Count > 0)
        {
          return string.Format(LocExtension.GetString("Connected"), "MegaVideo");
        }
        else
        {
          return string.Format(LocExtension.GetString("Disconnected"), "MegaVideo");
        }
      }
    }
    #endregion

    private void OnCookieContainerChanged()
    {
      if (CookieContainerChanged != null)
      {
        CookieContainerChanged(this, new EventArgs());
      }
    }

    private void MegaVideoIntegrationOption_CookieContainerChanged(object sender, EventArgs e)
    {
      txtConnectionStatus.Text = ConnectionStatusString;
    }

    public bool LogIn()
    {
      HttpProtocolProvider requestor = new HttpProtocolProvider();
      // The container is created and handed to the requestor before the request, so cookies set by
      // the response land in it.
      LocalCookieContainer = new CookieContainer();
      requestor.LocalHttpCookieContainer = LocalCookieContainer; 
      ResourceLocation location = new ResourceLocation("http://megavideo.com/?c=login");
      location.PostData = string.Format(LOGIN_DATA_TEMPLATE, HttpUtility.UrlEncode(Username), HttpUtility.UrlEncode(Password));
      bool isSuccessfullyLogged = false;
      try
      {
        string pageData = requestor.GetData(location);
        // Success is judged only by the returned page lacking a password input field. An exception
        // leaves the flag false and counts as failure.
        isSuccessfullyLogged = !pageData.Contains("<input type=\"password\"");
      }
      catch (Exception ex)
      {
        logger.TraceException("LogIn", ex);
      }

      // Resetting to null on failure fires the change event and leaves the panel disconnected.
      if (!isSuccessfullyLogged)
      {
        LocalCookieContainer = null;
      }

      return isSuccessfullyLogged;
    }

    public void EmbedSecurityOptions(HttpWebRequest request)
    {
      logger.Trace("EmbedSecurityOptions");
      // Logs in lazily when credentials exist but no session does. The result is not checked, so
      // after a failed login the container stays null.
      if (LocalCookieContainer == null && IsAuthorizable)
      {
        LogIn();
      }

      // A request without its own container receives the shared instance itself, so cookies from
      // its response update the session. A request that already has a container only receives the
      // session cookies matching its URI.
      if (request.CookieContainer == null)
      {
        request.CookieContainer = LocalCookieContainer;
      }
      else if (LocalCookieContainer != null)
      {
        request.CookieContainer.Add(LocalCookieContainer.GetCookies(request.RequestUri));
      }
    }

    private void UpdateButtonsState()
    {
      // Connect is enabled only when there is no session and both credentials are set. Disconnect
      // is enabled only when a session holds at least one cookie.
      btnConnect.IsEnabled = (LocalCookieContainer == null) && this.IsAuthorizable;
      btnDisconnect.IsEnabled = (LocalCookieContainer != null) && LocalCookieContainer.Count > 0;
      txtConnectionStatus.Text = ConnectionStatusString;
    }

    public string GetSecurityCookies(string url)
    {
      logger.Trace("GetSecurityCookies");
      if (LocalCookieContainer == null && IsAuthorizable)
      {
        LogIn();
      }

      // Returns a Cookie header value for the URL, or an empty string when there is still no
      // session after the lazy login attempt.
      return LocalCookieContainer != null ? LocalCookieContainer.GetCookieHeader(new Uri(url)) : string.Empty;
    }

    /// <summary>
    /// Pushes the stored credentials back into both input controls. The password setter's
    /// comparison stops the resulting PasswordChanged from assigning the box again.
    /// </summary>
    public override void SyncState()
    {
      txtPassword.Password = Password;
      txtUserName.Text = Username;
    }
  }
}
