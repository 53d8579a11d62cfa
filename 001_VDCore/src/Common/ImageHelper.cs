/*
 * Static helpers for the UI layer: one loads an image from an application resource and redraws it
 * at a fixed pixel size into a bitmap, and the other maps a provider type string to an icon name
 * by keyword. The two methods share no state and can be called in any order.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.IO;
using System.Windows.Resources;

namespace VD.Core.Common
{
    public class ImageHelper
    {
        /// <summary>
        /// Decodes the resource at imgLocation, stretches it to fill a width by height rectangle
        /// and returns the rendered bitmap. Aspect ratio is not kept, so a 200x100 source asked for
        /// at 48x48 comes back squashed to 48x48 pixels.
        /// </summary>
        public static RenderTargetBitmap GetLocalImage(string imgLocation, int width, int height)
        {
            DrawingVisual dv = new DrawingVisual();
            DrawingContext dc = dv.RenderOpen();

            BitmapImage bi = new BitmapImage();
            Uri uri = new Uri(imgLocation, UriKind.RelativeOrAbsolute);

            // The location is resolved as a URI through the WPF application resource system, not
            // opened from disk with file I/O.
            StreamResourceInfo sri = Application.GetResourceStream(uri);

            bi.BeginInit();
            bi.StreamSource = sri.Stream;
            // With no cache the decoder reads pixels straight from the stream when they are
            // needed, which is why the stream is closed only after Render has drawn the image.
            bi.CacheOption = BitmapCacheOption.None;
            bi.EndInit();

            bi.Freeze();

            dc.DrawImage(bi, new Rect(0, 0, width, height));
            // Closing the context commits the drawing to the visual; without it the Render call
            // below would draw nothing.
            dc.Close();

            // At 96 dpi one device-independent unit is one pixel, so the bitmap's pixel size
            // equals the drawn rectangle exactly.
            RenderTargetBitmap rtb = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Pbgra32);
            rtb.Render(dv);
            sri.Stream.Close();

            return rtb;
        }

        /// <summary>
        /// Returns the icon name for the first keyword found anywhere in the lowercased input, and
        /// null, empty or unmatched input gives LocalFile. Tests run top to bottom and match
        /// substrings, so a provider name containing two keys gets the icon of the key tested
        /// first. A new key that overlaps an existing one must be placed with that order in mind.
        /// </summary>
        public static string MapProtocolToIcon(string protocolProviderType)
        {
            // The chain below always overwrites this empty start value.
            string pictureIconName = String.Empty;

            if (protocolProviderType == null)
            {
                return "LocalFile";
            }

            string ppt = protocolProviderType.ToLower();
            if (ppt.IndexOf("youtube") >= 0)
                pictureIconName = "Youtube";
            else if (ppt.IndexOf("google") >= 0)
                pictureIconName = "Google";
            else if (ppt.IndexOf("bliptv") >= 0)
                pictureIconName = "BlipTv";
            else if (ppt.IndexOf("break") >= 0)
                pictureIconName = "Break";
            else if (ppt.IndexOf("clevver") >= 0)
                pictureIconName = "Clevver";
            else if (ppt.IndexOf("dalealplay") >= 0)
                pictureIconName = "DaleAlPlay";
            else if (ppt.IndexOf("mega") >= 0)
                pictureIconName = "MegaVideo";
            else if (ppt.IndexOf("metacafe") >= 0)
                pictureIconName = "MetaCafe";
            else if (ppt.IndexOf("myspace") >= 0)
                pictureIconName = "MySpace";
            else if (ppt.IndexOf("putfile") >= 0)
                pictureIconName = "Putfile";
            else if (ppt.IndexOf("vimeo") >= 0)
                pictureIconName = "Vimeo";
            else if (ppt.IndexOf("yahoo") >= 0)
                pictureIconName = "Yahoo";
            else if (ppt.IndexOf("dailymotion") >= 0)
                pictureIconName = "DailyMotion";
            else if (ppt.IndexOf("veoh") >= 0)
                pictureIconName = "Veoh";
            else if (ppt.IndexOf("facebook") >= 0)
                pictureIconName = "Facebook";
            else if (ppt.IndexOf("xtube") >= 0)
                pictureIconName = "XTube";
            else if (ppt.IndexOf("redtube") >= 0)
                pictureIconName = "RedTube";
            else if (ppt.IndexOf("youporn") >= 0)
                pictureIconName = "YouPorn";
            else if (ppt.IndexOf("tudou") >= 0)
                pictureIconName = "Tudou";
            else if (ppt.IndexOf("flickr") >= 0)
                pictureIconName = "Flickr";
            else if (ppt.IndexOf("tangle") >= 0)
                pictureIconName = "Tangle";
            else if (ppt.IndexOf("mevio") >= 0)
                pictureIconName = "Mevio";
            else if (ppt.IndexOf("funnyordie") >= 0)
                pictureIconName = "Funnyordie";
            else if (ppt.IndexOf("buzznet") >= 0)
                pictureIconName = "BuzzNet";
            else if (ppt.IndexOf("photobucket") >= 0)
                pictureIconName = "Photobucket";
            else if (ppt.IndexOf("espn") >= 0)
                pictureIconName = "ESPN";
            else if (ppt.IndexOf("msn") >= 0)
                pictureIconName = "MSN";
            else if (ppt.IndexOf("expotv") >= 0)
                pictureIconName = "ExpoTv";
            else if (ppt.IndexOf("myvideo") >= 0)
                pictureIconName = "MyVideo.de";
            else if (ppt.IndexOf("netlog") >= 0)
                pictureIconName = "Netlog";
            else if (ppt.IndexOf("sevenload") >= 0)
                pictureIconName = "Sevenload";
            else if (ppt.IndexOf("vbox7") >= 0)
                pictureIconName = "Vbox7";
            else if (ppt.IndexOf("mtvvideo") >= 0)
                pictureIconName = "MTV";
            else if (ppt.IndexOf("youku") >= 0)
                pictureIconName = "Youku";
            else
                pictureIconName = "LocalFile";

            return pictureIconName;
        }
    }
}
