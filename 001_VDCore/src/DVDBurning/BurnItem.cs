/*
 * Represents one video file queued for burning, exposing its name, order and length as WPF
 * dependency properties for binding. The length is worked out lazily: the first read of
 * VideoLength runs a synchronous estimate through VideoConverter, stores the result and raises
 * VideoLengthEvaluated. Later reads return the stored value.
 */
using System;
using System.Windows;
using VD.Core.VideoConversion;

namespace VD.Core.DVDBurning
{
    public class BurnItem : DependencyObject, IDisposable
    {
        public static readonly DependencyProperty fileNameProperty = DependencyProperty.Register("FileName", typeof(string), typeof(BurnItem));
        public static readonly DependencyProperty videoLengthProperty = DependencyProperty.Register("VideoLength", typeof(double), typeof(BurnItem), new PropertyMetadata(0.0d));
        public static readonly DependencyProperty orderIndexProperty = DependencyProperty.Register("OrderIndex", typeof(int), typeof(BurnItem), new PropertyMetadata(0));

        private bool isEstimated = false;
        private bool isEstimating = false;

        public event EventHandler<VideoLengthEvaluatedEventArgs> VideoLengthEvaluated;

        public BurnItem(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName
        {
            get { return GetValue(fileNameProperty) as String; }
            set { SetValue(fileNameProperty, value); }
        }

        public double VideoLength 
        {
            get 
            {
                if (isEstimated)
                    return (double)GetValue(videoLengthProperty);
                else
                    EstimateVideoSize();
                // The read that starts the estimate returns 0 here, so the computed value reaches
                // callers through the event or a later read.
                return 0;
            }
            private set { SetValue(videoLengthProperty, value); }
        }

        public int OrderIndex 
        {
            get { return (int)GetValue(orderIndexProperty); }
            set { SetValue(orderIndexProperty, value); }
        }

        private void EstimateVideoSize()
        {
            // A null or empty file name leaves the item unestimated, so each read returns 0 and
            // checks again.
            if (!String.IsNullOrEmpty(FileName) && !isEstimating)
            {
                // Guards against re-entry if the converter or anything it triggers reads
                // VideoLength before the estimate finishes.
                isEstimating = true;
                try
                {
                    VideoConverter converter = new VideoConverter();
                    VideoLength = converter.CalculateVideoLength(FileName);
                }
                catch { }
                finally
                {
                    // This is set before the event so that reading VideoLength in the call below
                    // returns the stored value instead of starting another estimate. A failed
                    // estimate is also marked done, leaving the length at its default of 0.0 and
                    // still raising the event.
                    isEstimated = true;
                    isEstimating = false;
                    OnVideoLengthEvaluated(VideoLength);
                }
            }
        }

        private void OnVideoLengthEvaluated(double length)
        {
            if (VideoLengthEvaluated != null)
                VideoLengthEvaluated(this, new VideoLengthEvaluatedEventArgs { EveluatedLength = length });
        }

        public static string[] SupportedVideoFileExtensions
        {
            // A new array is built on each call, so a caller changing it cannot alter the list
            // others see. Entries are lowercase with a leading dot.
            get { return new string[]{".avi",".mov",".mkv",".flv",".mp4",".mpg",".mpeg",".m4v",".3gp"}; }
        }


        #region IDisposable Members

        public void Dispose()
        {
   
        }

        #endregion
    }
}
