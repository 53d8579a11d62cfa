/*
 * Supplies the Zune conversion profile and its encoder argument string, building on the PSP
 * options. Profiles get the Zune device and the wmv format, and the template encodes WMV2 video at
 * QVGA size with WMA audio.
 */
using System;

namespace VD.Core.VideoConversion {
    public class ConverterOptionsZune : ConverterOptionsPSP {
        private const string CMD_LINE =
            "-threads 1 -vsync 1 -y -i \"{0}\" -vcodec wmv2 -acodec wmav2 -s qvga -b 640k -maxrate 1350k -bufsize 2048k -ab 128k -ac 2 [vol] \"{1}\"";

        public override VideoConversionProfile ConversionProfile(string profileName) {
            return new VideoConversionProfile {
                TargetDevice = this.TargetDevice,
                Name = profileName,
                FileFormat = "wmv"
            };
        }

        public static string[] GetConversionString(VideoConversionProfile profile, string srcFileName,
            string targetFileName) {
            // Returns a one-element array: the template with -vol and the profile's VolumeLevel in
            // place of [vol], and the source and target paths in its quoted slots.
            return new string[] { String.Format(CMD_LINE.Replace("[vol]", string.Format("-vol {0}", profile.VolumeLevel)), srcFileName, targetFileName) };
        }

        #region Properties

        public override VideoConversionProfile.TargetDevices TargetDevice {
            get { return VideoConversionProfile.TargetDevices.Zune; }
        }

        #endregion

        #region ConvertionOptions Members

        public override void SetUI(VideoConversionProfile lProfile) {
        }

        #endregion
    }
}
