/*
 * Converts a local video file by running ffmpeg, taken from the application's executable
 * directory, on a BackgroundWorker, or copies the file when the profile yields no conversion
 * strings. The constructor checks its arguments, picks an output directory and a target path that
 * does not yet exist, and wires the worker events. Invoke fetches the command strings for the
 * profile and starts the worker. DoWork runs each command into a GUID-named temporary file, parses
 * ffmpeg's stderr to report progress, and on success moves the temporary file onto the target.
 * RunWorkerCompleted turns the worker's Result into the task Status and then has
 * GarbageFileManager collect the files registered under this task's GarbageID.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Windows;
using VD.Core.VideoConversion;
using VD.Core.FileGarbage;
using NLog;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Task for conversion of flv file
    /// </summary>
    public class ConversionTask : Task
    {
        /// <summary>
        /// One static logger is shared by all conversion tasks.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved against the executable's directory in DoWork; when no such file exists there,
        /// each command ends with a conversion error result instead of running.
        /// </summary>
        private const string ffmpeg = "ffmpeg.exe";

        /// <summary>
        /// Assigned to the base Type property for every conversion task.
        /// </summary>
        private const string TASK_TYPE = "LocalFile";

        /// <summary>
        /// Identity from GarbageFileManager under which the temporary output and the overlay file
        /// are registered, so CollectGarbage asks for removal of this task's files only.
        /// </summary>
        private String GarbageID { get; set; }

        public static readonly DependencyProperty OriginalFileProperty = DependencyProperty.Register("OriginalFile", typeof(String), typeof(ConversionTask));

        private String originalFile;

        public String OriginalFile
        {
            get { return this.originalFile; }
            // The field and the dependency property are written inside Dispatcher.Invoke because
            // DependencyObject.SetValue must run on the object's owning thread; the getter reads
            // the plain field, so worker threads such as DoWork can read it without dispatching.
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    this.originalFile = value;
                    this.SetValue(ResultFileProperty, value);
                }, null);
            }
        }

        /// <summary>
        /// Converter class
        /// </summary>
        private Process conversionProcess;

        /// <summary>
        /// Asynchrone worker - conversion executor
        /// </summary>
        private BackgroundWorker backgroundWorker;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConversionTask"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="conversionProfile">The conversion profile.</param>
        public ConversionTask(String fileName, VideoConversionProfile conversionProfile)
            : this(fileName, null, conversionProfile)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="ConversionTask"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="targetFile">The target file name.</param>
        /// <param name="conversionProfile">The conversion profile.</param>
        public ConversionTask(String fileName, String targetFile, VideoConversionProfile conversionProfile)
        {
            logger.Trace("ConversionTask");

            // An empty name is rejected like null. The path need not exist yet: the size is read
            // only when the file is present, and DoWork reports a missing file when it runs.
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");
            if (conversionProfile == null)
                throw new ArgumentNullException("conversionProfile");

            // Assigned first because the default target name below is derived from originalFile.
            OriginalFile = fileName;
            // A fresh identity per task keeps this task's temporary files apart from those of
            // other tasks.
            GarbageID = GarbageFileManager.GetNewIdentity();

            // Output directory precedence: with a targetFile, its own directory, else the
            // DefaultDirectory setting, else the source's directory; without one, the profile's
            // FileLocation comes first. For example, targetFile "clip.mp4", an empty
            // DefaultDirectory and fileName "C:\v\a.flv" give "C:\v".
            String outputDir = null;
            if (!String.IsNullOrEmpty(targetFile))
            {
                if (!String.IsNullOrEmpty(Path.GetDirectoryName(targetFile)))
                {
                    outputDir = Path.GetDirectoryName(targetFile);
                }
                else
                {
                    if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                    {
                        outputDir = ApplicationSettings.Instance.DefaultDirectory;
                    }
                    else
                    {
                        outputDir = Path.GetDirectoryName(fileName);
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(conversionProfile.FileLocation))
                {
                    outputDir = conversionProfile.FileLocation;
                }
                else
                {
                    if (!string.IsNullOrEmpty(ApplicationSettings.Instance.DefaultDirectory))
                    {
                        outputDir = ApplicationSettings.Instance.DefaultDirectory;
                    }
                    else
                    {
                        outputDir = Path.GetDirectoryName(fileName);
                    }
                }
            }

            // The name is targetFile's own name when it has one, otherwise the source name with
            // the profile's FileFormat as extension, so "a.flv" with format "mp4" becomes "a.mp4";
            // GetValidFileName then adds a counter when that path already exists.
            this.SpecifiedTargetFile = GetValidFileName(Path.Combine(outputDir, !string.IsNullOrEmpty(Path.GetFileName(targetFile)) ? Path.GetFileName(targetFile) : Path.ChangeExtension(Path.GetFileName(this.originalFile), "." + conversionProfile.FileFormat)));

            // The base OutputProfile setter stores conversionProfile and reapplies FileFormat as
            // the extension of SpecifiedTargetFile, so it must follow the assignment above; a
            // targetFile "out.avi" with format "mp4" ends as "out.mp4".
            this.OutputProfile = conversionProfile;

            // The caption shows the requested target when one was given, else the source path.
            this.Caption = !string.IsNullOrEmpty(targetFile) ? targetFile : this.OriginalFile;
            this.Type = TASK_TYPE;

            // When the source does not exist yet, OriginalFileSize keeps its default.
            if (File.Exists(fileName))
            {
                this.OriginalFileSize = new FileInfo(fileName).Length;
            }

            // Init background worker
            backgroundWorker = new BackgroundWorker();
            // Both flags are needed because DoWork calls ReportProgress and Cancel calls
            // CancelAsync, and BackgroundWorker throws on either call when its flag is off.
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Raised when conversion complete work in backgroundWorker thread
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled is checked first because reading e.Result of a cancelled run throws.
            if (e.Cancelled)
                this.Status = TaskStatus.Canceled;
            else
            {
                // DoWork reports its outcome in Result as a TaskStatus, an Exception or nothing;
                // no Result counts as success, which is what an empty array of conversion strings
                // produces, since the loop never runs.
                if (e.Result is TaskStatus)
                {
                    this.Status = (TaskStatus)e.Result;
                }
                else if (e.Result is Exception)
                {
                    // Setting LastError also adds a critical entry to the log manager in the base
                    // setter.
                    this.LastError = (Exception)e.Result;
                    this.Status = TaskStatus.EndedWithError;
                }
                else
                {
                    this.Status = TaskStatus.Ended;
                }
            }
            // Tested on the resulting Status, so both a finished conversion and a plain copy end
            // with 100 percent, ResultFile set to the target and a logged user-operation entry.
            if (this.Status == TaskStatus.Ended)
            {
                this.PercentOfCompletion = 100;
                this.ResultFile = this.SpecifiedTargetFile;
                VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                {
                    Type = VD.Core.ErrorManagement.LogItemType.UserOperation,
                    Description = string.Format(WPFLocalization.LocExtension.GetString("ConversionCompletedEvent"), this.SpecifiedTargetFile),
                    Occured = DateTime.Now
                });
            }
            // Runs for every outcome; after a successful move the temporary path was already
            // excluded, so only files still registered under GarbageID are handed to the garbage
            // manager.
            CollectGarbage();
        }

        /// <summary>
        /// raised when conversion complete work in backgroundWorker thread and reports the percent of completion
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every report switches the status to Converting, including the zero-percent report
            // sent when the duration line is found.
            this.PercentOfCompletion = e.ProgressPercentage;
            this.Status = TaskStatus.Converting;
        }

        /// <summary>
        /// Raised when conversion work started in backgroundWorker thread
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A null argument means the profile produced no conversion strings and selects the
            // plain copy branch at the end.
            string[] conversionStrings = e.Argument as string[];
            if (!File.Exists(OriginalFile))
            {
                e.Result = new TelmeLinException(string.Format(WPFLocalization.LocExtension.GetString("FileNotFound"), OriginalFile));
                return;
            }
            if (conversionStrings != null)
            {
                try
                {
                    // ffmpeg writes to a GUID-named file beside the target, so a partial output
                    // never takes the target name; all commands in the array share this one
                    // temporary path.
                    String tempTarget = Path.Combine(Path.GetDirectoryName(SpecifiedTargetFile), Guid.NewGuid().ToString() + Path.GetExtension(SpecifiedTargetFile));
                    string currentDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

                    string ffmpegPath = Path.Combine(currentDir, ffmpeg);
                    // Accumulates stderr from every command and is attached to FFMpegException on
                    // failure.
                    StringBuilder log = new StringBuilder();
                    foreach (string conversionString in conversionStrings)
                    {
                        // Each command is a format string with {0} for the source and {1} for the
                        // temporary output.
                        string curConversionString = string.Format(conversionString, OriginalFile, tempTarget);

                        // The text TextUtil.JustAfter returns between the movie filter opening and
                        // "' [logo" is treated as a file in the application directory and
                        // registered for collection together with the temporary output.
                        string movie = TextUtil.JustAfter(conversionString, "-vf \"movie='", "' [logo");
                        GarbageFileManager.Instance.AddFile(Path.Combine(currentDir, movie), GarbageID);
                        GarbageFileManager.Instance.AddFile(tempTarget, GarbageID);

                        this.Status = TaskStatus.Prepared;

                        // When ffmpeg is absent this command's Result becomes an error, but the
                        // loop still moves on to the next command.
                        if (File.Exists(ffmpegPath))
                        {
                            ProcessStartInfo processSetting = new ProcessStartInfo(ffmpegPath, curConversionString);
                            // Shell execution is turned off because stream redirection requires
                            // it; stderr is redirected because the duration and progress lines are
                            // read from it.
                            processSetting.UseShellExecute = false;
                            processSetting.CreateNoWindow = true;
                            processSetting.WorkingDirectory = currentDir;
                            processSetting.RedirectStandardError = true;
                            processSetting.RedirectStandardOutput = true;
                            conversionProcess = new Process();
                            conversionProcess.StartInfo = processSetting;

                            if (!backgroundWorker.CancellationPending)
                            {
                                this.Status = TaskStatus.Converting;
                                try
                                {
                                    int duration = 0;
                                    conversionProcess.Start();
                                    StreamReader stdErr = conversionProcess.StandardError;
                                    // Lines are read until stderr reaches its end, which happens
                                    // when ffmpeg closes it on exit.
                                    do
                                    {
                                        string data = stdErr.ReadLine();
                                        log.AppendLine(data);

                                        // The duration is kept in whole seconds, so "00:01:30.50"
                                        // gives 90; a zero-percent report carries it as user
                                        // state.
                                        if (data.Contains("Duration: "))
                                        {
                                            TimeSpan durationTS;
                                            if (TimeSpan.TryParse(TextUtil.JustAfter(data, "Duration: ", ","), out durationTS))
                                            {
                                                duration = (int)durationTS.TotalSeconds;
                                                backgroundWorker.ReportProgress(0, duration);
                                            }
                                        }
                                        else if (data.Contains("frame=") && data.Contains("fps=") && data.Contains("time="))
                                        {
                                            int time;
                                            // The text after "time=" up to the first dot must
                                            // parse as an integer; with time=45.20 and a 90 second
                                            // duration the report is 45 * 100 / 90 = 50. A time
                                            // past the duration is clamped to 100, an unknown
                                            // duration gives 0, and a time that does not parse
                                            // sends no report.
                                            if (int.TryParse(TextUtil.JustAfter(data, "time=", "."), out time))
                                            {
                                                backgroundWorker.ReportProgress(duration <= 0 ? 0 : time > duration ? 100 : time * 100 / duration, duration);
                                            }
                                        }

                                        // Cancellation is checked after every stderr line; kill
                                        // and close each have their own try, so an encoder that
                                        // already exited does not stop the cleanup.
                                        if (backgroundWorker.CancellationPending)
                                        {
                                            try
                                            {
                                                conversionProcess.Kill();
                                            }
                                            catch
                                            {
                                            }

                                            try
                                            {
                                                conversionProcess.Close();
                                                conversionProcess.Dispose();
                                            }
                                            catch
                                            {
                                            }

                                            // e.Cancel makes RunWorkerCompleted report Canceled
                                            // and also skips WaitForExit and the success path
                                            // below.
                                            e.Cancel = true;
                                            e.Result = Task.TaskStatus.Canceled;
                                        }
                                    } while (!stdErr.EndOfStream);

                                    if (!e.Cancel)
                                    {
                                        conversionProcess.WaitForExit();
                                        // A nonzero exit code yields an FFMpegException carrying
                                        // the collected log and the exact arguments of the failing
                                        // command.
                                        if (conversionProcess.ExitCode != 0)
                                        {
                                            e.Result = new FFMpegException(WPFLocalization.LocExtension.GetString("ConversionErrorOccured"))
                                            {
                                                FFmpegLog = log.ToString(),
                                                ConversionParameters = curConversionString
                                            };
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Any file now at the target path is replaced,
                                                // because the name was free at construction but may
                                                // have been taken since.
                                                if (File.Exists(this.SpecifiedTargetFile))
                                                    File.Delete(this.SpecifiedTargetFile);
                                                File.Move(tempTarget, this.SpecifiedTargetFile);
                                                // Removed from the garbage list because the
                                                // temporary path has now been moved onto the target.
                                                GarbageFileManager.Instance.ExcludeFile(tempTarget, GarbageID);
                                                // With several commands, each later command
                                                // overwrites Result, so only the outcome of the last
                                                // one reaches RunWorkerCompleted.
                                                e.Result = TaskStatus.Ended;
                                            }
                                            catch (Exception ex)
                                            {
                                                e.Result = ex;
                                            }
                                        }
                                        conversionProcess.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Kill, close and dispose each have their own try, so one
                                    // failing, such as killing a process that never started, does
                                    // not skip the others.
                                    try
                                    {
                                        conversionProcess.Kill();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        conversionProcess.Close();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        conversionProcess.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                    // The caught exception is kept as the inner exception beside
                                    // the log and arguments.
                                    e.Result = new FFMpegException(WPFLocalization.LocExtension.GetString("ConversionErrorOccured"), ex)
                                    {
                                        FFmpegLog = log.ToString(),
                                        ConversionParameters = curConversionString
                                    };
                                }
                            }
                            else
                            {
                                e.Cancel = true;
                                e.Result = Task.TaskStatus.Canceled;
                            }
                        }
                        else
                        {
                            // A missing ffmpeg reports the same localized message as a failed
                            // conversion.
                            e.Result = new TelmeLinException(WPFLocalization.LocExtension.GetString("ConversionErrorOccured"));
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-process block, such as errors building the
                    // temporary path, and logs them at debug level.
                    e.Result = ex;
                    ConversionTask.logger.DebugException("Unable to convert file", ex);
                }
            }
            else
            {
                try
                {
                    // Without conversion strings the source is copied to the target, overwriting
                    // any file already there.
                    System.IO.File.Copy(OriginalFile, this.SpecifiedTargetFile, true);
                    e.Result = Task.TaskStatus.Ended;
                }
                catch (Exception ex)
                {
                    e.Result = ex;
                }
            }
        }

        /// <summary>
        /// The progress of task in text form (Downloading and converting)
        /// </summary>
        public override string Progress
        {
            get
            {
                // Conversion offers no text progress, so GetStatusString returns an empty string
                // for statuses it maps to Progress.
                return string.Empty;
            }
        }

        /// <summary>
        /// Makes conversion of flv flv file to target format described in <see cref="VideoConversionProfile"/> profile
        /// </summary>
        public override void Invoke()
        {
            // Uses the conversionProfile field that the OutputProfile setter filled; the strings
            // are fetched and logged even when the task is already working and nothing starts.
            var conversionStrings = ConversionProfileManager.GetConversionString(conversionProfile);
            logger.Trace(String.Format("Convert filename={0} ConversionStringCount={1}", originalFile, conversionStrings != null ? conversionStrings.Length.ToString() : "null"));

            this.LastInvokeTime = DateTime.Now;
            // IsWorking prevents a second RunWorkerAsync on a busy worker, which would throw;
            // Preparing is set first, so IsWorking is true before the worker begins.
            if (!IsWorking)
            {
                // Start a background conversion
                this.Status = TaskStatus.Preparing;
                backgroundWorker.RunWorkerAsync(conversionStrings);
            }
        }

        /// <summary>
        /// Appends _0, _1 and so on before the extension until a path is free: when "C:\v\a.mp4"
        /// and "C:\v\a_0.mp4" exist the result is "C:\v\a_1.mp4". Each candidate is built from the
        /// original name, so suffixes do not stack.
        /// </summary>
        private static string GetValidFileName( string fullFileName)
        {
            logger.Trace("GetValidFileName");
            String result = fullFileName;
            int index = 0;
            while (File.Exists(result))
            {
                String ext = Path.GetExtension(fullFileName);
                result = String.Format("{0}_{1}{2}", fullFileName.Substring(0, fullFileName.Length - ext.Length), index, ext);
                index++;
            }
            return result;
        }

        /// <summary>
        /// Cancels conversion
        /// </summary>
        public override void Cancel()
        {
            logger.Trace("Cancel");
            // Only a working task is cancelled; the worker stops at its next CancellationPending
            // check, and Canceling lasts until RunWorkerCompleted sets Canceled.
            if (IsWorking)
            {
                backgroundWorker.CancelAsync();
                this.Status = TaskStatus.Canceling;
            }
        }

        public override bool CanDownload
        {
            // A conversion task reports that it cannot download.
            get { return false; }
        }

        private void CollectGarbage()
        {
            // Skips collection when no identity is set.
            if (!String.IsNullOrEmpty(GarbageID))
            {
                GarbageFileManager.Instance.CollectMyGarbage(GarbageID);
            }
        }

        public override void Dispose()
        {
            logger.Trace("Dispose");
            // Temporary files are collected first. Killing an encoder that has exited or was
            // disposed throws, and the error is ignored; only a killed encoder cancels the task.
            CollectGarbage();
            // A task whose worker never created a process keeps its status here.
            if (this.conversionProcess != null)
            {
                try
                {
                    conversionProcess.Kill();
                    conversionProcess.Dispose();
                    this.Status = Task.TaskStatus.Canceled;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Conversion has no pause: every call throws with the localized NonPausableTask message,
        /// matching the base CanBePaused of false.
        /// </summary>
        public override void Pause()
        {
            logger.Trace("Pause");
            throw new TelmeLinException(WPFLocalization.LocExtension.GetString("NonPausableTask"));
        }

        /// <summary>
        /// The finalizer runs Dispose on the finalizer thread, so garbage collection and killing
        /// the encoder also happen for tasks never disposed explicitly.
        /// </summary>
        ~ConversionTask()
        {
            Dispose();
        }
    }
}
