/*
 * Options panel for the Nokia target. It reports the Nokia device and an mp4 profile, and supplies
 * one fixed converter command line in which only the volume is filled in.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VD.Core.VideoConversion
{
	/// <summary>
	/// Interaction logic for ConverterOptionsNokia.xaml
	/// </summary>
    public partial class ConverterOptionsNokia : ConverterOptions
    {

        /// <summary>
        /// {0} is the input path and {1} the output path, left for the caller to format. [vol] is
        /// replaced in GetConversionString. The output is 400x240 MPEG-4 video at 24 fps with mono
        /// 44.1 kHz AAC audio.
        /// </summary>
        const string CMD_LINE = "-threads 2 -y -i \"{0}\" -ar 44100 -ac 1 -acodec aac -strict experimental -vcodec mpeg4 -s 400x240 -r 24 -b 3350k -ab 128k [vol] \"{1}\"";

   
		public ConverterOptionsNokia()
		{
			this.InitializeComponent();
		}

        #region implementing interface
        public override VideoConversionProfile ConversionProfile(string profileName)
        {
            // VolumeLevel is not set here, although GetConversionString reads it from the profile.
            return new VideoConversionProfile()
            {
                TargetDevice = this.TargetDevice,
                Name = profileName,
                FileFormat = "mp4"
            };
        }

        public static string[] GetConversionString(VideoConversionProfile profile)
        {
            // With VolumeLevel 256 the token becomes "-vol 256"; the result is always a
            // single-element array.
            return new string[] { CMD_LINE.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel)) };
        }

        public override VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.Nokia; }
        }

        /// <summary>
        /// The given profile is not read.
        /// </summary>
        public override void SetUI(VideoConversionProfile lProfile)
        {
        } 
        #endregion
    }

}
