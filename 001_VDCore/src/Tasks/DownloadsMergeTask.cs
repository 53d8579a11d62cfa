/*
 * Waits for a group of download tasks to finish, then joins their files into one video with the
 * external ffmpeg.exe. For each downloaded file, ffmpeg writes a raw PCM audio stream and a
 * YUV4MPEG video stream next to a temporary copy of the file. The audio parts are joined byte for
 * byte, and the video parts are joined with the header of every part after the first stripped off.
 * One more ffmpeg run then encodes the two joined streams into SpecifiedTargetFile. The task's
 * Status follows the group's status through SyncTaskStatus until Invoke runs, and progress is
 * currentOperation divided by operationsAmount. Cancel only sets a flag that is checked between
 * steps, and every temporary file is deleted in Invoke's finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using WPFLocalization;
using System.Diagnostics;
using VD.Core.VideoConversion;
using Application=System.Windows.Forms.Application;

namespace VD.Core.Tasks
{
    public class DownloadsMergeTask : Task
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Slots are {0} input and {1} output. -vn drops video, -map 0.1 selects stream index 1 of
        /// input 0, and the output is headerless 16-bit little-endian stereo at 44100 Hz, so parts
        /// can later be appended as plain bytes.
        /// </summary>
        private static string COMMAND_GET_AUDIO = "-y -i \"{0}\" -vn -map 0.1 -ac 2 -ar 44100 -f s16le \"{1}\"";
        /// <summary>
        /// {1} is empty for the first part and a SIZE option for later parts, so all parts share
        /// one frame size. The yuv4mpegpipe output starts with a text header line followed by
        /// frames marked FRAME, and MergeVStreams and GetVideoStreamInfo rely on that layout.
        /// </summary>
        private static string COMMAND_GET_VIDEO = "-y -i \"{0}\" -an -r 30 -f yuv4mpegpipe {1} \"{2}\"";
        /// <summary>
        /// For example, a width of 640 and a height of 480 give "-s 640x480".
        /// </summary>
        private static string SIZE = "-s {0}x{1}";
        /// <summary>
        /// Slot {1} is replaced before formatting to inject profile options or the -qmax setting.
        /// </summary>
        private static string COMMAND_GET_RESULT = "-y -f u16le -acodec pcm_s16le -ac 2 -ar 44100 -i \"{0}\" -r 30 -f yuv4mpegpipe -i \"{2}\" \"{1}\"";
        /// <summary>
        /// Appended to the temporary copy's path, so each part's streams sit beside that copy, e.g.
        /// "x.tmp.v" and "x.tmp.a".
        /// </summary>
        private static string FILE_EXTENSION_VIDEOSTREAM = ".v";
        private static string FILE_EXTENSION_AUDIOSTREAM = ".a";
        private const string ffmpeg = "ffmpeg.exe";
        /// <summary>
        /// Buffer size for every read in this class: stream copying, header parsing and the FRAME
        /// search.
        /// </summary>
        private const int SMALL_BUFFER_SIZE = 8192;
        private const int BIG_BUFFER_SIZE = 131072;
        /// <summary>
        /// Expected step count, 3 per dependent task plus 1 for the final encode; it is the
        /// denominator of PercentOfCompletion.
        /// </summary>
        private int operationsAmount;
        /// <summary>
        /// Steps done so far. GetAVStreams adds one per task, each merge adds one per part, and
        /// GetResult adds one, which together give the 3n+1 in operationsAmount.
        /// </summary>
        private int currentOperation;
        /// <summary>
        /// Holds the running ffmpeg process while ConvertFile waits on it; it is set back to null
        /// when the process ends or fails to start.
        /// </summary>
        private Process conversionProcess;
        /// <summary>
        /// Set by Cancel and read before each stage and each part, so work stops at the next check
        /// rather than in the middle of an ffmpeg run.
        /// </summary>
        private bool canceled;

        /// <summary>
        /// Win32 call that writes the short (8.3) form of path into shortPath, up to
        /// shortPathLength characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);

        /// <summary>
        /// Frame dimensions read from the first video part. The default value (0 by 0) means no
        /// part has been measured yet.
        /// </summary>
        private struct Size
        {
            public Size(int width, int height)
            {
                Width = width;
                Height = height;
            }
            public int Width, Height;
        }

        /// <summary>
        /// Adds every given task to dependsOnList and subscribes to its status changes. With 3
        /// tasks, operationsAmount becomes 3*3+1 = 10.
        /// </summary>
        public DownloadsMergeTask(System.Collections.Generic.IList<Task> tasks, string localFile, VideoConversionProfile conversionProfile)
        {
            logger.Trace("DownloadsMergeTask");
            foreach (var task in tasks)
            {
                dependsOnList.Add(task);
                task.TaskStatusChanged += task_TaskStatusChanged;
            }
            // Subscribed after the initial adds, so only later list changes recount the steps.
            dependsOnList.CollectionChanged += dependsOnList_CollectionChanged;

            //convertation from audio to 44100 Hz + convertation from video to 30 fps + merge in avi
            //so, for each file there is - 3 operations, + merging
            operationsAmount = dependsOnList.Count * 3 + 1;

            Caption = dependsOnList.GroupCaption;
            SpecifiedTargetFile = localFile;
            OutputProfile = conversionProfile;
        }


        /// <summary>
        /// Keeps the step count in line with the list, e.g. adding a fourth task to three raises
        /// operationsAmount from 10 to 13, then recomputes Status.
        /// </summary>
        private void dependsOnList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            logger.Trace("dependsOnList_CollectionChanged");
            operationsAmount = dependsOnList.Count * 3 + 1;
            SyncTaskStatus();
        }

        private void task_TaskStatusChanged(object sender, EventArgs e)
        {
            logger.Trace("task_TaskStatusChanged");
            SyncTaskStatus();
        }

        /// <summary>
        /// Copies the group status onto this task, except Ended and Converting, which become
        /// NeedToPrepare. A finished group therefore shows the merge as waiting to run rather than
        /// as done.
        /// </summary>
        private void SyncTaskStatus()
        {
            logger.Trace("SyncTaskStatus");
            TaskStatus status = DependsOn.Status;
            if (status == TaskStatus.Ended || status == TaskStatus.Converting)
            {
                Status = TaskStatus.NeedToPrepare;
                return;
            }
            Status = status;
        }

        /// <summary>
        /// Returns the localized "need to prepare" text whatever the current state is.
        /// </summary>
        public override string Progress
        {
            get
            {
                logger.Trace("Progress Get");
                return LocExtension.GetString("VideoItemStatusNeedToPrepare");
            }
        }

        /// <summary>
        /// Sets Status and recomputes progress. For example, 4 of 10 steps gives 40. Ended forces
        /// 100 whatever the counters say.
        /// </summary>
        private void UpdateProcessState(TaskStatus status)
        {
            logger.Trace(string.Format("UpdateProcessState", status));
            Status = status;
            if (status != TaskStatus.Ended)
            {
                PercentOfCompletion = (1.0 * currentOperation / operationsAmount) * 100;
            }
            else
            {
                PercentOfCompletion = 100;
            }
        }

        /// <summary>
        /// Does real work only when the group has Ended: it extracts streams, merges video, merges
        /// audio, then encodes. Any exception is stored in LastError and ends the task with
        /// EndedWithError, and the finally block deletes the copies, per-part streams and joined
        /// streams in every case.
        /// </summary>
        public override void Invoke()
        {
            logger.Trace("Invoke");
            UpdateProcessState(TaskStatus.Preparing);

            Caption = dependsOnList.GroupCaption;

            var tempFiles = new System.Collections.Generic.List<string>();
            try
            {
                LastInvokeTime = DateTime.Now;
                // If the group is not finished, Status stays Preparing (set above) unless it was
                // Pausing.
                if (DependsOn.Status == TaskStatus.Ended)
                {
                    UpdateProcessState(TaskStatus.Prepared);
                    System.Collections.Generic.IList<string> audioStreamFiles = null;
                    System.Collections.Generic.IList<string> videoStreamFiles = null;
                    if (!canceled)
                    {
                        // The returned list holds the temporary copies, and the out lists hold the
                        // extracted streams; all of them go into tempFiles so the finally block
                        // removes them.
                        Utils.Add(tempFiles, GetAVStreams(out audioStreamFiles, out videoStreamFiles));
                        Utils.Add(tempFiles, audioStreamFiles);
                        Utils.Add(tempFiles, videoStreamFiles);
                    }
                    string resVideo = null;
                    string resAudio = null;

                    if (!canceled)
                    {
                        resVideo = MergeVStreams(videoStreamFiles);
                        tempFiles.Add(resVideo);
                    }
                    if (!canceled)
                    {
                        resAudio = MergeAStreams(audioStreamFiles);
                        tempFiles.Add(resAudio);
                    }
                    if (!canceled)
                    {
                        GetResult(resVideo, resAudio);
                        // ResultFile is set only after every encode command has returned without
                        // throwing.
                        ResultFile = SpecifiedTargetFile;
                    }
                    // Runs even after a cancel, which marks the merge Canceled.
                    UpdateSize();
                    // Reached even when some steps were skipped; cancel yields Canceled, otherwise
                    // Ended at 100 percent.
                    UpdateProcessState(canceled ? TaskStatus.Canceled : TaskStatus.Ended);
                }
                // A pause request seen during the run is turned into Paused once the run stops.
                if (Status == TaskStatus.Pausing)
                {
                    Status = TaskStatus.Paused;
                }
            }
            catch (Exception exc)
            {
                // Reached for a missing part file (FileNotFoundException), an ffmpeg failure from
                // ConvertFile, or an unreadable video header.
                LastError = exc;
                UpdateProcessState(TaskStatus.EndedWithError);
            }
            finally
            {
                DeleteTempFiles(tempFiles);
            }
        }

        /// <summary>
        /// Обновляем размер исходного файла (для удобства сравнения с размером полученного файла)
        /// </summary>
        private void UpdateSize()
        {
            logger.Trace("UpdateSize");
            // Reads the length of SpecifiedTargetFile; a missing file leaves OriginalFileSize as
            // it was, and read errors are only traced.
            if (!string.IsNullOrEmpty(SpecifiedTargetFile) && File.Exists(SpecifiedTargetFile))
            {
                try
                {
                    OriginalFileSize = new FileInfo(SpecifiedTargetFile).Length;
                }
                catch (Exception exc)
                {
                    logger.TraceException("UpdateSize", exc);
                    //do nothing
                }
            }
        }


        /// <summary>
        /// Single-file form; a failed delete is logged and ignored.
        /// </summary>
        private void DeleteTempFiles(string fileName)
        {
            logger.Trace("DeleteTempFiles");
            try
            {
                File.Delete(fileName);
            }
            catch (Exception exc)
            {
                logger.TraceException("DeleteTempFiles", exc);
                //do nothing
            }
        }

        /// <summary>
        /// Each delete is tried on its own, so one locked or null entry does not stop removal of
        /// the rest. File.Delete does not throw for a path that does not exist.
        /// </summary>
        private void DeleteTempFiles(System.Collections.Generic.IList<string> files)
        {            
            logger.Trace("DeleteTempFiles");
            foreach (string fileName in files)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception exc)
                {
                    logger.TraceException("DeleteTempFiles", exc);
                    //do nothing
                }
            }
        }

        /// <summary>
        /// Собственно, конвертим и записываем в файл.
        /// </summary>
        private void GetResult(string resVideo, string resAudio)
        {
            logger.Trace("GetResult");
            if (Status != TaskStatus.Pausing && Status != TaskStatus.Paused && !canceled)
            {
                UpdateProcessState(TaskStatus.Converting);
                string command;
                string[] conversionStrings = ConversionProfileManager.GetConversionString(conversionProfile) ?? new string[1];
                for (int i = 0; i < conversionStrings.Length; i++)
                {
                    //если конвертация в AVI, то обработку profile мы не добавляем,
                    //поэтому игнорируем возможные параметры в profile
                    if (conversionProfile.TargetDevice != VideoConversionProfile.TargetDevices.Original)
                    {
                        // Puts the text that follows the profile string's quoted {0} in place of
                        // the output slot, so the profile's options and its {1} output go after
                        // the two inputs.
                        command = COMMAND_GET_RESULT.Replace("\"{1}\"", TextUtil.JustAfter(conversionStrings[i], "\"{0}\""));
                    }
                    else
                    {
                        command = COMMAND_GET_RESULT.Replace("\"{1}\"", " -qmax 28 \"{1}\"");
                    }
                    // Argument order follows the slot numbers: {0} joined audio, {1} target file,
                    // {2} joined video.
                    ConvertFile(string.Format(command, resAudio, SpecifiedTargetFile, resVideo));
                }
                currentOperation++;
            }
        }

        /// <summary>
        /// Собираем audio-streamы в один файл.
        /// </summary>
        private string MergeAStreams(System.Collections.Generic.IList<string> audioStreamFiles)
        {
            logger.Trace("MergeAStreams");
            // GetTempFileName creates an empty file, and FileMode.Create below truncates it before
            // writing.
            var result = Path.GetTempFileName();

            using (Stream target = new FileStream(result, FileMode.Create))
            {
                foreach (string fileName in audioStreamFiles)
                {
                    if (Status != TaskStatus.Pausing && Status != TaskStatus.Paused && !canceled)
                    {
                        UpdateProcessState(TaskStatus.Converting);
                        if (File.Exists(fileName))
                        {
                            using (Stream source = new FileStream(fileName, FileMode.Open))
                            {
                                CopyStream(target, source, 0);
                            }
                        }
                        else
                        {
                            throw new FileNotFoundException();
                        }
                        currentOperation++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Собираем video-streamы в один файл.
        /// </summary>
        private string MergeVStreams(System.Collections.Generic.IList<string> videoStreamFiles)
        {
            logger.Trace("MergeVStreams");
            var result = Path.GetTempFileName();

            using (Stream target = new FileStream(result, FileMode.Create))
            {
                int partIndex = 0;

                foreach (string fileName in videoStreamFiles)
                {
                    if (Status != TaskStatus.Pausing && Status != TaskStatus.Paused && !canceled)
                    {
                        UpdateProcessState(TaskStatus.Converting);
                        if (File.Exists(fileName))
                        {
                            using (Stream source = new FileStream(fileName, FileMode.Open))
                            {
                                // partIndex counts only parts that were actually copied, so the
                                // first existing file keeps its header.
                                if (partIndex > 0)
                                {
                                    long startAfter = SearchInStream(source, "\nFRAME\n");
                                    CopyStream(target, source, startAfter + 1);
                                }
                                else
                                {
                                    CopyStream(target, source, 0);
                                }
                            }
                            partIndex++;
                        }
                        else
                        {
                            throw new FileNotFoundException();
                        }
                        currentOperation++;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Извлекаем размеры video-stream
        /// </summary>
        private Size GetVideoStreamInfo(Stream videoStream)
        {
            logger.Trace("GetVideoStreamInfo");
            var buff = new byte[SMALL_BUFFER_SIZE];
            long oldPosition = videoStream.Position;
            int read = videoStream.Read(buff, 0, SMALL_BUFFER_SIZE);
            string header = Encoding.ASCII.GetString(buff, 0, read);
            string width = TextUtil.JustAfter(header, " W", " ");
            string height = TextUtil.JustAfter(header, " H", " ");
            var result = new Size(int.Parse(width), int.Parse(height));
            videoStream.Position = oldPosition;
            return result;
        }

        /// <summary>
        /// Scans forward from the current position in 8192-byte chunks and returns the match offset
        /// relative to that start, or -1 if there is none. A match split across two chunks is not
        /// found. For example, a match at index 5 of the second chunk returns 8192 + 5 = 8197. The
        /// position is restored before returning.
        /// </summary>
        private long SearchInStream(Stream stream, string keyPhrase)
        {
            logger.Trace("SearchInStream");
            var buff = new byte[SMALL_BUFFER_SIZE];
            int read = 0;
            //assume keyPhrase will be in one buffer
            long position = -1;
            int allReaded = 0;
            long oldPosition = stream.Position;
            while (position < 0 && (read = stream.Read(buff, 0, buff.Length)) > 0)
            {
                string text = System.Text.Encoding.ASCII.GetString(buff, 0, read);
                position = text.IndexOf(keyPhrase);
                allReaded += read;
            }
            if (position >= 0)
            {
                position = position + (allReaded - read);
            }
            stream.Position = oldPosition;
            return position;
        }

        /// <summary>
        /// Seeks the source to startPos and appends everything from there to the target's current
        /// position; the target is neither rewound nor flushed here.
        /// </summary>
        private void CopyStream(Stream targetStream, Stream sourceStream, long startPos)
        {
            logger.Trace("CopyStream");
            var buff = new byte[SMALL_BUFFER_SIZE];
            sourceStream.Position = startPos;
            int read;
            while ((read = sourceStream.Read(buff, 0, buff.Length)) > 0)
            {
                targetStream.Write(buff, 0, read);
            }
        }

        /// <summary>
        /// Конвертируем исходные файлы в два файла - video-stream и audio-stream
        /// </summary>
        private System.Collections.Generic.IList<string> GetAVStreams(out System.Collections.Generic.IList<string> audioStreamFiles, out System.Collections.Generic.IList<string> videoStreamFiles)
        {
            logger.Trace("GetAVStreams");
            audioStreamFiles = new System.Collections.Generic.List<string>();
            videoStreamFiles = new System.Collections.Generic.List<string>();
            Size frameSize = default(Size);
            var tempFiles = new System.Collections.Generic.List<string>();
            foreach (Task task in dependsOnList)
            {
                if (Status != TaskStatus.Pausing && Status != TaskStatus.Paused && !canceled)
                {
                    UpdateProcessState(TaskStatus.Converting);
                    if (!string.IsNullOrEmpty(task.ResultFileSafe) && File.Exists(task.ResultFileSafe))
                    {
                        string tempFile = Path.GetTempFileName();
                        File.Copy(task.ResultFileSafe, tempFile, true);
                        tempFiles.Add(tempFile);

                        string destAudio = tempFile + FILE_EXTENSION_AUDIOSTREAM;
                        ConvertFile(string.Format(COMMAND_GET_AUDIO, tempFile, destAudio));

                        string destVideo = tempFile + FILE_EXTENSION_VIDEOSTREAM;
                        // A width of 0 means no video part has been measured yet, so this part is
                        // extracted at its own size and read back.
                        if (frameSize.Width == 0)
                        {
                            ConvertFile(string.Format(COMMAND_GET_VIDEO, tempFile, string.Empty, destVideo));
                            //в				размеры видео нужно будет использовать при последующей конвертации видео
                            using (Stream videoStream = new FileStream(destVideo, FileMode.Open))
                            {
                                frameSize = GetVideoStreamInfo(videoStream);
                            }
                        }
                        else
                        {
                            ConvertFile(string.Format(COMMAND_GET_VIDEO, tempFile, string.Format(SIZE, frameSize.Width, frameSize.Height), destVideo));
                        }
                        audioStreamFiles.Add(destAudio);
                        videoStreamFiles.Add(destVideo);
                    }
                    // One step per task, whether or not it had a file.
                    currentOperation++;
                }
            }
            return tempFiles;
        }

        /// <summary>
        /// Конвертирует файлы
        /// </summary>
        /// <param name="ffmpegParams">Параметры запуска ffmpeg.exe</param>
        private void ConvertFile(string ffmpegParams)
        {
            logger.Trace(string.Format("ConvertFile parameters={0}", ffmpegParams));
            ProcessStartInfo processInfo = new ProcessStartInfo(ffmpeg, ffmpegParams);
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            processInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            bool errorHappened = false;
            try
            {
                using (conversionProcess = Process.Start(processInfo))
                {
                    conversionProcess.WaitForExit();
                    if (conversionProcess.ExitCode != 0)
                    {
                        Status = TaskStatus.EndedWithError;
                        errorHappened = true;
                    }
                }
            }
            catch (Exception exc)
            {
                logger.DebugException(string.Format("ConvertFile parameters={0}", ffmpegParams), exc);
                throw new TelmeLinException(string.Format("Unable to convert a file - {0}", exc.Message));
            }
            finally
            {
                // Cleared whether the run succeeded or not, so the field refers only to a process
                // that is running.
                conversionProcess = null;
            }
            if (errorHappened)
            {
                throw new TelmeLinException("Unable to convert a file");
            }
        }

        ///<summary>
        /// Cancel process.
        ///</summary>
        public override void Cancel()
        {
            logger.Trace("Cancel");
            canceled = true;
        }

        /// <summary>
        /// Always false, since this task joins files that other tasks have already downloaded.
        /// </summary>
        public override bool CanDownload
        {
            get
            {
                logger.Trace("CanDownload get");
                return false;
            }
        }

        #region Implementation of ITask

        /// <summary>
        /// Sets Pausing only when CanBePaused allows it; with the override below returning false,
        /// Status is left unchanged.
        /// </summary>
        public override void Pause()
        {
            logger.Trace("Pause");
            if (CanBePaused)
            {
                Status = TaskStatus.Pausing;
            }
        }

        /// <summary>
        /// Only logs; no resources are released here.
        /// </summary>
        public override void Dispose()
        {
            logger.Trace("Dispose");
        }

        public override bool CanBePaused
        {
            get
            {
                logger.Trace("CanBePaused get");
                return false;
            }
        }

        public override bool CanBeResumed
        {
            get
            {
                logger.Trace("CanBeResumed get");
                return false;
            }
        }
        #endregion
    }
}
