/*
 * Builds the encoder argument line and a conversion profile for iPhone-targeted MP4 output.
 * GetConversionString picks one of two argument templates by the profile's preferred quality and
 * fills in the volume placeholder. The input and output paths stay as {0} and {1} placeholders for
 * the caller to format. ConversionProfile stamps a new profile with this control's device and the
 * mp4 format.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using NLog;


namespace VD.Core.VideoConversion
{
	/// <summary>
	/// Interaction logic for ConverterOptionsIPod.xaml
	/// </summary>
	public partial class ConverterOptionsIPod : ConverterOptions
	{
		public ConverterOptionsIPod()
		{
			InitializeComponent();
		}

		public static string[] GetConversionString(VideoConversionProfile profile)
		{
			const string CMD_LINE_LOW = "-threads 2 -y -i \"{0}\" -s 320x240 -r 30000/1001 -b 200k -bt 240k -vcodec libx264 -coder 0 -bf 0 -flags2 -wpred-dct8x8 -level 13 -maxrate 768k -bufsize 3M -acodec aac -strict experimental -ac 2 -ar 48000 -ab 160k [vol] \"{1}\"";
			const string CMD_LINE_HI = "-threads 2 -y -i \"{0}\" -s 640x480 -r 30000/1001 -b 200k -bt 240k -vcodec libx264 -coder 0 -bf 0 -refs 1 -flags2 -wpred-dct8x8 -level 30 -maxrate 10M -bufsize 10M -acodec aac -strict experimental -ac 2 -ar 48000 -ab 160k [vol] \"{1}\"";

			string cmd;

			// Any quality below Normal selects the 320x240 template; Normal and higher select
			// 640x480 with a larger maxrate and bufsize.
			if (profile.PreferedQuality < (int)VideoQuality.Normal)
			{
				// For a VolumeLevel of 256, "[vol]" becomes "-vol 256", while {0} and {1} are left
				// untouched.
				cmd = CMD_LINE_LOW.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel));
			}
			else
			{
				cmd = CMD_LINE_HI.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel));
			}
			// The result always holds exactly one argument line.
			return new string[] { cmd };
		}

		public override VideoConversionProfile ConversionProfile(string profileName)
		{
			VideoConversionProfile profile = new VideoConversionProfile();

			// The device comes from the TargetDevice override, so the profile always reports
			// iPhone.
			profile.TargetDevice = TargetDevice;
			profile.Name = profileName;
			profile.FileFormat = "mp4";

			return profile;
		}

		public override VideoConversionProfile.TargetDevices TargetDevice
		{
			get
			{
				return VideoConversionProfile.TargetDevices.iPhone;
			}

		}

		public override void SetUI(VideoConversionProfile lProfile)
		{
		}
	}
}
