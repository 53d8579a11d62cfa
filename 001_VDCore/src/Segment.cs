using System;
using System.IO;

namespace VD.Core
{
    /// <summary>
    /// The state of one part of a segmented download.
    /// </summary>
    public enum SegmentState
    {
        Idle,
        Connecting,
        Downloading,
        Finished,
        Error,
        Canceled
    }

    /// <summary>
    /// One part of a segmented download: the inclusive byte range from StartPosition to
    /// EndPosition still to fetch, the streams it moves the bytes through and its rate. An
    /// EndPosition of 0 or less means the end is not known.
    /// </summary>
    public class Segment
    {
        private SegmentState state;
        private Exception lastError;
        private DateTime lastErrorDateTime = DateTime.MinValue;
        private DateTime rateStart;
        private long rateStartPosition;

        public Stream InputStream { get; set; }

        public Stream OutputStream { get; set; }

        public string CurrentURL { get; set; }

        public int Index { get; set; }

        public long InitialStartPosition { get; set; }

        public long StartPosition { get; set; }

        public long EndPosition { get; set; }

        public int CurrentTry { get; set; }

        /// <summary>
        /// Entering Downloading starts the rate measurement anew.
        /// </summary>
        public SegmentState State
        {
            get { return state; }
            set
            {
                state = value;
                if (value == SegmentState.Downloading)
                {
                    rateStart = DateTime.Now;
                    rateStartPosition = StartPosition;
                }
            }
        }

        /// <summary>
        /// Setting an error stamps LastErrorDateTime, which the retry delay is counted from.
        /// </summary>
        public Exception LastError
        {
            get { return lastError; }
            set
            {
                lastError = value;
                if (value != null)
                {
                    lastErrorDateTime = DateTime.Now;
                }
            }
        }

        public DateTime LastErrorDateTime
        {
            get { return lastErrorDateTime; }
        }

        public long TotalToTransfer
        {
            get { return EndPosition <= 0 ? 0 : Math.Max(EndPosition - InitialStartPosition + 1, 0); }
        }

        public long Transfered
        {
            get { return StartPosition - InitialStartPosition; }
        }

        public long MissingTransfer
        {
            get { return EndPosition <= 0 ? 0 : Math.Max(EndPosition - StartPosition + 1, 0); }
        }

        /// <summary>
        /// Bytes per second since the segment started downloading.
        /// </summary>
        public long Rate
        {
            get
            {
                if (state != SegmentState.Downloading)
                {
                    return 0;
                }
                double seconds = (DateTime.Now - rateStart).TotalSeconds;
                return seconds > 0 ? (long)((StartPosition - rateStartPosition) / seconds) : 0;
            }
        }

        public TimeSpan Left
        {
            get
            {
                long rate = Rate;
                return rate > 0 ? TimeSpan.FromSeconds((double)MissingTransfer / rate) : TimeSpan.Zero;
            }
        }

        public void IncreaseStartPosition(long size)
        {
            StartPosition += size;
        }

        public void SetStartPosition(long position)
        {
            StartPosition = position;
        }
    }
}
