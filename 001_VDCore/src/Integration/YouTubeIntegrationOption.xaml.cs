using System.Windows;
using System.Windows.Controls;

namespace VD.Core.Integration
{
    /// <summary>
    /// The YouTube account the video search signs in with.
    /// </summary>
    public partial class YouTubeIntegrationOption : CommonIntegrationOption
    {
        public YouTubeIntegrationOption()
        {
            InitializeComponent();
        }

        private void txtUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stored on every keystroke; there is no separate save step.
            Username = txtUserName.Text;
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password can't be bound, so this event copies it.
            Password = txtPassword.Password;
        }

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
                // Only the access is traced, never the value.
                SetParameter("Username", value);
            }
        }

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
                SetParameter("Password", value);
            }
        }

        /// <summary>
        /// The search signs in only when both a user name and a password are stored.
        /// </summary>
        public bool IsAuthorizable
        {
            get { return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password); }
        }

        public override string IntegrationName
        {
            get { return "YouTube integration"; }
        }

        /// <summary>
        /// Setting the controls raises TextChanged and PasswordChanged, which write the same values
        /// back to the parameters.
        /// </summary>
        public override void SyncState()
        {
            txtPassword.Password = Password;
            txtUserName.Text = Username;
        }
    }
}
