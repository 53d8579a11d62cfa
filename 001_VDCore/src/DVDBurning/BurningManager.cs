using System;
using System.IO;
using DiscUtils.Iso9660;
using NLog;
using WPFLocalization;

namespace VD.Core.DVDBurning
{
    /// <summary>
    /// Burns an authored DVD-Video folder to a disc recorder or writes it to an ISO 9660 image.
    /// Progress (0-100) and status text are raised on the calling thread as the burn goes.
    /// </summary>
    public class BurningManager
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly BurningManager instance = new BurningManager();

        public event EventHandler<BurningProgressChangedEventArgs> BurningProgressChanged;
        public event EventHandler<BurningStatusChangedEventArgs> BurningStatusChanged;

        protected BurningManager()
        {
        }

        public static BurningManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Writes the SourceFolder to a disc in the recorder under the disc title.
        /// </summary>
        public void BurnDVDVideo(BurningParameters parameters)
        {
            logger.Trace("BurnDVDVideo");
            OnBurningStatusChanged(string.Format(LocExtension.GetString("DVDBurningStarted"), parameters.DiscTitle));
            new DiscRecorder().Burn(parameters.SourceFolder, parameters.DiscTitle, parameters.EjectAtEnd, OnBurningProgressChanged);
            OnBurningStatusChanged(string.Format(LocExtension.GetString("DVDBurningCompleted"), parameters.DiscTitle));
        }

        /// <summary>
        /// Writes an ISO 9660 image of the SourceFolder to the ImageFile, with the disc title as
        /// its volume label.
        /// </summary>
        public void BurnDVDImage(BurningParameters parameters)
        {
            logger.Trace("BurnDVDImage");
            OnBurningStatusChanged(string.Format(LocExtension.GetString("DVDImageStarted"), parameters.DiscTitle));
            CDBuilder builder = new CDBuilder();
            // A volume label holds 32 characters at most (readers of the Joliet label show 16).
            builder.VolumeIdentifier = parameters.DiscTitle.Length > 32 ? parameters.DiscTitle.Substring(0, 32) : parameters.DiscTitle;
            string root = Path.GetFullPath(parameters.SourceFolder);
            foreach (string folder in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                builder.AddDirectory(GetImagePath(root, folder));
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                builder.AddFile(GetImagePath(root, file), file);

            using (Stream image = builder.Build())
            using (FileStream target = new FileStream(parameters.ImageFile, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[1024 * 1024];
                int read;
                int progress = -1;
                while ((read = image.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    // Raised only when the percentage changes.
                    if (progress != (int)(target.Length * 100 / image.Length))
                    {
                        progress = (int)(target.Length * 100 / image.Length);
                        OnBurningProgressChanged(progress);
                    }
                }
            }
            OnBurningStatusChanged(string.Format(LocExtension.GetString("DVDImageWritten"), parameters.DiscTitle));
        }

        /// <summary>
        /// The path of a file or folder inside the image: relative to the root, '\' separated.
        /// </summary>
        private static string GetImagePath(string root, string path)
        {
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '\\');
        }

        private void OnBurningProgressChanged(int progress)
        {
            if (BurningProgressChanged != null)
                BurningProgressChanged(this, new BurningProgressChangedEventArgs { Progress = progress });
        }

        private void OnBurningStatusChanged(string status)
        {
            if (BurningStatusChanged != null)
                BurningStatusChanged(this, new BurningStatusChangedEventArgs { Status = status });
        }
    }
}
