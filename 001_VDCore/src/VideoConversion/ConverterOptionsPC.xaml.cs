/*
 * Options panel for converting video to play on a computer. It turns the user's choices into a
 * VideoConversionProfile and turns a profile into one or two encoder command lines.
 * ConversionProfile checks the text boxes and the format/codec combination; on the first problem
 * it shows a localized message box and returns null. SetUI does the reverse, loading a profile (or
 * defaults for null) into the controls. The static GetConversionString needs only the profile: it
 * fills the placeholder templates below through the Get* helpers and writes watermark image files
 * to disk as it goes. The selection-changed handlers lock, unlock or force dependent controls to
 * fit the chosen format and codecs.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WPFLocalization;
using System.Windows.Forms;
using System.Drawing;
using VD.Core.UI;

namespace VD.Core.VideoConversion
{
    public partial class ConverterOptionsPC : ConverterOptions
    {
        #region constants

        /// <summary>
        /// Video sub-template, filled by GetVideoSettings; the frame rate is fixed at 25 whatever
        /// the source.
        /// </summary>
        private const string CMD_VIDEO_SUBLINE = "-vcodec [VCODEC][SIZE][VBITRATE] -r 25";
        /// <summary>
        /// Audio sub-template, filled by GetAudioSettings; the sample rate of 44100 and the two
        /// channels are fixed.
        /// </summary>
        private const string CMD_AUDIO_SUBLINE = "-acodec [ACODEC][ABITRATE] -ar 44100 -ac 2";

        /// <summary>
        /// {0} and {1} are the total horizontal and vertical amounts removed, {2} and {3} the left
        /// and top offsets; GetCropSettings formats it before it goes into [CROP].
        /// </summary>
        private const string CMD_CROP_SUBLINE = " -vf crop=in_w-{0}:in_h-{1}:{2}:{3}";

        /// <summary>
        /// Bracketed placeholders are swapped by string.Replace in GetConversionString. {0} (input
        /// path) and {1} (output path) are left in the returned string for the caller to format. A
        /// helper that returns an empty string leaves only extra spaces behind.
        /// </summary>
        private const string CMD_LINE_SINGLEPASS = "[THREADS] -vsync 1 -y -i \"{0}\" [VIDEO] [AUDIO] [FORMAT] [vol] [CROP] [DEINTERLACE] [MOTIONESTIMATION] [LOGO] \"{1}\"";
        /// <summary>
        /// First pass handles video only (-an) and has no audio, volume or crop slot.
        /// </summary>
        private const string CMD_LINE_MULTIPASS1 = "[THREADS] -vsync 1 -y -i \"{0}\" [VIDEO] -an [FORMAT] [DEINTERLACE] [MOTIONESTIMATION] [LOGO] -pass 1 \"{1}\"";
        /// <summary>
        /// Second pass has the same slots as the single-pass template, plus -pass 2.
        /// </summary>
        private const string CMD_LINE_MULTIPASS2 = "[THREADS] -vsync 1 -y -i \"{0}\" [VIDEO] [AUDIO] [FORMAT] [vol] [CROP] [DEINTERLACE] [MOTIONESTIMATION] [LOGO] -pass 2 \"{1}\"";

        #endregion

        public ConverterOptionsPC()
        {
            InitializeComponent();
        }

        #region implemented abstract methods

        /// <summary>
        /// Builds a profile from the controls, or returns null after a message for the first
        /// invalid input. Inputs are checked in this order: video bitrate, audio bitrate,
        /// dimensions, then format/codec compatibility. Codecs and format are read through
        /// SelectedValue here, while the compatibility check reads the items' Tag.
        /// </summary>
        public override VideoConversionProfile ConversionProfile(string profileName)
        {
            VideoConversionProfile profile = new VideoConversionProfile();
            profile.Name = profileName;

            profile.AudioCodec = cbAudioCodec.SelectedValue as string;
            profile.VideoCodec = cbCodec.SelectedValue as string;

            profile.FileFormat = cbFileFormat.SelectedValue as string;

            int vbitrate = 0, abitrate = 0;
            // An empty box skips TryParse, so vbitrate keeps its initial 0, which later means no
            // explicit bitrate. Only non-empty, non-numeric text is rejected: "abc" fails, ""
            // gives 0 and "1500" gives 1500.
            if (!String.IsNullOrEmpty(txtVBitrate.Text) && !Int32.TryParse(txtVBitrate.Text, out vbitrate))
            {
                // Invalid Bitrate Value
                System.Windows.MessageBox.Show(LocExtension.GetString("InvalidBitrate"),
                                LocExtension.GetString("ApplicationName"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                return null;
            }
            else
            {
                profile.VideoBitrate = vbitrate;
            }           
    
            // Same rule for audio; a 0 here later becomes the 128k default in GetABitrate.
            if (!String.IsNullOrEmpty(txtABitrate.Text) && !Int32.TryParse(txtABitrate.Text, out abitrate))
            {
                // Invalid Bitrate Value
                System.Windows.MessageBox.Show(LocExtension.GetString("InvalidBitrate"),
                                LocExtension.GetString("ApplicationName"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                return null;
            }
            else
            {
                profile.AudioBitrate = abitrate;
            }

            int height = 0, width = 0;
            // Each side passes when it parses or is empty; TryParse sets the out value to 0 on
            // failure, so an empty box yields 0. E.g. width "640" with an empty height passes as
            // 640x0, and GetSize then emits no -s option.
            if (!(Int32.TryParse(txtProfileHeight.Text, out height) || String.IsNullOrEmpty(txtProfileHeight.Text)) ||
                !(Int32.TryParse(txtProfileWidth.Text, out width) || String.IsNullOrEmpty(txtProfileWidth.Text)))
            {
                // Invalid Dimensions
                System.Windows.MessageBox.Show(LocExtension.GetString("InvalidDimensions"),
                                LocExtension.GetString("ApplicationName"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);

                return null;
            }

            profile.Height = height;
            profile.Width = width;


            // Runs last, so its messages appear only once the numeric fields are valid.
            if (!CheckMPEGCompatiblitySettings())
            {
                return null;
            }

            // These values come from the wrapper properties further down, which read the controls
            // directly.
            profile.UseMotionEstimation = UseMotionEstimation;
            profile.Deinterlace = Deinterlace;
            profile.CropArea = CropArea;
            profile.WatermarkLogo = WatermarkImage;
            profile.WatermarkText = WatermarkText;
            profile.WatermarkPosition = WatermarkPosition;
            profile.WatermarkTextPosition = WatermarkTextPosition;
            profile.TwoPassEncoding = TwoPassEncoding;
            // Always Computer here, matching the TargetDevice property.
            profile.TargetDevice = VideoConversionProfile.TargetDevices.Computer;

            return profile;
        }

        /// <summary>
        /// Returns one command when TwoPassEncoding is off, and two (pass 1, then pass 2) when it
        /// is on, to be run in that order. For "ogg" the video slot gets only the size and the
        /// audio slot nothing, so no codec, bitrate or audio options are passed, and the format is
        /// forced to "-f ogg". Crop, deinterlace, motion estimation, watermark and volume still
        /// apply.
        /// </summary>
        public static string[] GetConversionString(VideoConversionProfile profile)
        {
            if (!(profile.TwoPassEncoding))
            {
                string cmd;

                // The comparison is case-sensitive, so only lower-case "ogg" takes the ogg branch.
                if (profile.FileFormat != "ogg")
                {
                    cmd = CMD_LINE_SINGLEPASS.
                        Replace("[THREADS]", GetThreadsSettings(profile)).
                        Replace("[VIDEO]", GetVideoSettings(profile)).
                        Replace("[AUDIO]", GetAudioSettings(profile)).
                        Replace("[FORMAT]", GetFormat(profile.FileFormat)).
                        Replace("[CROP]", GetCropSettings(profile)).
                        Replace("[DEINTERLACE]", GetDeinterlaceSettings(profile)).
                        Replace("[MOTIONESTIMATION]", GetMotionEstimationSettings(profile)).
                        Replace("[LOGO]", GetLogoSettings(profile)).
                        Replace("[vol]", String.Format("-vol {0}", profile.VolumeLevel));

                }
                else
                {
                    cmd = CMD_LINE_SINGLEPASS.
                        Replace("[THREADS]", GetThreadsSettings(profile)).
                        Replace("[VIDEO]", GetSize(profile.Width, profile.Height)).
                        Replace("[AUDIO]", String.Empty).
                        Replace("[FORMAT]", "-f ogg").
                        Replace("[CROP]", GetCropSettings(profile)).
                        Replace("[DEINTERLACE]", GetDeinterlaceSettings(profile)).
                        Replace("[MOTIONESTIMATION]", GetMotionEstimationSettings(profile)).
                        Replace("[LOGO]", GetLogoSettings(profile)).
                        Replace("[vol]", String.Format("-vol {0}", profile.VolumeLevel));
                }

                return new[] { cmd };
            }
            else
            {
                string cmd1, cmd2;
                // Each helper is called once and its result is shared by both passes. This matters
                // for GetLogoSettings, which copies the logo and writes the text image on every
                // call; sharing means both commands name the same files.
                string threadsSetting = GetThreadsSettings(profile);
                string videoSettings = GetVideoSettings(profile);
                string audioSettings = GetAudioSettings(profile);
                string format = GetFormat(profile.FileFormat);
                string crop = GetCropSettings(profile);
                string deinterlace = GetDeinterlaceSettings(profile);
                string motionEstimation = GetMotionEstimationSettings(profile);
                string logo = GetLogoSettings(profile);
                string volume = String.Format("-vol {0}", profile.VolumeLevel);

                if (profile.FileFormat != "ogg")
                {
                    // Pass 1 drops audio with -an, and its template has no [AUDIO], [vol] or
                    // [CROP] slots, so those replacements do nothing there. Volume, and cropping
                    // unless a watermark graph carries it, apply only in pass 2. Both passes write
                    // the same output path, which -y lets them overwrite.
                    cmd1 = CMD_LINE_MULTIPASS1.
                        Replace("[THREADS]", threadsSetting).
                        Replace("[VIDEO]", videoSettings).
                        Replace("[AUDIO]", audioSettings).
                        Replace("[FORMAT]", format).
                        Replace("[CROP]", crop).
                        Replace("[DEINTERLACE]", deinterlace).
                        Replace("[MOTIONESTIMATION]", motionEstimation).
                        Replace("[LOGO]", logo).
                        Replace("[vol]", volume);

                    cmd2 = CMD_LINE_MULTIPASS2.
                        Replace("[THREADS]", threadsSetting).
                        Replace("[VIDEO]", videoSettings).
                        Replace("[AUDIO]", audioSettings).
                        Replace("[FORMAT]", format).
                        Replace("[CROP]", crop).
                        Replace("[DEINTERLACE]", deinterlace).
                        Replace("[MOTIONESTIMATION]", motionEstimation).
                        Replace("[LOGO]", logo).
                        Replace("[vol]", volume);
                }
                else
                {
                    // As in the single-pass ogg branch, only the size and "-f ogg" are given; pass
                    // 1 still drops audio through the -an in its template.
                    cmd1 = CMD_LINE_MULTIPASS1.
                        Replace("[THREADS]", threadsSetting).
                        Replace("[VIDEO]", GetSize(profile.Width, profile.Height)).
                        Replace("[AUDIO]", String.Empty).
                        Replace("[FORMAT]", "-f ogg").
                        Replace("[CROP]", crop).
                        Replace("[DEINTERLACE]", deinterlace).
                        Replace("[MOTIONESTIMATION]", motionEstimation).
                        Replace("[LOGO]", logo).
                        Replace("[vol]", volume);

                    cmd2 = CMD_LINE_MULTIPASS2.
                        Replace("[THREADS]", threadsSetting).
                        Replace("[VIDEO]", GetSize(profile.Width, profile.Height)).
                        Replace("[AUDIO]", String.Empty).
                        Replace("[FORMAT]", "-f ogg").
                        Replace("[CROP]", crop).
                        Replace("[DEINTERLACE]", deinterlace).
                        Replace("[MOTIONESTIMATION]", motionEstimation).
                        Replace("[LOGO]", logo).
                        Replace("[vol]", volume);
                }
                return new[] { cmd1, cmd2 };
            }
        }

        /// <summary>
        /// msmpeg4v2 and wmv2 are encoded on one thread, every other codec on two.
        /// </summary>
        private static string GetThreadsSettings(VideoConversionProfile profile)
        {
            return ((profile.VideoCodec == "msmpeg4v2") ||
                    (profile.VideoCodec == "wmv2")) ? "-threads 1" : "-threads 2";
        }

        /// <summary>
        /// Returns the text for the [VCODEC] slot: the codec name itself, plus an -aspect option
        /// for libxvid. E.g. 640x480 gives "libxvid -aspect 640:480"; when either dimension is 0 it
        /// falls back to "libxvid -aspect 4:3".
        /// </summary>
        private static string GetAspectRatio(VideoConversionProfile profile)
        {
            if (profile.VideoCodec != "libxvid")
            {
                return profile.VideoCodec;
            }

            return String.Format("libxvid -aspect {0}", (profile.Width > 0 && profile.Height > 0) ? String.Format("{0}:{1}", profile.Width, profile.Height) : "4:3");
        }

        /// <summary>
        /// With motion estimation on, no option is added; with it off, "-me_method zero" is added.
        /// </summary>
        private static string GetMotionEstimationSettings(VideoConversionProfile profile)
        {
            return (profile.UseMotionEstimation) ? string.Empty : "-me_method zero";
        }

        private static string GetDeinterlaceSettings(VideoConversionProfile profile)
        {
            return (profile.Deinterlace) ? "-deinterlace" : string.Empty;
        }

        /// <summary>
        /// Returns empty when there is no manual crop. CropArea holds margins: X is left, Y top,
        /// Width right and Height bottom. E.g. left 10, top 20, right 30, bottom 40 gives " -vf
        /// crop=in_w-40:in_h-60:10:20", a frame 40 pixels narrower and 60 shorter whose corner is
        /// at (10,20).
        /// </summary>
        private static string GetCropSettings(VideoConversionProfile profile)
        {
            // A watermark graph carries the crop itself (see GetLogoSettings), since the encoder
            // keeps only the last -vf option.
            if (profile.CropArea == null || !string.IsNullOrEmpty(profile.WatermarkText) || (!string.IsNullOrEmpty(profile.WatermarkLogo) && File.Exists(profile.WatermarkLogo)))
            {
                return string.Empty;
            }

            var crop = profile.CropArea.Value;
            return String.Format(CMD_CROP_SUBLINE, crop.Width + crop.X, crop.Height + crop.Y, crop.X, crop.Y);
        }
        
        /// <summary>
        /// Builds the -vf overlay graph for an image watermark, a text watermark or both. It has
        /// side effects: the logo is copied beside the executable under a new GUID name, and the
        /// text is rendered to a PNG by CreateImageFileFromText. Only file names, not full paths,
        /// go into the movie= sources. A logo path that does not exist is ignored, the same test
        /// GetCropSettings uses.
        /// </summary>
        private static string GetLogoSettings(VideoConversionProfile profile)
        {
            string settings = string.Empty;
            bool hasLogo = !string.IsNullOrEmpty(profile.WatermarkLogo) && File.Exists(profile.WatermarkLogo);
            // A crop runs first inside this graph, so the overlays are placed on the cropped frame.
            var crop = profile.CropArea;
            // This is the label the overlay reads from: either plain [in], or a crop stage whose
            // output [crop] feeds the overlay. E.g. margins 10, 20, 30, 40 give "[in]
            // crop=in_w-40:in_h-60:10:20 [crop]; [crop]".
            string input = (crop == null) ? "[in]" : String.Format("[in] crop=in_w-{0}:in_h-{1}:{2}:{3} [crop]; [crop]", crop.Value.Width + crop.Value.X, crop.Value.Height + crop.Value.Y, crop.Value.X, crop.Value.Y);
            
            if (hasLogo)
            {
                // When text follows, the image fragment leaves the quote open and ends with
                // "[in+logo1];" for the text stage to continue; alone, it closes at [out]. E.g.
                // logo only, no crop, bottom right: -vf "movie='NAME.png' [logo1]; [in][logo1]
                // overlay=(W-w):(H-h) [out]".
                string str = (!(string.IsNullOrEmpty(profile.WatermarkText))) ? 
                            " -vf \"movie='{0}' [logo1]; {2}[logo1] overlay={1} [in+logo1];" : 
                            "-vf \"movie='{0}' [logo1]; {2}[logo1] overlay={1} [out]\"";
                
                string path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                // A new GUID on each call gives every copy its own name, keeping the source file's
                // extension.
                string fileName = Guid.NewGuid().ToString() + Path.GetExtension(profile.WatermarkLogo);


                // If the copy fails, File.Copy throws, and the exception leaves
                // GetConversionString with no command built.
                File.Copy(profile.WatermarkLogo, Path.Combine(path, fileName));

                settings = string.Format(str, fileName, ComposeWatermarkPos(profile.WatermarkPosition), input);
            }

            if (!string.IsNullOrEmpty(profile.WatermarkText))
            {
                string fileName = CreateImageFileFromText(profile);

                // Takes the continuation that reads [in+logo1] when an image fragment is already
                // open. Otherwise it builds a complete -vf filter of its own on [in], cropped first
                // when a crop is set.
                string str = hasLogo ? 
                             " movie='{0}' [logo2]; [in+logo1][logo2] overlay={1} [out]\"" : 
                             "-vf \"movie='{0}' [logo2]; {2}[logo2] overlay={1} [out]\"";

                // Appended to any image fragment, so both watermarks share one -vf option and one
                // quoted graph.
                settings += string.Format(str, fileName, ComposeWatermarkPos(profile.WatermarkTextPosition), input);
            }
            
            return settings;
        }

        /// <summary>
        /// Renders WatermarkText in white 12pt Tahoma onto a PNG sized to the text and returns only
        /// the file name. The text is first measured on a throwaway 300x40 bitmap. It is then drawn
        /// on a new bitmap of the measured size, truncated to whole pixels.
        /// </summary>
        private static string CreateImageFileFromText(VideoConversionProfile profile)
        {
            Bitmap tempImage = new Bitmap(300, 40);
            Graphics tempGraph = Graphics.FromImage(tempImage);
            StringFormat format = new StringFormat();
            format.LineAlignment = StringAlignment.Near;
            format.Alignment = StringAlignment.Near;
            Font font = new Font("Tahoma", 12f);
            SizeF size = tempGraph.MeasureString(profile.WatermarkText, font);

            tempImage.Dispose();
            tempGraph.Dispose();

            var image = new Bitmap((int)size.Width, (int)size.Height);
            var graphics = Graphics.FromImage(image);

            graphics.DrawString(profile.WatermarkText, font, Brushes.White, new RectangleF(0, 0, size.Width, size.Height), format);
            // Takes the colour at pixel (1,1) as background and makes every pixel of that colour
            // transparent.
            image.MakeTransparent(image.GetPixel(1, 1));

            // Named after the profile's Identity and opened with FileMode.Create, so converting
            // the same profile again overwrites the earlier image.
            string fileName = profile.Identity + ".png";
            string path = Path.GetDirectoryName(System.Windows.Application.ResourceAssembly.Location);
            string fullPath = Path.Combine(path, fileName);
            using (FileStream stream = new FileStream(fullPath, FileMode.Create))
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            }

            image.Dispose();
            graphics.Dispose();
            font.Dispose();
            format.Dispose();

            return fileName;
        }

        /// <summary>
        /// Maps a position to overlay x:y expressions, where W/H are the main frame size and w/h
        /// the overlay size. Left and top placements keep a 5-pixel margin, while right and bottom
        /// ones sit flush with the edge. Null or any unlisted value falls through to bottom right.
        /// </summary>
        private static string ComposeWatermarkPos(ItemPosition? watermarkPosition)
        {
            if(watermarkPosition != null)
            {
                switch(watermarkPosition.Value)
                {
                    case ItemPosition.BottomLeft: return "5:(H-h)";
                    case ItemPosition.BottomRight: return "(W-w):(H-h)";
                    case ItemPosition.TopLeft: return "5:5";
                    case ItemPosition.TopRight: return "(W-w):5";
                    case ItemPosition.Center: return "(W-w)/2:(H-h)/2";
                }
            }

            return "(W-w):(H-h)";
        }

        /// <summary>
        /// "noAudio" gives " -an". Otherwise the codec (null or empty becomes "copy") and the
        /// bitrate fill the template, and libfaac is rewritten to "aac -strict experimental". E.g.
        /// libmp3lame at bitrate 0 gives "-acodec libmp3lame -ab 128k -ar 44100 -ac 2".
        /// </summary>
        private static string GetAudioSettings(VideoConversionProfile profile)
        {
            return (profile.AudioCodec != "noAudio") ? 
                CMD_AUDIO_SUBLINE.
                    Replace("[ACODEC]", GetAudioCodec(profile.AudioCodec)).
                    Replace("[ABITRATE]", GetABitrate(profile.AudioBitrate)).
                    Replace("libfaac", "aac -strict experimental") : 
                " -an";
        }

        /// <summary>
        /// "noVideo" gives " -vn". Otherwise, e.g. libxvid at 640x480 with bitrate 1500 gives
        /// "-vcodec libxvid -aspect 640:480 -s 640x480 -partitions ... -crf 22 -minrate 0k -maxrate
        /// 1500k -bufsize 8M -r 25".
        /// </summary>
        private static string GetVideoSettings(VideoConversionProfile profile)
        {
            return (profile.VideoCodec != "noVideo") ?
                CMD_VIDEO_SUBLINE.
                    Replace("[VCODEC]", GetAspectRatio(profile)).
                    Replace("[VBITRATE]", GetVBitrate(profile.VideoBitrate, profile.Width, profile.PreferedQuality, profile.VideoCodec)).
                    Replace("[SIZE]", GetSize(profile.Width, profile.Height)) : 
                " -vn";
        }

        /// <summary>
        /// Maps the file extensions mkv, wmv and m4v to container names that differ from them; any
        /// other value is passed through as "-f value".
        /// </summary>
        private static string GetFormat(string format)
        {
            return (format == "mkv") ? " -f matroska"
                : (format == "wmv") ? " -f asf"
                : (format == "m4v") ? " -f mp4"
                : string.Format(" -f {0}", format);
        }

        /// <summary>
        /// Values above 1000 are taken as bits per second and passed unchanged, and values of 1000
        /// or less as kilobits with a "k" suffix. E.g. 128000 gives " -ab 128000", 192 gives " -ab
        /// 192k", and 0 gives the default " -ab 128k".
        /// </summary>
        private static string GetABitrate(int abitrate)
        {
            return (abitrate > 1000) ? 
                   String.Concat(" -ab ", abitrate == 0 ? 128 : abitrate) :
                    String.Concat(" -ab ", abitrate == 0 ? 128 : abitrate, "k");
        }

        private static string GetAudioCodec(string acodec)
        {
            return (string.IsNullOrEmpty(acodec)) ? "copy" : acodec;
        }

        /// <summary>
        /// Either dimension at 0 omits -s, keeping the source size: 640 and 0 give nothing, while
        /// 640 and 480 give " -s 640x480".
        /// </summary>
        private static string GetSize(int width, int height)
        {
            return (width == 0 || height == 0) ? string.Empty : String.Concat(" -s ", width, "x", height);
        }

        /// <summary>
        /// An explicit bitrate wins over the quality setting: it becomes the -maxrate cap alongside
        /// -crf 22, and only mpeg1video also gets it as -b. Without one, PreferedQuality picks a
        /// tier by comparison with VideoQuality.Normal and High. E.g. bitrate 0, quality below
        /// Normal and libxvid give " -qmin 2 -qmax 28 -qdiff 4 -crf 22 -minrate 0k -maxrate 1M
        /// -bufsize 1M".
        /// </summary>
        private static string GetVBitrate(int videoBitrate, int width, int quality, string videoCodec)
        {
            if (videoBitrate > 0)
            {
                return (videoCodec == "mpeg1video") ?
                       String.Concat(" -partitions +parti8x8+parti4x4+partp8x8+partb8x8 -qmin 8 -qmax 51 -qdiff 4 -b ", videoBitrate, "k -crf 22 -minrate 0k -maxrate ", videoBitrate, "k -bufsize 8M") :
                       String.Concat(" -partitions +parti8x8+parti4x4+partp8x8+partb8x8 -qmin 8 -qmax 51 -qdiff 4 -crf 22 -minrate 0k -maxrate ", videoBitrate, "k -bufsize 8M");
            }
            else
            {
                if (quality < (int)VideoQuality.Normal)
                {
                    return (videoCodec == "mpeg1video") ?
                           " -qmin 2 -qmax 28 -qdiff 4 -b 1M -crf 22 -minrate 0k -maxrate 1M -bufsize 1M" :
                           " -qmin 2 -qmax 28 -qdiff 4 -crf 22 -minrate 0k -maxrate 1M -bufsize 1M";
                }
                else if (quality < (int)VideoQuality.High)
                {
                    return (videoCodec == "mpeg1video") ?
                           " -qmin 5 -qmax 31 -qdiff 4 -b 2M -crf 18 -minrate 0k -maxrate 2M -bufsize 2M" :
                           " -qmin 5 -qmax 31 -qdiff 4 -crf 18 -minrate 0k -maxrate 2M -bufsize 2M";
                }
                else
                {
                    // The top tier uses one string for every codec: -b 2500k with a 5500k cap, and
                    // no -crf.
                    return " -partitions +parti8x8+parti4x4+partp8x8+partb8x8 -qmin 10 -qmax 51 -qdiff 4 -b 2500k -minrate 0k -maxrate 5500k -bufsize 8M";
                }
            }
        }

        /// <summary>
        /// Always Computer, the same value ConversionProfile stamps on the profiles it builds.
        /// </summary>
        public override VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.Computer; }
        }

        /// <summary>
        /// Loads a profile into the controls, the reverse of ConversionProfile. Bitrates and
        /// dimensions of 0 show as empty boxes, which ConversionProfile reads back as 0. Null
        /// resets every control, leaving motion estimation on and all other options off.
        /// </summary>
        public override void SetUI(VideoConversionProfile lProfile)
        {
            if (lProfile != null)
            {
                cbAudioCodec.SelectedValue = lProfile.AudioCodec;
                cbCodec.SelectedValue = lProfile.VideoCodec;
                cbFileFormat.SelectedValue = lProfile.FileFormat;
                txtVBitrate.Text = (lProfile.VideoBitrate > 0) ? lProfile.VideoBitrate.ToString() : string.Empty;
                txtABitrate.Text = (lProfile.AudioBitrate > 0) ? lProfile.AudioBitrate.ToString() : string.Empty;
                txtProfileWidth.Text = (lProfile.Width > 0) ? lProfile.Width.ToString() : string.Empty;
                txtProfileHeight.Text = (lProfile.Height > 0) ? lProfile.Height.ToString() : string.Empty;
                UseMotionEstimation = lProfile.UseMotionEstimation;
                Deinterlace = lProfile.Deinterlace;
                // Setting CropArea also switches the crop radio buttons: Manual for a value,
                // Disabled for null.
                CropArea = lProfile.CropArea;
                WatermarkImage = lProfile.WatermarkLogo;
                WatermarkText = lProfile.WatermarkText;
                WatermarkPosition = lProfile.WatermarkPosition;
                WatermarkTextPosition = lProfile.WatermarkTextPosition;
                TwoPassEncoding = lProfile.TwoPassEncoding;
            }
            else
            {
                cbAudioCodec.SelectedValue = null;
                cbCodec.SelectedValue = null;
                cbFileFormat.SelectedValue = null;
                txtVBitrate.Text = null;
                txtABitrate.Text = null;
                txtProfileWidth.Text = null;
                txtProfileHeight.Text = null;
                UseMotionEstimation = true;
                Deinterlace = false;
                CropArea = null;
                WatermarkImage = null;
                WatermarkText = null;
                WatermarkPosition = null;
                WatermarkTextPosition = null;
                TwoPassEncoding = false;
            }
            
        }

        /// <summary>
        /// Keeps the codec controls consistent with the chosen container: mp3 forces "noVideo",
        /// mpeg forces "mpeg1video", and ogg re-enables the dimension boxes; other formats change
        /// no selection. The video codec list is locked for ogg and mpeg, and the audio list for
        /// ogg only. Both are unlocked for every other format.
        /// </summary>
        private void cbFileFormat_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
        {
            var format = SelectedFormat;

            var ogg = (format == "ogg");
            var mpeg = (format == "mpeg");
            
            var mp3 = (format == "mp3");

            if (mp3)
            {
                // Changing the selection here can raise cbCodec_SelectionChanged, which disables
                // the video fields for "noVideo".
                cbCodec.SelectedValue = "noVideo";
            }
            else if (mpeg)
            {
                cbCodec.SelectedValue = "mpeg1video";
            }
            else if (ogg)
            {
                // Size stays settable for ogg even if an earlier "noVideo" choice disabled these
                // boxes, since GetConversionString still passes the size for ogg.
                txtProfileWidth.IsEnabled = true;
                txtProfileHeight.IsEnabled = true;
            }

            cbCodec.IsEnabled = !ogg && !mpeg;
            cbAudioCodec.IsEnabled = !ogg;
        }

        /// <summary>
        /// Returns false when the audio or video codec does not suit the chosen container, showing
        /// a message for each problem; mp4 and m4v can therefore show two. Only mpeg, mp4 and m4v
        /// are checked, so every other format, and no selection, passes.
        /// </summary>
        private bool CheckMPEGCompatiblitySettings()
        {
            string audioCodec = SelectedAudioCodec;

            bool compatible = true;
            
            switch (SelectedFormat)
            {
                case "mpeg":
                    if (!(audioCodec == "libmp3lame" || 
                        audioCodec == "mp2" ||
                        audioCodec == "noAudio"))
                    {
                        compatible = false;
                        // Invalid Audio Codec
                        System.Windows.MessageBox.Show(LocExtension.GetString("MPEG_Inavid_ACodec"),
                           LocExtension.GetString("ApplicationName"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Exclamation);
                    }
                    break;

                case "mp4":
                    // mp4 rejects libvorbis audio and the wmv2 and msmpeg4v2 video codecs; m4v
                    // below applies the same rules with its own messages.
                    if (audioCodec == "libvorbis")
                    {
                        compatible = false;
                        // Invalid Audio Codec
                        System.Windows.MessageBox.Show(LocExtension.GetString("MP4_Inavid_ACodec"),
                           LocExtension.GetString("ApplicationName"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Exclamation);
                    }

                    if ((SelectedVideoCodec == "wmv2") ||
                        (SelectedVideoCodec == "msmpeg4v2"))
                    {
                        compatible = false;
                        // Invalid Video Codec
                        System.Windows.MessageBox.Show(LocExtension.GetString("MP4_Inavid_VCodec"),
                           LocExtension.GetString("ApplicationName"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Exclamation);
                    }
                    break;

                case "m4v":
                    if (audioCodec == "libvorbis")
                    {
                        compatible = false;
                        // Invalid Audio Codec
                        System.Windows.MessageBox.Show(LocExtension.GetString("M4V_Inavid_ACodec"),
                           LocExtension.GetString("ApplicationName"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Exclamation);
                    }

                    if ((SelectedVideoCodec == "wmv2") ||
                        (SelectedVideoCodec == "msmpeg4v2"))
                    {
                        compatible = false;
                        // Invalid Video Codec
                        System.Windows.MessageBox.Show(LocExtension.GetString("M4V_Inavid_VCodec"),
                           LocExtension.GetString("ApplicationName"),
                           MessageBoxButton.OK,
                           MessageBoxImage.Exclamation);
                    }
                    break;
            }

            return compatible;
        }

        /// <summary>
        /// Reads the selected item's Tag directly and returns null when nothing is selected. Every
        /// item in the list must be a ComboBoxItem, or the cast throws.
        /// </summary>
        private string SelectedFormat
        {
            get { return (cbFileFormat.SelectedIndex < 0) ? null : ((ComboBoxItem)cbFileFormat.Items[cbFileFormat.SelectedIndex]).Tag as string; }
        }

        private string SelectedAudioCodec
        {
            get{ return (cbAudioCodec.SelectedIndex < 0) ? null : ((ComboBoxItem)cbAudioCodec.Items[cbAudioCodec.SelectedIndex]).Tag as string;
            }
        }

        private string SelectedVideoCodec
        {
            get { return (cbCodec.SelectedIndex < 0) ? null : ((ComboBoxItem)cbCodec.Items[cbCodec.SelectedIndex]).Tag as string; }
        }

        private void cbCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection events raised before the control has loaded, such as those from
            // selections set in the XAML, while the dependent controls may not yet be ready.
            if (this.IsLoaded)
            {
                string codec = ((cbCodec.SelectedIndex < 0) ? null : ((ComboBoxItem)cbCodec.Items[cbCodec.SelectedIndex]).Tag as string);
                // Null, meaning nothing is selected, counts as having video, so the fields stay
                // enabled.
                bool videoEnabled = (codec != "noVideo");

                txtProfileWidth.IsEnabled = videoEnabled;
                txtProfileHeight.IsEnabled = videoEnabled;
                txtVBitrate.IsEnabled = videoEnabled;
                lblDimensions.IsEnabled = videoEnabled;
                lblVBitrate.IsEnabled = videoEnabled;
                lblVCodec.IsEnabled = videoEnabled;
            }
        }

        private void cbAudioCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                string codec = (cbAudioCodec.SelectedIndex < 0) ? null : ((ComboBoxItem)cbAudioCodec.Items[cbAudioCodec.SelectedIndex]).Tag as string;
                // As for video, a missing selection counts as having audio.
                bool audioEnabled = (codec != "noAudio");

                txtABitrate.IsEnabled = audioEnabled;
                lblABitrate.IsEnabled = audioEnabled;
            }
        }

        /// <summary>
        /// Checks only that each of the three lists has a selection; the values themselves are
        /// checked in ConversionProfile.
        /// </summary>
        public override bool IsValid
        {
            get { return !(cbCodec.SelectedIndex < 0 || cbAudioCodec.SelectedIndex < 0 || cbFileFormat.SelectedIndex < 0); }
        }
        
        public string WatermarkText
        {
            get { return txtWatermarkText.Text; }
            set { txtWatermarkText.Text = value; }
        }

        public string WatermarkImage
        {
            get { return fbImageWatermark.Value; }
            set { fbImageWatermark.Value = value; }
        }

        /// <summary>
        /// Returns the position of the first checked radio button in this order, or null when none
        /// is checked.
        /// </summary>
        public ItemPosition? WatermarkTextPosition
        {
            get
            {
                return rbWatermarkTextPositionTL.IsChecked == true ? ItemPosition.TopLeft :
                       rbWatermarkTextPositionTR.IsChecked == true ? ItemPosition.TopRight :
                       rbWatermarkTextPositionBL.IsChecked == true ? ItemPosition.BottomLeft :
                       rbWatermarkTextPositionBR.IsChecked == true ? ItemPosition.BottomRight :
                       rbWatermarkTextPositionC.IsChecked == true ? ItemPosition.Center :
                       default(ItemPosition?);
            }

            set
            {
                switch (value)
                {
                    case ItemPosition.TopLeft: rbWatermarkTextPositionTL.IsChecked = true; break;
                    case ItemPosition.TopRight: rbWatermarkTextPositionTR.IsChecked = true; break;
                    case ItemPosition.BottomLeft: rbWatermarkTextPositionBL.IsChecked = true; break;
                    case ItemPosition.BottomRight: rbWatermarkTextPositionBR.IsChecked = true; break;
                    case ItemPosition.Center: rbWatermarkTextPositionC.IsChecked = true; break;
                    default:
                        // Null or an unlisted value sets every button to indeterminate (null)
                        // rather than false; the getter then returns null, because none reads
                        // true.
                        rbWatermarkTextPositionTL.IsChecked = null;
                        rbWatermarkTextPositionTR.IsChecked = null;
                        rbWatermarkTextPositionBL.IsChecked = null;
                        rbWatermarkTextPositionBR.IsChecked = null;
                        rbWatermarkTextPositionC.IsChecked = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Disabled is returned both for its own button and when no button is checked.
        /// </summary>
        public Core.Common.CropOption Crop
        {
            get
            {
                return rbCroppingOptionAuto.IsChecked == true ? Core.Common.CropOption.Auto :
                       rbCroppingOptionManual.IsChecked == true ? Core.Common.CropOption.Manual :
                       Core.Common.CropOption.Disabled;
            }

            set
            {
                switch (value)
                {
                    case Core.Common.CropOption.Auto: 
                        rbCroppingOptionAuto.IsChecked = true; 
                        break;

                    case Core.Common.CropOption.Manual: 
                        rbCroppingOptionManual.IsChecked = true; 
                        break;

                    default: 
                        rbCroppingOptionDisabled.IsChecked = true; 
                        break;
                }
            }
        }

        /// <summary>
        /// Only a Manual crop has an area; Auto and Disabled both give null, so no crop filter is
        /// built for Auto. The Rect holds margins, not a rectangle: X is the left box, Y the top,
        /// Height the bottom and Width the right, which is how GetCropSettings and GetLogoSettings
        /// read it. A blank or non-numeric box leaves that margin at 0.
        /// </summary>
        public Rect? CropArea
        {
            get 
            { 
                if(Crop != Core.Common.CropOption.Manual)
                {
                    return null;
                }

                Rect result = new Rect();
                int intHolder;

                if(Int32.TryParse(txtCroppingLeft.Text, out intHolder))
                {
                    result.X = intHolder;
                }
                if(Int32.TryParse(txtCroppingTop.Text, out intHolder))
                {
                    result.Y = intHolder;
                }
                if(Int32.TryParse(txtCroppingBottom.Text, out intHolder))
                {
                    // Rect rejects a negative Height or Width with an exception, so a negative
                    // bottom or right entry throws here.
                    result.Height = intHolder;
                }
                if(Int32.TryParse(txtCroppingRight.Text, out intHolder))
                {
                    result.Width = intHolder;
                }

                return result;
            }

            set
            {
                if(value != null)
                {
                    Crop = Core.Common.CropOption.Manual;
                    var crop = value.Value;

                    txtCroppingLeft.Text = crop.X.ToString();
                    txtCroppingTop.Text = crop.Y.ToString();
                    txtCroppingBottom.Text = crop.Height.ToString();
                    txtCroppingRight.Text = crop.Width.ToString();

                }
                else
                {
                    // Switching to Disabled leaves the old margin text in the boxes, so choosing
                    // Manual again brings those values back.
                    Crop = Core.Common.CropOption.Disabled;
                }
            }
        }

        public bool Deinterlace
        {
            get { return chkDeinterlace.IsChecked == true; }
            set { chkDeinterlace.IsChecked = value; }
        }

        public bool TwoPassEncoding
        {
            get { return chk2PassEncoding.IsChecked == true; }
            set { chk2PassEncoding.IsChecked = value; }
        }

        public bool UseMotionEstimation
        {
            get { return chkUseMotionEstimation.IsChecked == true; }
            set { chkUseMotionEstimation.IsChecked = value; }
        }

        /// <summary>
        /// Same scheme as WatermarkTextPosition, applied to the image watermark's radio buttons.
        /// </summary>
        public ItemPosition? WatermarkPosition
        {
            get
            {
                return rbWatermarkPositionTL.IsChecked == true ? ItemPosition.TopLeft :
                       rbWatermarkPositionTR.IsChecked == true ? ItemPosition.TopRight :
                       rbWatermarkPositionBL.IsChecked == true ? ItemPosition.BottomLeft :
                       rbWatermarkPositionBR.IsChecked == true ? ItemPosition.BottomRight :
                       rbWatermarkPositionC.IsChecked == true ? ItemPosition.Center :
                       default(ItemPosition?);
            }

            set
            {
                switch (value)
                {
                    case ItemPosition.TopLeft: rbWatermarkPositionTL.IsChecked = true; break;
                    case ItemPosition.TopRight: rbWatermarkPositionTR.IsChecked = true; break;
                    case ItemPosition.BottomLeft: rbWatermarkPositionBL.IsChecked = true; break;
                    case ItemPosition.BottomRight: rbWatermarkPositionBR.IsChecked = true; break;
                    case ItemPosition.Center: rbWatermarkPositionC.IsChecked = true; break;
                    default:
                        rbWatermarkPositionTL.IsChecked = null;
                        rbWatermarkPositionTR.IsChecked = null;
                        rbWatermarkPositionBL.IsChecked = null;
                        rbWatermarkPositionBR.IsChecked = null;
                        rbWatermarkPositionC.IsChecked = null;
                        break;
                }
            }
        }

        #endregion

        private void SyncAspectRatio()
        {
        }

        private void txtProfileWidthHeigh_TextChanged(object sender, TextChangedEventArgs e)
        {
            SyncAspectRatio();
        }
    }
}
