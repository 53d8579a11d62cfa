/*
 * Supplies the Xbox 360 conversion profile and its encoder argument string, building on the PSP
 * options. ConversionProfile tags new profiles with the XBox360 device and the mp4 format.
 * GetConversionString fills the command template for one source file and one target file.
 */
using System;

namespace VD.Core.VideoConversion {
    public class ConverterOptionsXBox360 : ConverterOptionsPSP {
        private const string CMD_LINE =
            @"-threads 1 -vsync 1 -y -i ""{0}"" -vcodec mpeg4 -bt 1500k -bufsize 1856k -minrate 200 -maxrate 4500k -qmin 7 -qmax 28 -acodec libfaac -ab 128k -ar 48000 -ac 2 -f mp4 [vol] ""{1}""";

        public override VideoConversionProfile ConversionProfile(string profileName) {
            return new VideoConversionProfile {
                TargetDevice = this.TargetDevice,
                Name = profileName,
                FileFormat = "mp4"
            };
        }

        public static string[] GetConversionString(VideoConversionProfile profile, string srcFileName,
            string targetFileName) {
            // The [vol] marker is swapped for -vol and the profile's VolumeLevel before
            // formatting, so level 256 gives -vol 256; {0} and {1} then take the quoted source and
            // target paths.
            return new string[] { String.Format(CMD_LINE.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel)),
                srcFileName, targetFileName) };
        }

        #region Properties

        public override VideoConversionProfile.TargetDevices TargetDevice {
            get { return VideoConversionProfile.TargetDevices.XBox360; }
        }

        #endregion

        #region ConvertionOptions Members

        public override void SetUI(VideoConversionProfile lProfile) {
        }

        #endregion
    }
}
