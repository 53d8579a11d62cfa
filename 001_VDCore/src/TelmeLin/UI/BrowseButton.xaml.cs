/*
 * A WPF user control that lets the user pick a folder or a file through Windows Forms dialogs and
 * keeps the chosen path in its Value dependency property. A click picks the folder or file path
 * based on FileBrowse, and the instance helper passes the current Value as the starting location
 * to the matching static method. Value is written back only when the dialog returns OK. The static
 * methods can also be called alone and give null through output for any other result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace TelmeLin.UI
{
    /// <summary>
    /// Interaction logic for BrowseButton.xaml
    /// </summary>
    public partial class BrowseButton : System.Windows.Controls.UserControl
    {
        
        /// <summary>
        /// Registered under the name "Value", so the Value wrapper and any XAML binding read and
        /// write the same stored string.
        /// </summary>
        private static readonly DependencyProperty valueProperty = DependencyProperty.Register("Value", typeof(string), typeof(BrowseButton));

        public BrowseButton()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // FileBrowse defaults to false, so unless it is set the button opens a folder picker.
            if (!this.FileBrowse)
            {
                this.GetFolder();
            }
            else
            {
                this.GetFile();
            }
        }

        private void GetFolder()
        {
            string folder;
            DialogResult res = GetFolder(this.Value, out folder);
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                // On Cancel or any non-OK result, Value keeps its previous path.
                this.Value = folder;
            }
        }

        private void GetFile()
        {
            string outputFile;
            DialogResult res = GetFile(this.Value, out outputFile);
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                this.Value = outputFile;
            }
        }

        public string Value
        {
            get
            {
                return (string)GetValue(valueProperty);
            }

            set
            {
                SetValue(valueProperty, value);
            }
        }

        public bool FileBrowse { get; set; }


        public static DialogResult GetFolder(string defaultLocation, out string output)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            // Any exception while checking the start location is swallowed, so the dialog still
            // opens at its own default location.
            try
            {
                if (!string.IsNullOrEmpty(defaultLocation))
                {
                    if (System.IO.Directory.Exists(defaultLocation))
                    {
                        fbd.SelectedPath = defaultLocation;
                    }
                }
            }
            catch
            {
            }
            DialogResult result = fbd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                output = fbd.SelectedPath;
            }
            else
            {
                output = null;
            }
            return result;
        }

        public static DialogResult GetFile(string defaultLocation, out string output)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            try
            {
                if (!string.IsNullOrEmpty(defaultLocation))
                {
                    // Only an existing directory is used. If Value holds a file path such as a
                    // previously picked file, Directory.Exists is false and the dialog opens at
                    // its default.
                    if (System.IO.Directory.Exists(defaultLocation))
                    {
                        ofd.InitialDirectory = defaultLocation;
                    }
                }
            }
            catch
            {
            }
            DialogResult result = ofd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // FileName is the full path of the selected file.
                output = ofd.FileName;
            }
            else
            {
                output = null;
            }
            return result;
        }
    }
}
