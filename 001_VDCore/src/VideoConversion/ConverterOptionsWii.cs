/*
 * Supplies the conversion profile and encoder command line for this class's target device,
 * producing an AVI file with MJPEG video and 16-bit PCM stereo audio.
 */
using System.Windows.Controls;


namespace VD.Core.VideoConversion
{
    public class ConverterOptionsWii : ConverterOptionsPSP
    {
        private const string CMD_LINE = @"-threads 1 -vsync 1 -y -i ""{0}"" -b 950k -vcodec mjpeg -qmin 3 -qmax 28 -acodec pcm_s16le -ar 44100 -ac 2 -ab 128k -f avi [vol] ""{1}""";

        public ConverterOptionsWii() : base() { }
        public override VideoConversionProfile ConversionProfile(string profileName)
        {
            return new VideoConversionProfile()
            {
                TargetDevice = this.TargetDevice,
                Name = profileName,
                FileFormat = @"avi"
            };
        }

        /// <summary>
        /// [vol] is replaced before formatting, then {0} and {1} take the source and target names
        /// inside the quotes; VolumeLevel 256 gives -vol 256. The array always holds one command.
        /// </summary>
        public static string[] GetConversionString(VideoConversionProfile profile, string srcFileName, string targetFileName)
        {
            return new string[] { 
                string.Format(CMD_LINE.Replace(
                @"[vol]", string.Format(@"-vol {0}", profile.VolumeLevel)), 
                srcFileName, targetFileName) };
        }


        public override VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.Wii; }
        }

        public override void SetUI(VideoConversionProfile lProfile)
        {
        }
    }
}
