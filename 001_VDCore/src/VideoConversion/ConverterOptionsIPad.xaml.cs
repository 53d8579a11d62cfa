/*
 * Supplies the iPad options panel for video conversion. It builds an mp4 profile tagged with the
 * iPad target, and turns a profile into encoder arguments by picking a low- or high-quality
 * template and inserting the volume level. The {0} and {1} slots in the returned string are left
 * for the caller to fill.
 */
using System;
using System.Windows.Controls;


namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Interaction logic for ConverterOptionsIPad.xaml
    /// </summary>
    public partial class ConverterOptionsIPad : ConverterOptions
    {
        /// <summary>
        /// High-quality template: H.264 at 750k with no -s option, so the source resolution is
        /// kept.
        /// </summary>
        const string CMD_LINE_HI = @"-threads 2 -y -i ""{0}"" -vcodec libx264 -b 750k -g 300 -bf 3 -refs 6 -b_strategy 1 -coder 1 -qmin 10 -qmax 51 -sc_threshold 40 -flags +loop -cmp +chroma -me_range 16 -me_method umh -subq 7 -i_qfactor 0.71 -qcomp 0.6 -qdiff 4 -directpred 3 -flags2 +dct8x8+wpred+bpyramid+mixed_refs -trellis 1 -partitions +parti8x8+parti4x4+partp8x8+partp4x4+partb8x8 -acodec aac -strict experimental -ab 128k [vol] ""{1}""";
        /// <summary>
        /// Low-quality template: scales to 384x288 at 230k with mono audio.
        /// </summary>
        const string CMD_LINE_LOW = @"-threads 2 -y -i  ""{0}"" -s 384x288 -vcodec libx264 -b 230k -flags +loop+mv4 -cmp 256 -partitions +parti4x4+parti8x8+partp4x4+partp8x8+partb8x8 -me_method hex -subq 7 -trellis 1 -refs 5 -bf 0 -flags2 +mixed_refs -coder 0 -me_range 16 -g 250 -keyint_min 25 -sc_threshold 40 -i_qfactor 0.71 -qmin 10 -qmax 51 -qdiff 4 -acodec aac -strict experimental -ab 128k -ac 1 [vol] ""{1}""";

        public ConverterOptionsIPad()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The target comes from the TargetDevice property, so the profile is always marked iPad.
        /// </summary>
        public override VideoConversionProfile ConversionProfile(string profileName)
        {
            return new VideoConversionProfile()
            {
                TargetDevice = TargetDevice,
                Name = profileName,
                FileFormat = "mp4",
            };
        }

        public static string[] GetConversionString(VideoConversionProfile profile)
        {
            string result;
            // Any quality below Normal gets the low template; Normal or above gets the high one.
            if (profile.PreferedQuality < (int)VideoQuality.Normal)
            {
                result = CMD_LINE_LOW.Replace(@"[vol]", string.Format("-vol {0}", profile.VolumeLevel));
            }
            else
            {
                result = CMD_LINE_HI.Replace(@"[vol]", string.Format("-vol {0}", profile.VolumeLevel));
            }
            // Both templates produce exactly one argument string, so the array always has one
            // element.
            return new string[] { result };
        }

        #region Properties

        public override VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.iPad; }
        }

        #endregion

        public override void SetUI(VideoConversionProfile lProfile)
        {
        }
    }
}
