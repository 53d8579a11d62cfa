/*
 * Turns a list of video files into a DVD on a BackgroundWorker. The worker converts each file to a
 * PAL or NTSC VOB in a fresh temporary folder and writes a dvdauthor XML listing those VOBs. It
 * then runs dvdauthor.exe to build the DVD folder and passes that folder to the BurningManager
 * singleton to burn a disc, write an image file, or both. Invoke starts the worker, DoWork reports
 * Preparing, Converting and Burning through ReportProgress, and ProgressChanged copies percent and
 * status onto the task. The value DoWork leaves in e.Result decides the final Status in
 * RunWorkerCompleted. Temporary folders are registered under GarbageID, so DoWork's finally block,
 * completion and Dispose can all delete them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VD.Core.DVDBurning;
using VD.Core.Common;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using VD.Core.ErrorManagement;
using VD.Core.VideoConversion;
using System.Web;
using VD.Core.FileGarbage;
using VD.Core.Instrumentation;
using WPFLocalization;

namespace VD.Core.Tasks
{
    public class BurningTask: Task
    {
        #region Constants
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// [coreCount] is replaced with Environment.ProcessorCount before use, so on 4 cores the
        /// string starts "-threads 4 -y -i"; {0} and {1} are left unformatted here and the string
        /// goes to VideoConverter together with the source and output paths.
        /// </summary>
        const string DVD_CONVERSION_PAL_PARAMS = "-threads [coreCount] -y -i \"{0}\" -target pal-dvd \"{1}\"";
		const string DVD_CONVERSION_NTSC_PARAMS = "-threads [coreCount] -y -i \"{0}\" -target ntsc-dvd \"{1}\"";
        const string DEAFULT_DVDAUTHOR_FILENAME = "author.xml";
        /// <summary>
        /// Fragments assembled by GenerateDVDAuthorXML: BEGIN takes the output folder as dest, then
        /// comes one TITLEITEM per VOB, then END closes the single pgc element that holds all VOBs
        /// in list order.
        /// </summary>
        const string DVDAUTHOR_BEGIN           = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><dvdauthor dest=\"{0}\"><vmgm></vmgm><titleset><titles><pgc>";
        const string DVDAUTHOR_END             = "</pgc></titles></titleset></dvdauthor>";
        const string DVDAUTHOR_TITLEITEM       = "<vob file=\"{0}\"/>";
		const string DVDAUTHOR_TARGET_FOLDER = "output";
        const string DVDAUTHOR_FILE = "dvdauthor.exe";
        #endregion Constants
        #region Fields
        string discTitle;
		IList<string> files;
        BackgroundWorker backgroundWorker;
        /// <summary>
        /// Text returned by Progress; it is replaced first by the preparing message during
        /// conversion, then by status strings from the burning manager.
        /// </summary>
        string progress = LocExtension.GetString("VideoItemStatusNeedToPrepare");
        #endregion Fields

        #region Ctors
        /// <summary>
        /// Stores the caller's list itself rather than a copy, so later changes to that list are
        /// seen by DoWork through Files. GarbageID is assigned here so CreateTempDir can register
        /// its folder under it.
        /// </summary>
        public BurningTask(IList<string> files, string discTitle, BurningDevice targetDevice, string targetImageFile, Common.VideoFormat videoFormat)
        {
            logger.Trace("BurningTask");
            this.Caption = discTitle;
            this.files = files;
            this.TargetDevice = targetDevice;
            ImageFile = targetImageFile;
            DiscTitle = discTitle;
            VideoFormat = videoFormat;
            GarbageID = GarbageFileManager.GetNewIdentity();
            // Both flags are needed; without them ReportProgress and CancelAsync throw
            // InvalidOperationException.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }
        #endregion Ctors

        #region Event Handlers
        void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the phase; a report whose UserState is not a TaskStatus only
            // updates the percentage.
            PercentOfCompletion = e.ProgressPercentage;
            if (e.UserState is Task.TaskStatus)
                Status = (Task.TaskStatus)e.UserState;
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Start to burn currently downloaded videos
            BurningManager manager = BurningManager.Instance;
            // Handlers are attached to the shared manager for this run only and detached in
            // finally, so the singleton does not keep this task referenced or forward later burns
            // to it.
            manager.BurningProgressChanged += new EventHandler<BurningProgressChangedEventArgs>(burner_BurningProgressChanged);
            manager.BurningStatusChanged += new EventHandler<BurningStatusChangedEventArgs>(burner_BurningStatusChanged);
            string downloadFolder = null;
            try
            {
                backgroundWorker.ReportProgress(0, Task.TaskStatus.Preparing);
				// The temp folder is created and registered for garbage before conversion, so it
				// is deleted even if a later step throws.
				downloadFolder = CreateTempDir();
				IList<string> vobFiles = new List<string>();
                // Per-file conversion failures are swallowed inside, so vobFiles may hold fewer
                // entries than Files; only an empty result is treated as an error below.
                ConvertAllFilesToSingleDirectory(Files, downloadFolder, vobFiles);

                // Cancellation is polled only between phases; dvdauthor and the burning calls run
                // to completion once they have started.
                if (backgroundWorker.CancellationPending)
                {
                    e.Result = Task.TaskStatus.Canceled;
                    return;
                }

				if (vobFiles.Count > 0)
				{
					string dvdAutorConfigFile = System.IO.Path.Combine(downloadFolder, DEAFULT_DVDAUTHOR_FILENAME);

					string sourceDVDFolder = GenerateDVDAuthorXML(dvdAutorConfigFile, vobFiles, downloadFolder);

					if (backgroundWorker.CancellationPending)
					{
						e.Result = Task.TaskStatus.Canceled;
						return;
					}
					
					// Throws when the executable is missing or exits non-zero; the catch below
					// then ends the task with an error.
					RunDVDAuthor(dvdAutorConfigFile, sourceDVDFolder);

					// Device burn and image creation are independent checks, so either, both or
					// neither can run against the same authored folder.
					if (TargetDevice != null)
					{
						// burn
						manager.BurnDVDVideo(new BurningParameters()
								{
									Device = TargetDevice,
									DiscTitle = DiscTitle,
									EjectAtEnd = true,
									SourceFolder = sourceDVDFolder
								});
					}
					
					if (!string.IsNullOrEmpty(ImageFile))
					{
						// create image
						manager.BurnDVDImage(new BurningParameters()
						{
							ImageFile = ImageFile,
							DiscTitle = DiscTitle,
							EjectAtEnd = false,
							SourceFolder = sourceDVDFolder
						});
					}

					// Set only after every requested step has returned; RunWorkerCompleted maps it
					// onto Status.
					e.Result = Task.TaskStatus.Ended;
				}
				else
					throw new TelmeLinException(LocExtension.GetString("NotVideoFilesSpecified"));
            } catch (Exception ex)
            {
                logger.TraceException("Invoke", ex);
                // The exception is passed as Result instead of being rethrown, so
                // RunWorkerCompleted finds it in e.Result rather than e.Error.
                e.Result = ex;
            } 
            finally
            {
                // Removing a newly created delegate works because delegates compare equal by
                // target and method.
                manager.BurningProgressChanged -= new EventHandler<BurningProgressChangedEventArgs>(burner_BurningProgressChanged);
                manager.BurningStatusChanged -= new EventHandler<BurningStatusChangedEventArgs>(burner_BurningStatusChanged);
                // Deletes the temp folder on the worker thread; RunWorkerCompleted collects again
                // under the same ID.
                GarbageFileManager.Instance.CollectMyGarbage(this.GarbageID);
            }
        }

        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // DoWork leaves a TaskStatus for success or cancellation and an Exception for any
            // failure it caught.
            if (e.Result is Task.TaskStatus)
            {
                Status = (Task.TaskStatus)e.Result;
                if (Status == Task.TaskStatus.EndedWithError)
                    LogManager.Instance.Add(new LogItem()
                    {
                        Type = LogItemType.Critical,
                        Description = string.Format(LocExtension.GetString("DVDBurningFailed"), DiscTitle),
                        Occured = DateTime.Now
                    });
            }
            else if (e.Result is Exception)
            {
                LastError = (Exception)e.Result;
                Status = Task.TaskStatus.EndedWithError;
                logger.Debug(LastError.Message);
            }
            else if (e.Cancelled)
            {
                Status = Task.TaskStatus.Canceled;
            }
            else
            {
                Status = Task.TaskStatus.Ended;
            }

            // Only a fully ended run is set to 100 percent and logged as completed.
            if (this.Status == Task.TaskStatus.Ended)
            {
                this.PercentOfCompletion = 100;
                LogManager.Instance.Add(new LogItem()
                {
                    Type = LogItemType.Notification,
                    Description = string.Format(LocExtension.GetString("DVDBurningCompleted"), DiscTitle),
                    Occured = DateTime.Now
                });
            }

            CollectGarbage();
        }

        private void CollectGarbage()
        {
            // Skipped when no garbage identity was assigned.
            if (!string.IsNullOrEmpty(GarbageID))
                GarbageFileManager.Instance.CollectMyGarbage(GarbageID);
        }
        #endregion Event Handlers

        #region TaskObject Members
        public override string Progress
        {
            get
            {
                logger.Trace("Progress GET");
                return progress;
            }
        }
        #endregion TaskObject Members

        #region Public Members
        private string GarbageID { get; set; }

		private string ImageFile { get; set; }

        public override void Invoke()
        {
            logger.Trace("Invoke");
            LogManager.Instance.Add(new LogItem()
            {
                Type = LogItemType.Notification,
                Description = string.Format(LocExtension.GetString("DVDBurningStarted"), DiscTitle),
                Occured = DateTime.Now
            });

            // LastInvokeTime and the start log entry are updated even while a run is in progress;
            // only an idle task starts a new run.
            LastInvokeTime = DateTime.Now;
            if (!this.IsWorking)
            {
                Status = Task.TaskStatus.Preparing;
                backgroundWorker.RunWorkerAsync();
            }
        }
		#endregion Public Members

		#region Private Methods
		private void RunDVDAuthor(string dvdauthorConfigXML, string dvdStructureFolder)
        {
            logger.Trace("RunDVDAuthor");
            string arguments = string.Format("-x \"{0}\"", dvdauthorConfigXML);
            // dvdauthor.exe is expected in the same folder as the application executable.
            string dvdauthorPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), DVDAUTHOR_FILE);
            if (File.Exists(dvdauthorPath))
            {
                ProcessStartInfo psi = new ProcessStartInfo(dvdauthorPath, arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                // Runs in the temp folder that holds the config file.
                psi.WorkingDirectory = Path.GetDirectoryName(dvdauthorConfigXML);
                using (Process proc = Process.Start(psi))
                {
                    LogManager.Instance.Add(new LogItem()
                    {
                        Type = LogItemType.Notification,
                        Description = string.Format(LocExtension.GetString("DVDAuthoringStarted"), DiscTitle),
                        Occured = DateTime.Now
                    });
                    // Blocks the worker thread until dvdauthor exits; there is no timeout and no
                    // cancellation check while it runs.
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                        throw new TelmeLinException(LocExtension.GetString("DVDVideoAuthoringError"));
                }
            }
            else
                throw new TelmeLinException(LocExtension.GetString("DVDAuthorNotFound"));
        }

        void burner_BurningProgressChanged(object sender, Core.DVDBurning.BurningProgressChangedEventArgs e)
        {
            logger.Trace("burner_BurningProgressChanged");
            // Burning progress is routed through ReportProgress so that ProgressChanged applies it
            // together with the Burning status.
            this.backgroundWorker.ReportProgress(e.Progress, Task.TaskStatus.Burning);
        }

        private string CreateTempDir()
        {
            // The folder sits at the root of drive C: with a GUID suffix, such as C:\VD followed
            // by a new GUID, and is registered under GarbageID for deletion.
            string result = System.IO.Path.Combine("C:\\", "VD" + Guid.NewGuid().ToString());
            logger.Trace(string.Format("CreateTempDir {0}", result));
            Directory.CreateDirectory(result);
            GarbageFileManager.Instance.AddFolder(result, GarbageID);
            return result;
        }

        private void ConvertAllFilesToSingleDirectory(ICollection<string> srcFiles, string dstDir, IList<string> tmpFiles)
        {
            logger.Trace("ConvertAllFilesToSingleDirectory");
            progress = LocExtension.GetString("BurnPreparingVideo");
            long totalLength = 0;
            int current = 0;
            // total is used only inside the loop, so an empty list never reaches the division.
            int total = srcFiles.Count;
            backgroundWorker.ReportProgress(0, Task.TaskStatus.Converting);
            VideoConverter conv = new VideoConverter();
            foreach (string file in srcFiles)
            {
                // Once cancellation is pending, the remaining files are skipped without reporting
                // progress.
                if (!this.backgroundWorker.CancellationPending)
                {
                    try
                    {
                        // GUID names keep the outputs unique and free of characters that would
                        // need escaping in the dvdauthor XML.
                        string outputFile = Path.Combine(dstDir, Guid.NewGuid() + ".vob");
                        string conversionParameters =
							(VideoFormat == VD.Core.Common.VideoFormat.PAL ? DVD_CONVERSION_PAL_PARAMS : DVD_CONVERSION_NTSC_PARAMS).Replace("[coreCount]", Environment.ProcessorCount.ToString());
                        conv.ConvertDownloadedFile(new string[] { conversionParameters }, file, outputFile);
                        // Only files that converted without an exception are added, and their size
                        // is read from the produced file.
                        tmpFiles.Add(outputFile);
                        totalLength += new System.IO.FileInfo(outputFile).Length;
                    }
                    catch (Exception ex)
                    {
                        logger.TraceException("ConvertAllFilesToSingleDirectory Error", ex);
                    }

                    current++;
                    // Integer percent after each attempt, so 3 files give 33, 66 and 100; failed
                    // files still advance it.
                    backgroundWorker.ReportProgress(current * 100 / total, Task.TaskStatus.Converting);
                }
            }
            // OriginalFileSize ends up as the total byte size of the produced VOBs, not of the
            // source files.
            OriginalFileSize = totalLength;
        }

        private string GenerateDVDAuthorXML(string dvdAuthorXML, ICollection<string> srcFiles, string dstDir)
        {
            logger.Trace("GenerateDVDAuthorXML");
			// The output subfolder exists before dvdauthor runs and is returned as the source
			// folder for burning.
			string dstDVDDir = Path.Combine(dstDir, DVDAUTHOR_TARGET_FOLDER);
			Directory.CreateDirectory(dstDVDDir);
			using (FileStream stream = new FileStream(dvdAuthorXML, FileMode.Create, FileAccess.Write))
			{
				// Each fragment goes through the Stream.Write extension in Utils with the code
				// page 866 encoding, which writes the raw bytes with no preamble.
				stream.Write(string.Format(DVDAUTHOR_BEGIN, dstDVDDir), System.Text.Encoding.GetEncoding(866));
				foreach (string sourceFile in srcFiles)
				{
					// HtmlEncode escapes characters such as & and quotes so a path cannot break
					// the attribute; a&b becomes a&amp;b.
					stream.Write(string.Format(DVDAUTHOR_TITLEITEM, HttpUtility.HtmlEncode(sourceFile)), System.Text.Encoding.GetEncoding(866));
				}
				stream.Write(DVDAUTHOR_END, System.Text.Encoding.GetEncoding(866));
			}
            return dstDVDDir;
        }

        void burner_BurningStatusChanged(object sender, Core.DVDBurning.BurningStatusChangedEventArgs e)
        {
            logger.Trace("burner_BurningStatusChanged");
            // Status text from the manager replaces the text returned by Progress.
            progress = e.Status;
        }

        public override void Cancel()
        {
            // Only a running worker is cancelled; DoWork honours the request at its next poll.
            if (IsWorking)
            {
                Status = TaskStatus.Canceling;
                backgroundWorker.CancelAsync();
            }
        }

        public override bool CanDownload
        {
            get
            {
                return false;
            }
        }

        public override void Pause()
        {
            // Pausing a burn is not supported, so every call throws.
            throw new TelmeLinException(LocExtension.GetString("OperationNotSupported"));
        }

        public override void Dispose()
        {
            // Requests cancellation without waiting for the worker, then deletes the registered
            // temp files right away.
            if (IsWorking)
            {
                this.backgroundWorker.CancelAsync();
            }

            CollectGarbage();
        }
        #endregion Private Methods

        #region Properties
        public string DiscTitle
        {
            get
            {
                return discTitle;
            }
            private set
            {
                discTitle = value;
            }
        }

        public ICollection<string> Files
        {
            get
            {
                // Returns a read-only wrapper around the live list, so callers cannot modify the
                // list through this property but still see changes made to it.
                return new System.Collections.ObjectModel.ReadOnlyCollection<string>(files);
            }
            private set
            {
                files = new List<string>(value);
            }
        }

		/// <summary>
		/// The target device to burn
		/// </summary>
		public BurningDevice TargetDevice { get; set; }

		/// <summary>
		/// The video format
		/// </summary>
		public Common.VideoFormat VideoFormat { get; set; }
		#endregion Properties
	}
}
