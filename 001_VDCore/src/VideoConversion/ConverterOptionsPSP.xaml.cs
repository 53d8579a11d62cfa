/*
 * Supplies the options panel for PSP conversion. It creates a profile with PSP as the target and
 * mp4 as the format. GetConversionString turns a fixed command template into a single command
 * line, with the volume filled in from the profile.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VD.Core.VideoConversion
{
	/// <summary>
	/// Interaction logic for ConverterOptionsPSP.xaml
	/// </summary>
	public partial class ConverterOptionsPSP : ConverterOptions
	{
		private const string CMD_LINE = "-threads 2 -y -i \"{0}\" -b 2600k -s 320x240 -ab 128k -ar 24000 -f psp [vol] \"{1}\"";

		public ConverterOptionsPSP()
		{
			InitializeComponent();
		}

		#region ConverterOptions members

		public override Core.VideoConversionProfile ConversionProfile(string profileName)
		{
			Core.VideoConversionProfile profile = new Core.VideoConversionProfile();
			profile.TargetDevice = TargetDevice;
			profile.Name = profileName;
			profile.FileFormat = "mp4";
			return profile;
		}

		public static string[] GetConversionString(Core.VideoConversionProfile profile)
		{
			// The {0} and {1} placeholders are left for the caller to fill. The default
			// VolumeLevel of 256 yields "-vol 256".
			return new string[] { CMD_LINE.Replace("[vol]", String.Format("-vol {0}", profile.VolumeLevel)) };
		}

		public override VideoConversionProfile.TargetDevices TargetDevice
		{
			get { return VideoConversionProfile.TargetDevices.PSP; }
		}
		#endregion

        public override void SetUI(VideoConversionProfile lProfile)
        {            
        }
    }
}
