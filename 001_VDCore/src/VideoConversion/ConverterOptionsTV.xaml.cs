/*
 * WPF options panel for TV output: the selected combo box value becomes the profile's Preset with
 * mpg as file format, and GetConversionString turns a profile into one ffmpeg argument string that
 * uses that preset as -target along with the profile's volume.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WPFLocalization;
using System.Windows.Forms;
using NLog;
using Microsoft.Win32;
using VD.Core.VideoConversion;
using VD.Core;

namespace VD.Core.VideoConversion
{
	/// <summary>
	/// Interaction logic for ConverterOptionsTV.xaml
	/// </summary>
	public partial class ConverterOptionsTV : ConverterOptions
	{

		/// <summary>
		/// [TVFORMAT] and [vol] are replaced as plain text first; {0} and {1} are left for the
		/// caller's string.Format with source and target paths.
		/// </summary>
		private const string CMD_LINE = "-threads 2 -y -i \"{0}\" -target [TVFORMAT] [vol] \"{1}\"";

		public ConverterOptionsTV()
		{
			this.InitializeComponent();
		}

		public override VideoConversionProfile ConversionProfile(string profileName)
		{
			return new VideoConversionProfile()
			{
				TargetDevice = TargetDevice,
				Name = profileName,
				Preset = cbTVFormat.SelectedValue as string,
				FileFormat = "mpg"
				
			};
		}

		public static string[] GetConversionString(VideoConversionProfile profile)
		{
			return new string[] { 
				CMD_LINE
				.Replace("[TVFORMAT]", profile.Preset)
				.Replace("[vol]", string.Format("-vol {0}",profile.VolumeLevel))
			};
		}

		public override VideoConversionProfile.TargetDevices TargetDevice
		{
			get
			{
				return VideoConversionProfile.TargetDevices.TV;
			}
		}

		


		public override void SetUI(VideoConversionProfile lProfile)
		{
			if (lProfile != null)
			{
				if (!string.IsNullOrEmpty(lProfile.Preset))
				{
					cbTVFormat.SelectedValue = lProfile.Preset;
				}
			}
		}

		public override bool IsValid
		{
			// Valid only once a TV format is selected.
			get { return (cbTVFormat.SelectedIndex >= 0); }
		}
	}
}
