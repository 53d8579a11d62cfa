/*
 * Holds one conversion profile: codecs, bitrates, size, format, target device, volume, crop,
 * deinterlacing and watermark settings. Each property setter stores its value and then raises
 * PropertyChanged with the property's name, so listeners can refresh. The class is serializable,
 * and the event is excluded so handlers are not saved with the profile. ToString prints a subset
 * of the settings.
 */
using System;
using System.ComponentModel;
using System.Text;
using VD.Core.UI;

namespace VD.Core
{
	[Serializable]
	public class VideoConversionProfile : INotifyPropertyChanged
	{
		public enum TargetDevices
		{
			/// <summary>
			/// Original is pinned to 0 and the rest number on from 1 in order. Inserting a member
			/// in the middle would renumber those after it, which changes any stored numeric value.
			/// </summary>
			Original = 0, Computer, iPhone, PSP, Nokia, ThreeGP, TV, iPad, Wii, Zune, XBox360				
		}

		string name;
		string identity;
		DateTime creationDate;
		string videoCodec;
		int videoBitrate;
		string audioCodec;
		int audioBitrate;
		string fileFormat;
		string fileLocation;
		int width;
		int height;
		string preset;
		TargetDevices targetDevice;
		int preferedQuality;
		bool tryOriginal;
		VideoStreamTypes? preferedStreamType = null;
		/// <summary>
		/// Starts at 256, which is what ConverterOptionsPSP passes to -vol when the value is left
		/// unchanged.
		/// </summary>
		int volumeLevel = 256;
		bool deinterlace;
		/// <summary>
		/// Motion estimation starts on, while deinterlacing and two-pass encoding start false.
		/// </summary>
		bool useMotionEstimation = true;
		string watermarkText;
		string watermarkLogo;
		ItemPosition? watermarkPosition;
		ItemPosition? watermarkTextPosition;
		/// <summary>
		/// Null until a crop rectangle is assigned.
		/// </summary>
		System.Windows.Rect? cropArea = null;

		public string Name
		{
			get { return name; }
			set { name = value; NotifyPropertyChanged("Name"); }
		}

		public string Identity
		{
			get { return identity; }
			set { identity = value; NotifyPropertyChanged("Identity"); }
		}

		public DateTime CreationDate
		{
			get { return creationDate; }
			set { creationDate = value; NotifyPropertyChanged("CreationDate"); }
		}

		public string VideoCodec
		{
			get { return videoCodec; }
			set { videoCodec = value; NotifyPropertyChanged("VideoCodec"); }
		}

		public int VideoBitrate
		{
			get { return videoBitrate; }
			set { videoBitrate = value; NotifyPropertyChanged("VideoBitrate"); }
		}

		public string AudioCodec
		{
			get { return audioCodec; }
			set { audioCodec = value; NotifyPropertyChanged("AudioCodec"); }
		}

		public int AudioBitrate
		{
			get { return audioBitrate; }
			set { audioBitrate = value; NotifyPropertyChanged("AudioBitrate"); }
		}

		public string FileFormat
		{
			get { return fileFormat; }
			set { fileFormat = value; NotifyPropertyChanged("FileFormat"); }
		}

		public string FileLocation
		{
			get { return fileLocation; }
			set { fileLocation = value; NotifyPropertyChanged("FileLocation"); }
		}

		public int Width
		{
			get { return width; }
			set { width = value; NotifyPropertyChanged("Width"); }
		}

		public int Height
		{
			get { return height; }
			set { height = value; NotifyPropertyChanged("Height"); }
		}

		public string Preset
		{
			get { return preset; }
			set { preset = value; NotifyPropertyChanged("Preset"); }
		}

		public TargetDevices TargetDevice
		{
			get { return targetDevice; }
			set { targetDevice = value; NotifyPropertyChanged("TargetDevice"); }
		}

		public int PreferedQuality
		{
			get { return preferedQuality; }
			set { preferedQuality = value; NotifyPropertyChanged("PreferedQuality"); }
		}

		public bool TryOriginal
		{
			get { return tryOriginal; }
			set { tryOriginal = value; NotifyPropertyChanged("TryOriginal"); }
		}

		public VideoStreamTypes? PreferedStreamType
		{
			get { return preferedStreamType; }
			set { preferedStreamType = value; NotifyPropertyChanged("PreferedStreamType"); }
		}

		public int VolumeLevel
		{
			get { return volumeLevel; }
			set { volumeLevel = value; NotifyPropertyChanged("VolumeLevel"); }
		}

		public System.Windows.Rect? CropArea
		{
			get { return cropArea; }
			set { cropArea = value; NotifyPropertyChanged("CropArea"); }
		}

		public bool Deinterlace
		{
			get { return deinterlace; }
			set { deinterlace = value; NotifyPropertyChanged("Deinterlace"); }
		}

		public bool UseMotionEstimation
		{
			get { return useMotionEstimation; }
			set { useMotionEstimation = value; NotifyPropertyChanged("UseMotionEstimation"); }
		}

		public string WatermarkText
		{
			get { return watermarkText; }
			set { watermarkText = value; NotifyPropertyChanged("WatermarkText"); }
		}

		public string WatermarkLogo
		{
			get { return watermarkLogo; }
			set { watermarkLogo = value; NotifyPropertyChanged("WatermarkLogo"); }
		}

		public ItemPosition? WatermarkPosition
		{
			get { return watermarkPosition; }
			set { watermarkPosition = value; NotifyPropertyChanged("WatermarkPosition"); }
		}
		public ItemPosition? WatermarkTextPosition
		{
			get { return watermarkTextPosition; }
			set { watermarkTextPosition = value; NotifyPropertyChanged("WatermarkTextPosition"); }
		}

		#region INotifyPropertyChanged member

		/// <summary>
		/// The attribute targets the compiler-generated backing field of the event, so subscribers
		/// are not serialized. A deserialized profile starts with no handlers.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Every setter calls this after storing its field, so a handler that reads the property
		/// sees the new value. It fires even when the value did not change.
		/// </summary>
		private void NotifyPropertyChanged(String info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		#endregion

		/// <summary>
		/// It sits after the region, but its field is serialized like the others and defaults to
		/// false.
		/// </summary>
		public bool TwoPassEncoding
		{
			get { return twoPassEncoding; }
			set { twoPassEncoding = value; NotifyPropertyChanged("TwoPassEncoding"); }
		}
		private bool twoPassEncoding;

		/// <summary>
		/// Identity, CreationDate, AudioBitrate, quality and stream preferences, VolumeLevel,
		/// CropArea, the flags and the watermark values are left out. Null strings print as empty.
		/// </summary>
		public override String ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("VideoConversionProfile");
			sb.AppendFormat(" Name={0}", Name);
			sb.AppendFormat(" VideoCodec={0}", VideoCodec);
			sb.AppendFormat(" VideoBitrate={0}", VideoBitrate);
			sb.AppendFormat(" AudioCodec={0}", AudioCodec);
			sb.AppendFormat(" FileFormat={0}", FileFormat);
			sb.AppendFormat(" FileLocation={0}", FileLocation);
			sb.AppendFormat(" Width={0}", Width);
			sb.AppendFormat(" Height={0}", Height);
			sb.AppendFormat(" Preset={0}", Preset);
			sb.AppendFormat(" TargetDevice={0}", TargetDevice);			
			return sb.ToString();
		}
	}
}
