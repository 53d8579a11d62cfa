using System;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// A conversion by ffmpeg failed; carries the ffmpeg log and the parameters it was run with.
    /// </summary>
    public class FFMpegException : TelmeLinException
    {
        public FFMpegException(string message)
            : base(message)
        { }

        public FFMpegException(string message, Exception innerException)
            : base(message, innerException)
        { }

        public string FFmpegLog { get; set; }

        public string ConversionParameters { get; set; }
    }
}
