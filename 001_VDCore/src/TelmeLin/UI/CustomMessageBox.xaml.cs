/*
 * Window showing a message in txtMessage; its learn-more button opens an upgrade page chosen by
 * the UI culture's two-letter language code, then closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public CustomMessageBox()
        {
            InitializeComponent();
        }

        private void btnLearnMore_Click(object sender, RoutedEventArgs e)
        {
            logger.Trace("TelmeLinURL_MouseUp");
            System.Diagnostics.Process.Start(string.Format("http://telmelin.example/{0}/upgrade", WPFLocalization.LocalizationManager.UICulture.TwoLetterISOLanguageName));
            this.Close();
        }

        /// <summary>
        /// Reads and writes the text block directly, so it must be used on the window's thread
        /// after construction.
        /// </summary>
        public string Message
        {
            get
            {
                return txtMessage.Text;
            }
            set
            {
                txtMessage.Text = value;
            }
        }
    }
}
