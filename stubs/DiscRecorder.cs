// Stand-in for the DVD recorder: the burning drive and the system's disc-burning service that
// writes to it (IMAPI on Windows), a device that can't be had here. It takes a burn (the folder
// to write, the disc title, eject at the end), reads every file of the folder as the recorder
// would take it in and reports the progress by the bytes read; no disc is written.
using System;
using System.IO;

namespace VD.Core.DVDBurning
{
    internal class DiscRecorder
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public void Burn(string sourceFolder, string discTitle, bool ejectAtEnd, Action<int> progressChanged)
        {
            logger.Trace("Burn");
            string[] files = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories);
            long total = 0;
            long done = 0;
            foreach (string file in files)
                total += new FileInfo(file).Length;
            byte[] buffer = new byte[1024 * 1024];
            foreach (string file in files)
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        done += read;
                        progressChanged((int)(done * 100 / total));
                    }
                }
            }
            progressChanged(100);
            logger.Debug(string.Format("Disc \"{0}\" burned from {1}, eject={2}", discTitle, sourceFolder, ejectAtEnd));
        }
    }
}
