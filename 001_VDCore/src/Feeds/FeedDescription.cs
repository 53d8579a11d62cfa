/*
 * Holds one feed's editable settings in private fields behind public properties. Every setter
 * stores the new value and then raises PropertyChanged with that property's name, even when the
 * value has not changed.
 */
using System;
using System.ComponentModel;

namespace VD.Core.Feeds
{
    [Serializable]
    public class FeedDescription : INotifyPropertyChanged
    {
        private string name;
        public string Name
        {
            get { return name; }
            // The field is assigned before the notification, so a handler that reads Name back
            // sees the new value.
            set { name = value; NotifyPropertyChanged("Name"); }
        }


        private ResourceLocation location;
        public ResourceLocation Location
        {
            get { return location; }
            set { location = value; NotifyPropertyChanged("Location"); }
        }



        private string defaultLocation;
        public string DefaultLocation
        {
            get { return defaultLocation; }
            set { defaultLocation = value; NotifyPropertyChanged("DefaultLocation"); }
        }


        private bool autoDownload;
        public bool AutoDownload
        {
            get { return autoDownload; }
            set { autoDownload = value; NotifyPropertyChanged("AutoDownload"); }
        }



        private string conversionProfileIdentity;
        public string ConversionProfileIdentity
        {
            get { return conversionProfileIdentity; }
            set { conversionProfileIdentity = value; NotifyPropertyChanged("ConversionProfileIdentity"); }
        }



        /// <summary>
        /// Nullable, so the property can hold no date at all; setting it to null is stored and
        /// announced like any other value.
        /// </summary>
        private DateTime? downloadSince;
        public DateTime? DownloadSince
        {
            get { return downloadSince; }
            set { downloadSince = value; NotifyPropertyChanged("DownloadSince"); }
        }




        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached. The name passed in must match the
        /// property's name exactly, because listeners receive it unchanged.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));

            }
        }
    }
}
