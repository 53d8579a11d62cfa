using System;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Progress of a burn, 0 to 100.
    /// </summary>
    public class BurningProgressChangedEventArgs : EventArgs
    {
        public int Progress { get; set; }
    }

    /// <summary>
    /// Text telling what a burn is doing, for the user.
    /// </summary>
    public class BurningStatusChangedEventArgs : EventArgs
    {
        public string Status { get; set; }
    }

    /// <summary>
    /// The video length of a BurnItem in seconds, once it is worked out (0 if that failed).
    /// </summary>
    public class VideoLengthEvaluatedEventArgs : EventArgs
    {
        public double EveluatedLength { get; set; }
    }
}
