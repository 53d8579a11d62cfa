namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Produces a single 3GP command for mobile phones: H.263 video at 176x144 and 15 fps with
    /// mono AAC audio.
    /// </summary>
    public class ConverterOptions3GP : ConverterOptions
    {
        private const string CMD_LINE = "-threads 2 -y -i \"{0}\" -s 176x144 -r 15 -vcodec h263 -b 128k -acodec aac -strict experimental -ar 22050 -ac 1 -ab 32k [vol] \"{1}\"";

        /// <summary>
        /// {0} and {1} are left for the caller to fill; only [vol] is replaced.
        /// </summary>
        public static string[] GetConversionString(VideoConversionProfile profile)
        {
            return new string[] { CMD_LINE.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel)) };
        }

        public override VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.ThreeGP; }
        }
    }
}
