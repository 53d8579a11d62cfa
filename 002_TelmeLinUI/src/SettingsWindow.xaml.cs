/*
 * Edits the application settings in a dialog and partly persists them. The constructor copies
 * proxy, integration and general values from the ApplicationSettings singleton into the controls,
 * and builds one group box per integration option. Selecting the connection or profiles tab makes
 * its panel visible once the licence check passes. Picking a saved profile or a device swaps a
 * device-specific ConverterOptions panel into profilePanel. Saving or adding a profile writes
 * straight to ConversionProfileManager and persists it at once. The other values reach the
 * settings only when OK is clicked, and closing the window detaches the integration controls from
 * their group boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using VD.Core;
using VD.Core.Browser;
using VD.Core.Integration;
using VD.Core.Protocols;
using VD.Core.VideoConversion;
using WPFLocalization;

namespace TelmeLin
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml: the connection, the integrations, the conversion
    /// profiles, the licence and the general settings. OK saves the settings; the profiles are
    /// saved as they are changed.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared by all instances; every handler logs its own name at trace level.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each type must derive from CommonIntegrationOption and have a public parameterless
        /// constructor, because missing options are built with Activator.CreateInstance and cast;
        /// each FullName is the key into settings.IntegrationOptions.
        /// </summary>
        private static readonly Type[] INTEGRATION_OPTION_TYPES = { typeof(FacebookIntegrationOption), typeof(MegaVideoIntegrationOption), typeof(YouTubeIntegrationOption) };

        /// <summary>
        /// The devices cbDevices offers for a new profile, in display order; a device without a
        /// case in CreatePanel would get no panel, and adding a profile for it would be ignored.
        /// </summary>
        private static readonly VideoConversionProfile.TargetDevices[] PANEL_DEVICES =
        {
            VideoConversionProfile.TargetDevices.Computer, VideoConversionProfile.TargetDevices.iPad, VideoConversionProfile.TargetDevices.iPhone,
            VideoConversionProfile.TargetDevices.Nokia, VideoConversionProfile.TargetDevices.PSP, VideoConversionProfile.TargetDevices.TV,
            VideoConversionProfile.TargetDevices.Wii, VideoConversionProfile.TargetDevices.XBox360, VideoConversionProfile.TargetDevices.Zune
        };

        public SettingsWindow()
        {
            logger.Trace("SettingsWindow");
            InitializeComponent();
            ApplicationSettings settings = ApplicationSettings.Instance;

            chkHttpProxyUse.IsChecked = settings.HttpProxyUse;
            txtHttpProxy.Text = settings.HttpProxy;
            txtHttpPort.Text = settings.HttpPort;
            txtProxyUser.Text = settings.ProxyUser;
            txtProxyPassword.Password = settings.ProxyPassword;

            foreach (Type type in INTEGRATION_OPTION_TYPES)
            {
                CommonIntegrationOption option;
                // A missing option is created and added to the shared settings object immediately,
                // so it stays there in memory even if the window is cancelled.
                if (!settings.IntegrationOptions.TryGetValue(type.FullName, out option))
                {
                    option = (CommonIntegrationOption)Activator.CreateInstance(type);
                    settings.IntegrationOptions.Add(type.FullName, option);
                }
                // Runs for every option, whether it was found or newly created, before the option
                // is placed in the window.
                option.SyncState();
                StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
                if (!string.IsNullOrEmpty(option.LogoFilePath))
                {
                    header.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,," + option.LogoFilePath)), Height = 24, Margin = new Thickness(0, 0, 5, 0) });
                }
                header.Children.Add(new TextBlock { Text = option.IntegrationName, VerticalAlignment = VerticalAlignment.Center });
                // The option object itself becomes the group box content, so it joins this
                // window's visual tree; Window_Closed removes it again.
                panelIntegrations.Children.Add(new GroupBox { Header = header, Content = option, Margin = new Thickness(0, 0, 0, 5) });
            }

            // Bound to the manager's own list, so a combo index is also an index into
            // AdvancedProfiles, which btnSaveProfile_Click relies on.
            cbProfiles.ItemsSource = ConversionProfileManager.Instance.AdvancedProfiles;
            cbDevices.ItemsSource = PANEL_DEVICES;

            // Refreshed by btnActivate_Click after a licence is accepted.
            txtVersion.Text = FunctionalityManagementCore.Instance.Version.ToString();

            browseDefaultDirectory.Value = settings.DefaultDirectory;
            chkRunOnLoad.IsChecked = settings.RunOnLoad;
            chkProvideUsageInformation.IsChecked = settings.ProvideUsageInformation;
        }

        #region Licence gates

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            logger.Trace("Window_Loaded");
            // The tab selected at start needs this call, because tabSettings_SelectionChanged
            // ignores changes made before the window is loaded.
            UnlockSelectedTab();
        }

        private void tabSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as cbProfiles and
            // cbDevices, so only the tab control's own changes count; IsLoaded keeps the licence
            // prompt out of construction.
            if (e.Source == tabSettings && IsLoaded)
            {
                logger.Trace("tabSettings_SelectionChanged");
                UnlockSelectedTab();
            }
        }

        /// <summary>
        /// The connection and profile tabs show their settings once the licence allows them.
        /// </summary>
        private void UnlockSelectedTab()
        {
            logger.Trace("UnlockSelectedTab");
            // The check runs only while the panel is still hidden, so a tab unlocked once is not
            // checked again for this window; if CheckAvailability returns false, the panel stays
            // as it was.
            if (tabSettings.SelectedItem == tabConnection && panelConnection.Visibility != Visibility.Visible &&
                FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.ConnectionSettings, true, LocExtension.GetString("ConnectionSettingsUnavailable"), this))
            {
                panelConnection.Visibility = Visibility.Visible;
            }
            else if (tabSettings.SelectedItem == tabProfiles && panelProfiles.Visibility != Visibility.Visible &&
                FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.OutputProfilesManagement, true, LocExtension.GetString("ProfilesManagementUnavailable"), this))
            {
                panelProfiles.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Built from the controls rather than from the settings, so a proxy test uses the values
        /// being edited, even unsaved ones.
        /// </summary>
        private IHttpFtpProtocolParameters ProxyParameters
        {
            get
            {
                int port;
                // A failed parse leaves port at 0, so an empty or non-numeric port such as "abc"
                // is tested as port 0.
                int.TryParse(txtHttpPort.Text, out port);
                return new HttpFtpProtocolParametersSettingsProxy
                {
                    UseProxy = chkHttpProxyUse.IsChecked == true,
                    ProxyAddress = txtHttpProxy.Text,
                    ProxyPort = port,
                    ProxyUserName = txtProxyUser.Text,
                    ProxyPassword = txtProxyPassword.Password
                };
            }
        }

        private void btnImportFirefox_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnImportFirefox_Click");
            // Only the HTTP proxy's enabled flag, address and port are imported; the user name and
            // password fields are left as they are.
            ProxySettings proxySettings = new FireFox().ProxySettings;
            if (proxySettings == null || proxySettings.HTTPProxy == null)
            {
                MessageBox.Show(this, LocExtension.GetString("FirefoxProxyNotFound"), LocExtension.GetString("ApplicationName"));
                return;
            }
            chkHttpProxyUse.IsChecked = proxySettings.HTTPProxy.Enabled;
            txtHttpProxy.Text = proxySettings.HTTPProxy.Address;
            txtHttpPort.Text = proxySettings.HTTPProxy.Port.ToString();
        }

        private void btnTestProxy_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnTestProxy_Click");
            try
            {
                // An exception thrown by the test is shown as an error, separately from the passed
                // and failed messages.
                bool works = new HttpTestProtocolProvider(ProxyParameters).TestProxy();
                MessageBox.Show(this, LocExtension.GetString(works ? "ProxyTestPassed" : "ProxyTestFailed"), LocExtension.GetString("ApplicationName"));
            }
            catch (Exception ex)
            {
                MainWindow.ShowError(this, ex);
            }
        }

        #endregion

        #region Conversion profiles

        /// <summary>
        /// The panel now in profilePanelHost; null when none is shown or the device has no panel.
        /// </summary>
        private ConverterOptions profilePanel;

        private static ConverterOptions CreatePanel(VideoConversionProfile.TargetDevices device)
        {
            switch (device)
            {
                case VideoConversionProfile.TargetDevices.Computer: return new ConverterOptionsPC();
                case VideoConversionProfile.TargetDevices.iPad: return new ConverterOptionsIPad();
                // iPhone profiles use the IPod panel.
                case VideoConversionProfile.TargetDevices.iPhone: return new ConverterOptionsIPod();
                case VideoConversionProfile.TargetDevices.Nokia: return new ConverterOptionsNokia();
                case VideoConversionProfile.TargetDevices.PSP: return new ConverterOptionsPSP();
                case VideoConversionProfile.TargetDevices.TV: return new ConverterOptionsTV();
                // Wii, XBox360 and Zune are PSP panels that keep their own device.
                case VideoConversionProfile.TargetDevices.Wii: return new ConverterOptionsWii();
                case VideoConversionProfile.TargetDevices.XBox360: return new ConverterOptionsXBox360();
                case VideoConversionProfile.TargetDevices.Zune: return new ConverterOptionsZune();
                // Callers must cope with null here.
                default: return null;
            }
        }

        private void ShowPanel(ConverterOptions panel)
        {
            profilePanel = panel;
            // Replacing the host content discards any unsaved edits in the previous panel.
            profilePanelHost.Content = panel;
        }

        /// <summary>
        /// A chosen profile shows the panel of its device, filled from it; choosing a device for a
        /// new profile clears it.
        /// </summary>
        private void cbProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logger.Trace("cbProfiles_SelectionChanged");
            VideoConversionProfile profile = cbProfiles.SelectedItem as VideoConversionProfile;
            if (profile != null)
            {
                // Clearing the device raises cbDevices_SelectionChanged with index -1, which its
                // guard ignores, so the two combos do not keep clearing each other.
                cbDevices.SelectedIndex = -1;
                ShowPanel(CreatePanel(profile.TargetDevice));
                // Null when the profile's device has no case in CreatePanel.
                if (profilePanel != null)
                {
                    profilePanel.SetUI(profile);
                }
            }
        }

        private void cbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            logger.Trace("cbDevices_SelectionChanged");
            if (cbDevices.SelectedIndex >= 0)
            {
                // This raises cbProfiles_SelectionChanged with no selected item, which does
                // nothing, so the blank device panel created next is not overwritten.
                cbProfiles.SelectedIndex = -1;
                ShowPanel(CreatePanel((VideoConversionProfile.TargetDevices)cbDevices.SelectedItem));
            }
        }

        /// <summary>
        /// The profile of the panel, or null (after a message) when its settings are incomplete or
        /// wrong.
        /// </summary>
        private VideoConversionProfile PanelProfile(string name)
        {
            // Expects a non-null profilePanel; both callers check for one first.
            if (!profilePanel.IsValid)
            {
                MessageBox.Show(this, LocExtension.GetString("InvalidProfileSettings"), LocExtension.GetString("ApplicationName"));
                return null;
            }
            return profilePanel.ConversionProfile(name);
        }

        private void btnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnSaveProfile_Click");
            VideoConversionProfile profile = cbProfiles.SelectedItem as VideoConversionProfile;
            if (profile == null || profilePanel == null)
            {
                return;
            }
            // The edited profile keeps the name of the one it replaces.
            VideoConversionProfile newProfile = PanelProfile(profile.Name);
            if (newProfile != null)
            {
                // The edited profile stays the one that feeds and files name.
                newProfile.Identity = profile.Identity;
                // The creation date is carried over as well.
                newProfile.CreationDate = profile.CreationDate;
                // Reselecting this index after the replacement shows the new profile, refilling a
                // fresh panel from it through cbProfiles_SelectionChanged.
                int index = cbProfiles.SelectedIndex;
                ConversionProfileManager.Instance.AdvancedProfiles[index] = newProfile;
                // Saved to disk right away, whether the dialog later ends with OK or not.
                SaveProfiles();
                cbProfiles.SelectedIndex = index;
            }
        }

        private void btnAddProfile_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnAddProfile_Click");
            // A device is chosen only while no profile is selected, because each combo clears the
            // other.
            if (cbDevices.SelectedIndex < 0 || profilePanel == null)
            {
                return;
            }
            // The name is taken from the text box as it is; nothing here rejects an empty or
            // repeated name.
            VideoConversionProfile newProfile = PanelProfile(txtNewProfileName.Text);
            if (newProfile != null)
            {
                // A new GUID, so the profile never takes the identity of an existing one.
                newProfile.Identity = Guid.NewGuid().ToString();
                newProfile.CreationDate = DateTime.Now;
                ConversionProfileManager.Instance.AdvancedProfiles.Add(newProfile);
                SaveProfiles();
                // Selecting the new profile clears the device choice and refills the panel from
                // the saved profile.
                cbProfiles.SelectedItem = newProfile;
            }
        }

        private void SaveProfiles()
        {
            logger.Trace("SaveProfiles");
            try
            {
                ConversionProfileManager.Instance.SaveProfiles();
            }
            catch (Exception ex)
            {
                // Errors are shown, not thrown, and the in-memory list keeps the change even when
                // saving fails.
                MainWindow.ShowError(this, ex);
            }
        }

        #endregion

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnActivate_Click");
            try
            {
                // A rejected licence surfaces as an exception, so the version text and the success
                // message are reached only on success.
                FunctionalityManagementCore.Instance.ValidateLicense(txtLicense.Text);
                txtVersion.Text = FunctionalityManagementCore.Instance.Version.ToString();
                MessageBox.Show(this, LocExtension.GetString("LicenseActivated"), LocExtension.GetString("ApplicationName"));
            }
            catch (Exception ex)
            {
                MainWindow.ShowError(this, ex);
            }
        }

        /// <summary>
        /// Profile edits are not handled here; they were saved as they were made.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("btnOK_Click");
            ApplicationSettings settings = ApplicationSettings.Instance;
            settings.HttpProxyUse = chkHttpProxyUse.IsChecked == true;
            settings.HttpProxy = txtHttpProxy.Text;
            // The port is stored as typed, without the parsing that ProxyParameters does.
            settings.HttpPort = txtHttpPort.Text;
            settings.ProxyUser = txtProxyUser.Text;
            settings.ProxyPassword = txtProxyPassword.Password;
            settings.DefaultDirectory = browseDefaultDirectory.Value;
            settings.RunOnLoad = chkRunOnLoad.IsChecked == true;
            settings.ProvideUsageInformation = chkProvideUsageInformation.IsChecked == true;
            settings.Save();
            // Setting DialogResult closes the dialog; without OK, nothing else is saved.
            DialogResult = true;
        }

        /// <summary>
        /// The integration options live on in the settings, so they leave this window's panels
        /// and can be shown again.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            logger.Trace("Window_Closed");
            // The cast holds because the constructor adds only GroupBoxes to this panel.
            foreach (GroupBox box in panelIntegrations.Children)
            {
                box.Content = null;
            }
        }
    }
}
