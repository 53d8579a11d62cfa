// Stand-in for the WPFLocalization library (an outside library no registry serves): only the
// members this program calls. Texts come from the English string table VD.Core.Strings that
// ships with VDCore; it needs no WPF, so worker threads and tests reach it too.
using System.Globalization;
using System.Resources;

namespace WPFLocalization
{
    public static class LocalizationManager
    {
        private static CultureInfo uiCulture = CultureInfo.CurrentUICulture;

        public static CultureInfo UICulture
        {
            get { return uiCulture; }
            set { uiCulture = value; }
        }
    }

    public class LocExtension
    {
        private static readonly ResourceManager strings =
            new ResourceManager("VD.Core.Strings", typeof(LocExtension).Assembly);

        /// <summary>
        /// The text for the key in the UI culture; the key itself when the table lacks it.
        /// </summary>
        public static string GetString(string key)
        {
            return strings.GetString(key, LocalizationManager.UICulture) ?? key;
        }
    }
}
