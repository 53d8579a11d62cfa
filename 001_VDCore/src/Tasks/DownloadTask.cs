/*
 * Downloads the media behind a video page into a local target file, in one of three ways: ranged
 * HTTP segments handled by worker threads that all write into one temp file, an external RTMP dump
 * process, or a copy of an already cached file. Invoke calls PrepareDownload, which links a cache
 * item or refreshes resource info and picks a temp file, and then Start. Start either runs a fresh
 * or resumed download on the background mainThread or handles a cached file on the calling thread.
 * Worker threads share the segments and threads lists, guarded by locks on those lists, and one
 * FileStream, guarded by a lock around each seek and write; UpdateProcessState adds up their
 * counters into progress and status. OnEnding then caches the temp file and copies or converts it
 * to the target. Pause and Cancel stop work through CompleteTask, and GetState together with the
 * state constructor carry progress over between instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;
using VD.Core;
using VD.Core.Common;
using VD.Core.ErrorManagement;
using VD.Core.Integration;
using VD.Core.Video;
using VD.Core.Video.Impl;
using VD.Core.VideoCaching;
using VD.Core.VideoConversion;
using System.Windows.Forms;

namespace VD.Core.Tasks
{
	/// <summary>
	/// Task that is built either from a page URL for a new download or from a DownloadTaskState
	/// such as GetState produces.
	/// </summary>
	public class DownloadTask : Task, IDownloader
	{
		/// <summary>
		/// Upper bound in bytes for each read in SegmentThreadProc; when a speed limit is set and
		/// is smaller, the limit in bytes is used instead.
		/// </summary>
		private const long BUFFER_SIZE = 16384;
		private const string RTMPDUMP_FILE = "rtmpdump.exe";
		/// <summary>
		/// {0} is the stream URL and {1} the output file; DumpRTMPStream replaces [PAGELOCATION]
		/// and [PLAYERLOCATION] with the -p and -W options, or with empty strings when those
		/// locations are missing.
		/// </summary>
		private const string RTMPDUMP_CMD_TEMPLATE = "-r \"{0}\"[PAGELOCATION][PLAYERLOCATION] -o \"{1}\"";

		private const string RTMPDUMP_CMD_PAGELOCATION_TEMPLATE = " -p \"{0}\"";
		private const string RTMPDUMP_CMD_PLAYERLOCATION_TEMPLATE = " -W \"{0}\"";
		/// <summary>
		/// Matched against each stderr line of the dump process. A line such as 1024.000 kB / 12.50
		/// sec (25.0%) gives downloadedBytes 1024.000, downloadTime 12.50 and completness 25.0.
		/// </summary>
		private const string RTMPDUMP_PROGRESS_REGEX =
			"(?<downloadedBytes>[0-9]*.?[0-9]*) [a-z]* / (?<downloadTime>[0-9]*.?[0-9]*) [a-z]* \\((?<completness>[0-9]*.?[0-9]*)%\\)";

		/// <summary>
		/// Background thread that runs preparation and then RunSegments or the RTMP dump;
		/// CompleteTask aborts it and sets it to null.
		/// </summary>
		private Thread mainThread;
		/// <summary>
		/// Candidate locations for the chosen stream, built by UpdateMirrors; SegmentThreadProc
		/// removes entries under a lock on this list.
		/// </summary>
		private List<ResourceLocation> mirrors;
		private IMirrorSelector mirrorSelector;
		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		private Exception lastError;
		private IProtocolProvider defaultDownloadProvider;
		private ISegmentCalculator segmentCalculator;
		/// <summary>
		/// Shared with worker threads; UpdateProcessState, StartSegments, ResumeSegments and
		/// AddNewSegment lock it while reading or changing it.
		/// </summary>
		private List<Segment> segments;
		/// <summary>
		/// Worker threads started by StartSegment; every add, remove and clear takes a lock on the
		/// list.
		/// </summary>
		private List<Thread> threads;
        private RemoteFileInfo remoteFileInfo;
		/// <summary>
		/// Total bytes expected: preDownloadedBytes plus each segment's TotalToTransfer, as
		/// recomputed by UpdateProcessState.
		/// </summary>
		private long totalTransfer;
		/// <summary>
		/// Bytes received so far, counting preDownloadedBytes; GetState saves it as
		/// DownloadedBytes.
		/// </summary>
		private long totalTransfered;
		/// <summary>
		/// Bytes already in the temp file before this run, restored from saved state or set by
		/// Pause, so a resumed run counts them in its totals.
		/// </summary>
		private long preDownloadedBytes;
		/// <summary>
		/// Sum of segment rates in bytes per second; Progress divides it by 1024 to show kb/s, and
		/// SegmentThreadProc compares it with the speed limit.
		/// </summary>
		private long totalRate;
		/// <summary>
		/// File that segments write into: a new temp file when serving from cache, otherwise a new
		/// cache file or the file kept from an earlier run.
		/// </summary>
		private string tempFilePath;
		/// <summary>
		/// Non-null exactly when the task is served from the cache; IsFromCache tests this.
		/// </summary>
		private VideoCacheItem cacheItem;
		private string sourceFileExtension;

		/// <summary>
		/// Creates the shared lists, a MinSizeSegmentCalculator and a sequential selector; the
		/// MirrorSelector setter calls Init(this), so the selector is bound before any mirrors
		/// exist.
		/// </summary>
		protected DownloadTask()
		{
			segments = new List<Segment>();
			threads = new List<Thread>();
			segmentCalculator = new MinSizeSegmentCalculator();
			MirrorSelector = new SequentialMirrorSelector();
		}

		/// <summary>
		/// SpecifiedTargetFile is set first, so Caption is filled. SetVideoResourceInfo may cancel
		/// the task and record LastError without throwing. SetDownloadProvider must run before Type
		/// is read, since Type is the provider's class name.
		/// </summary>
		public DownloadTask(string pageURL, string localFile, int segmentsCount,
			VideoConversionProfile conversionProfile)
			: this()
		{

            logger.Trace("DownloadTask");

			SpecifiedTargetFile = localFile;
			SetVideoResourceInfo(pageURL);
			SegmentsCount = segmentsCount;
			VideoPageURL = pageURL;
			OutputProfile = conversionProfile;
			SetDownloadProvider(pageURL);
			Type = defaultDownloadProvider.GetType().Name;
		}

		

		/// <summary>
		/// Restores the saved bytes, temp file and expected size, so PrepareDownload can decide to
		/// resume and RestartDownload can compare mirror sizes with ExpectedFileSize. The provider
		/// is rebuilt from the page URL.
		/// </summary>
		public DownloadTask(DownloadTaskState taskState)
			: this()
		{
            logger.Trace("DownloadTask");
			VideoResourceInfo = taskState.VideoResourceInfo;
			SpecifiedTargetFile = taskState.SpecifiedTargetFile;
			SegmentsCount = taskState.SegmentsCount;
			VideoPageURL = taskState.VideoPageURL;
			OutputProfile = taskState.OutputProfile;
			preDownloadedBytes = taskState.DownloadedBytes;
			tempFilePath = taskState.TempFile;
			IgnoreSchedule = taskState.IgnoreSchedule;
			SetDownloadProvider(taskState.VideoPageURL);
			this.ExpectedFileSize = taskState.ExpectedFileSize;
			// Only the two final statuses are carried over; any other saved status leaves Status
			// as the base class sets it. An Ended task shows 100% and its expected size as both
			// transferred and original size.
			if (taskState.Status == TaskStatus.Ended || taskState.Status == TaskStatus.EndedWithError)
			{
				Status = taskState.Status;
                if (taskState.Status == TaskStatus.Ended)
                {
                    this.ExpectedFileSize = taskState.ExpectedFileSize;
                    totalTransfered = taskState.ExpectedFileSize;
                    OriginalFileSize = taskState.ExpectedFileSize;
                    PercentOfCompletion = 100;
                }
			}
			
			Type = defaultDownloadProvider.GetType().Name;
		}

		/// <summary>
		/// Clears counters, the temp file, the cache link and both lists so the task can run again
		/// from the start. Resource info is fetched only when missing; UpdateMirrors reads
		/// conversionProfile, so a profile must already be set.
		/// </summary>
		public void ResetState()
		{
			totalTransfer = 0;
			totalTransfered = 0;
			preDownloadedBytes = 0;
			totalRate = 0;
			tempFilePath = null;
			cacheItem = null;
			sourceFileExtension = null;

			this.segments.Clear();
			this.threads.Clear();
			if (VideoResourceInfo == null)
			{
				SetVideoResourceInfo(VideoPageURL);
			}
			UpdateMirrors();
		}

		public void ResetState(VideoConversionProfile conversionProfile)
		{
			// ResetState runs before OutputProfile is replaced, so the mirror list it builds
			// follows the previous profile.
			ResetState();
			if (String.IsNullOrEmpty(conversionProfile.FileLocation))
			{
				// Path.ChangeExtension accepts FileFormat with or without a leading dot. The other
				// branch adds the dot, since no profile's FileFormat carries one.
				SpecifiedTargetFile = Path.ChangeExtension(SpecifiedTargetFile, conversionProfile.FileFormat);
			}
			else
			{
				// Keeps the current directory and base name and swaps the extension; C:\v\clip.flv
				// with FileFormat mp4 becomes C:\v\clip.mp4.
				SpecifiedTargetFile = Path.Combine(Path.GetDirectoryName(SpecifiedTargetFile),
				                                        Path.GetFileNameWithoutExtension(SpecifiedTargetFile) + "." +
				                                        conversionProfile.FileFormat);
			}
			OutputProfile = conversionProfile;
			
		}

		/// <summary>
		/// Every assignment also sets Caption to the file name without extension, so C:\v\clip.mp4
		/// is shown as clip.
		/// </summary>
		public override string SpecifiedTargetFile
		{
			get { return base.SpecifiedTargetFile; }
			protected set
			{
				Caption = Path.GetFileNameWithoutExtension(value);
				base.SpecifiedTargetFile = value;
			}
		}

		public int SegmentsCount { get; set; }

		/// <summary>
		/// Holds the mirrors, mapped and original URLs, the title and the Timestamp that
		/// VideoResourceInfoRenew checks.
		/// </summary>
		public InitialResourceInfo VideoResourceInfo { get; set; }

		/// <summary>
		/// If the page and preferred quality are cached, the item is locked and an empty temp file
		/// is made for the copy. Otherwise resource info is refreshed if stale, and the task
		/// resumes only when bytes were saved, the temp file still exists and CanBePaused holds.
		/// Invoke has already set Preparing, and CanBePaused needs that status. In any other case a
		/// new cache file with the source extension is used.
		/// </summary>
		private void PrepareDownload()
		{

			var qualityIndex = (VideoQuality) this.conversionProfile.PreferedQuality;

			cacheItem = VideoCache.Instance.GetCacheItem(VideoPageURL, qualityIndex);

			if (IsFromCache)
			{
				LockCacheItem();
				tempFilePath = Path.GetTempFileName();
			}
			else
			{
				VideoResourceInfoRenew();

				if (preDownloadedBytes > 0 && !String.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath) && CanBePaused)
				{
					IsResumed = true;
				}
				else
				{
					IsResumed = false;
					tempFilePath = VideoCache.NewCacheFile(sourceFileExtension);
				}
			}
		}

		/// <summary>
		/// Picks the list of locations to download from. With TryOriginal and a preferred stream
		/// type, the best mirror of that type is used alone. Otherwise the best mirror that has a
		/// URL is found, and every mirror with the same quality and stream type is kept. "Best"
		/// means the highest VideoStreamQuality not above Utils.NextQualityLevel of the preferred
		/// quality; with that ceiling at 3 and mirrors at 1, 3 and 5, the mirror at 3 wins.
		/// </summary>
		private void UpdateMirrors()
		{
			var qualityIndex = (VideoQuality) this.conversionProfile.PreferedQuality;

			if (VideoResourceInfo == null)
			{
				SetVideoResourceInfo(VideoPageURL);
			}
			if (VideoResourceInfo.Mirrors != null)
			{
				ResourceLocation suitableMirror = null;
				// first try original stram for prefered quality 
				if (conversionProfile.TryOriginal)
				{
					if (conversionProfile.PreferedStreamType != null)
					{
						// Ceiling for this pass; mirrors above it are ignored, and descending
						// order puts the highest allowed quality first.
						int nextQualityIndex = Utils.NextQualityLevel(qualityIndex);
						suitableMirror = (from m in this.VideoResourceInfo.Mirrors
						                  where
						                  	m.VideoStreamQuality <= nextQualityIndex
						                  	&& m.StreamType == conversionProfile.PreferedStreamType
						                  orderby m.VideoStreamQuality descending
						                  select m).FirstOrDefault();
					}
				}
				// if no original stream found - then select transcoded one
				if (suitableMirror == null)
				{
					// Fallback pass over all stream types; mirrors with an empty URL are left out.
					suitableMirror = (from m in this.VideoResourceInfo.Mirrors
					                  where m.VideoStreamQuality <= Utils.NextQualityLevel(qualityIndex) && !String.IsNullOrEmpty(m.URL)
					                  orderby m.VideoStreamQuality descending
					                  select m).FirstOrDefault();
					if (suitableMirror != null)
					{
						// Siblings of the chosen mirror at the same quality and stream type; they
						// become the alternatives that MirrorSelector and SegmentThreadProc rotate
						// through.
						var allMirrorsForQuality = from m in this.VideoResourceInfo.Mirrors
						                           where
						                           	m.VideoStreamQuality == suitableMirror.VideoStreamQuality
						                           	&& !String.IsNullOrEmpty(m.URL)
						                           	&& m.StreamType == suitableMirror.StreamType
						                           select m;
						if (allMirrorsForQuality != null)
						{
							// Copies the query results into a list, so later removals in
							// SegmentThreadProc change this list and not the source info.
							Mirrors = new List<ResourceLocation>(allMirrorsForQuality);
						}
						else
							Mirrors = new List<ResourceLocation>();
					}
					else
						Mirrors = new List<ResourceLocation>();
				}
				else
				{
					Mirrors = new List<ResourceLocation>();
					Mirrors.Add(suitableMirror);
				}
			}
			else
			{
				Mirrors = new List<ResourceLocation>();
			}
			// For the Original target device, the target extension becomes a dot plus the enum
			// member name of the first mirror's StreamType, with its case kept; this also updates
			// Caption.
			if (this.conversionProfile.TargetDevice == VideoConversionProfile.TargetDevices.Original && Mirrors.Count > 0)
			{
				SpecifiedTargetFile = Path.ChangeExtension(SpecifiedTargetFile,
				                                           "." + Enum.GetName(typeof (VideoStreamTypes), Mirrors[0].StreamType));
			}
		}

		/// <summary>
		/// Shows the last error's message if there is one; otherwise formatted bytes and rate, for
		/// example totalRate 51200 gives 50.00 kb/s, with separators from the current culture.
		/// </summary>
		public override string Progress
		{
			get
			{
				logger.Trace("Progress get");
				if (LastError != null)
					return LastError.Message;

				return ByteFormatter.ToString(totalTransfered) + " (" + (totalRate/1024.0).ToString("N2") + " kb/s)";
			}
		}

		/// <summary>
		/// Runs under the segments lock after every read of every worker. Totals start from
		/// preDownloadedBytes. With 4000 saved bytes, segments totalling 6000 and 3000 transferred,
		/// totalTransfer is 10000, totalTransfered 7000 and the percent 70 by integer division. For
		/// cached tasks only Status changes.
		/// </summary>
		private void UpdateProcessState(TaskStatus status)
		{
			lock (segments)
			{
				totalRate = 0;
				totalTransfer = preDownloadedBytes;
				totalTransfered = preDownloadedBytes;
				if (!IsFromCache)
				{
					for (int i = 0; i < segments.Count; i++)
					{
						totalTransfer += segments[i].TotalToTransfer;
						totalRate += segments[i].Rate;
						totalTransfered += segments[i].Transfered;
					}

					if (status != TaskStatus.Ended)
					{
						// A zero total, when no segment knows its size, gives 0% rather than a
						// division by zero.
						PercentOfCompletion = totalTransfer > 0
						                      	? totalTransfered*100/totalTransfer
						                      	: 0;
					}
					else
					{
						PercentOfCompletion = 100;
					}

					OriginalFileSize = totalTransfer;
				}
				
				Status = status;
			}
		}

		/// <summary>
		/// PrepareDownload runs on the calling thread. Start then either launches mainThread or,
		/// for a cached item, copies or converts before returning.
		/// </summary>
		public override void Invoke()
		{
            logger.Trace("Invoke");
			Status = TaskStatus.Preparing;
			LastInvokeTime = DateTime.Now;
			PrepareDownload();
			Start();
        }


        /// <summary>
        /// Same as InternalCancel but also logs a user notification; SetVideoResourceInfo calls
        /// InternalCancel directly and gets no notification.
        /// </summary>
        public override void Cancel()
        {
            InternalCancel();
            LogManager.Instance.Add(new LogItem() { Type = LogItemType.Notification, Description = String.Format(WPFLocalization.LocExtension.GetString("TaskCanceledNotification"), this.SpecifiedTargetFile), Occured = DateTime.Now });
        }

        /// <summary>
        /// The paused state is read before CompleteTask changes Status. A paused task keeps its
        /// temp file and target; any other task has them deleted.
        /// </summary>
        private void InternalCancel()
        {
            logger.Trace("Cancel");
			bool isPaused = (InternalStatus == TaskStatus.Paused);
			CompleteTask(TaskStatus.Canceling, TaskStatus.Canceled);
			if (!isPaused)
				DeleteTempFile();
        }

        /// <summary>
        /// Sets the transitional status first (Canceling or Pausing), which workers and thread
        /// procs check, then the final status. Waiting states have no workers, so only mainThread
        /// is aborted. While downloading, workers are joined and then aborted. Any other state only
        /// aborts mainThread, ignoring failures. The cache item is released in all three branches.
        /// </summary>
        public void CompleteTask(TaskStatus completingTaskStatus, TaskStatus completeTaskStatus)
        {
            if (InternalStatus == TaskStatus.PendingDownload || InternalStatus == TaskStatus.Preparing || InternalStatus == TaskStatus.WaitingForReconnect)
            {
                Status = completingTaskStatus;
                if (segments != null)
                    segments.Clear();

                if (mainThread != null)
                {
                    mainThread.Abort();
                    mainThread = null;
                }
                Status = completeTaskStatus;
            }
            else if (InternalStatus == TaskStatus.Downloading)
            {
                Status = completingTaskStatus;
                // AllWorkersStopped with terminateThreads true joins each worker for up to 20 ms
                // and then aborts and removes it; the loop repeats until a pass finds every join
                // succeeded.
                do
                {
                } while (!AllWorkersStopped(20, true));

                lock (threads)
                {
                    threads.Clear();
                }
                mainThread.Abort();
                mainThread = null;
                // Without range support a restart cannot continue mid-file, so the first segment
                // goes back to offset 0.
                if (this.RemoteFileInfo != null && !this.RemoteFileInfo.AcceptRanges)
                    segments[0].StartPosition = 0;
                Status = completeTaskStatus;
            }
            else
            {
                try
                {
                    if (mainThread != null)
                    {
                        mainThread.Abort();
                        mainThread = null;
                    }
                }
                catch{}
                Status = completeTaskStatus;
            }
            ReleaseCacheItem();
        }

        /// <summary>
        /// The target is deleted only for unfinished tasks, so a completed result survives later
        /// cleanup; File.Exists returns false for a null or empty path.
        /// </summary>
        private void DeleteTempFile()
        {
            logger.Trace("DeleteTempFile");
            if (File.Exists(tempFilePath))
                DeleteFile(tempFilePath);

            if (File.Exists(SpecifiedTargetFile) && Status != TaskStatus.Ended)
                DeleteFile(SpecifiedTargetFile);
        }

        /// <summary>
        /// Errors are logged and swallowed, so cleanup never throws to its caller.
        /// </summary>
        private void DeleteFile(string fileName)
        {
            logger.Trace(string.Format("DeleteFile filename={0}", fileName));
            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                logger.TraceException("DeleteFile", ex);
            }
        }

        public override bool CanDownload
        {
            get { return true; }
        }

        /// <summary>
        /// A downloading task is paused rather than cancelled so its partial data can be kept.
        /// Pause only acts when CanBePaused holds, so an already paused task is left as it is.
        /// Other unfinished states are cancelled, which deletes their files.
        /// </summary>
        public override void Dispose()
        {
            if (InternalStatus == TaskStatus.Downloading || InternalStatus == TaskStatus.Paused)
            {
                Pause();
            }
            else if (InternalStatus != TaskStatus.Canceled && InternalStatus != TaskStatus.PendingDownload && InternalStatus != TaskStatus.Ended && InternalStatus != TaskStatus.EndedWithError)
            {
                Cancel();            
            }
            
            ReleaseCacheItem();

            logger.Trace("Dispose");
        }

        /// <summary>
        /// Pairs with LockCacheItem in PrepareDownload; it does nothing when the task is not served
        /// from the cache.
        /// </summary>
        private void ReleaseCacheItem()
        {
            if (IsFromCache)
                cacheItem.Release(this);
        }

        private void LockCacheItem()
        {
            if (IsFromCache)
                cacheItem.Lock(this);
        }

		/// <summary>
		/// Picks the path set by PrepareDownload: a fresh download, a resume on a background
		/// thread, or a synchronous copy or conversion of the cached file. In the cache branch the
		/// percent is 99 while copying and 100 after; any error sets LastError and EndedWithError.
		/// </summary>
		public void Start()
		{
            logger.Trace("Start");
			if (!IsFromCache && !IsResumed)
			{

				StartToPrepare();

			}
			else if (!IsFromCache)
			{
            
				StartPrepared();
			}
			else
			{
				try
				{
					OriginalFileSize =
						VideoCache.Instance.GetCacheItem(cacheItem.VideoPageURL, (VideoQuality) cacheItem.QualityIndex).
							LocalFileSize;
					PercentOfCompletion = 99;
					CompleteDownloadedFileOperations(cacheItem.LocalFile);
					ReleaseCacheItem();
					ResultFile = SpecifiedTargetFile;
					PercentOfCompletion = 100;
					UpdateProcessState(TaskStatus.Ended);
				}
				catch (Exception ex)
				{
					logger.DebugException("Start Task", ex);
					LastError = ex;
					UpdateProcessState(TaskStatus.EndedWithError);
				}

			}

		}

		/// <summary>
		/// A fresh start counts no saved bytes. RTMP locations need the RtmpDownload function;
		/// without it a critical log entry is written and the task is cancelled.
		/// </summary>
		private void StartToPrepare()
		{
            logger.Trace("StartToPrepare");
			preDownloadedBytes = 0;
            if (this.ResourceLocation is RtmpResourceLocation)
            {
                if (FunctionalityManagementCore.Instance.CheckAvailability(FunctionalityManagementCore.LimitedFunctions.RtmpDownload, false))
                {
                    mainThread = new Thread(StartRtmpDownloadThreadProc);
                    mainThread.Start();
                }
                else
                {
                    LogManager.Instance.Add(new LogItem() { Type = LogItemType.Critical, Description = String.Format(WPFLocalization.LocExtension.GetString("RtmpLimitedNotification"), SpecifiedTargetFile), Occured = DateTime.Now });
                    Cancel();
                }
            }
            else
            {
                mainThread = new Thread(StartDownloadThreadProc);
                mainThread.Start();
            }
        }
        /// <summary>
        /// Runs the dump on mainThread. An abort from CompleteTask is rethrown; other errors set
        /// EndedWithError, so OnEnding removes the temp file. OnEnding is skipped while Canceling.
        /// </summary>
        private void StartRtmpDownloadThreadProc()
        {
            logger.Trace("StartDownloadThreadProc");
            
            Status = TaskStatus.Preparing;
            try
            {
                lastError = null;
                DumpRTMPStream(tempFilePath, (RtmpResourceLocation)this.ResourceLocation);
            }
            catch (ThreadAbortException ae)
            {
                logger.DebugException("StartRtmpDownloadThreadProc StartSegments exception", ae);
                throw;
            }
            catch (Exception ex)
            {
                logger.DebugException("StartRtmpDownloadThreadProc StartSegments exception", ex);
                LastError = ex;
                Status = TaskStatus.EndedWithError;
            }
            if (InternalStatus != TaskStatus.Canceling)
            {
                OnEnding();
            }
        }

		/// <summary>
		/// Retry loop that fetches remote info and the first input stream. With mirrors, each
		/// attempt takes the next location from the selector; without them the task's
		/// ResourceLocation is used. Setting RemoteFileInfo also sets ExpectedFileSize.
		/// </summary>
		private void StartDownloadThreadProc()

		{
			logger.Trace("StartDownloadThreadProc");
			Status = TaskStatus.Preparing;

			int tryCounter = 0;
			Stream inputStream = null;

			while (true)
			{
				lastError = null;
				// A cancel seen between attempts leaves the task as NeedToPrepare instead of
				// starting segments.
				if (InternalStatus == TaskStatus.Canceling)
				{
					this.Status = TaskStatus.NeedToPrepare;
					return;
				}

				Status = TaskStatus.Preparing;

				tryCounter++;
				try
				{
					ResourceLocation res = Mirrors != null && Mirrors.Count>0 ? MirrorSelector.GetNextResourceLocation() : this.ResourceLocation;
					this.RemoteFileInfo = defaultDownloadProvider.GetRemoteResource(res, out inputStream);
				}
				catch (ThreadAbortException ae)
				{
					// Status is set before the thread unwinds; the runtime raises the abort again
					// at the end of this catch.
					logger.DebugException("StartDownloadThreadProc exception", ae);
					// skip error reporting
					Status = TaskStatus.NeedToPrepare;
					return;
				}
				catch (Exception ex)
				{
					logger.DebugException("StartDownloadThreadProc exception", ex);
					lastError = ex;
					// With MaxRetries 3, failures 1 and 2 wait RetryDelay seconds in
					// WaitingForReconnect and failure 3 ends the task. A value of 0 means no
					// retries here, unlike RestartFailedSegments, where 0 means no limit.
					if (tryCounter < Settings.Default.MaxRetries)
					{
                         Status = TaskStatus.WaitingForReconnect;
                         Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.RetryDelay));
					}
					else
					{
						LastError = ex;
						UpdateProcessState(TaskStatus.EndedWithError);
						return;
					}
					continue;
				}
				break;
			}
			try
			{
				lastError = null;
				
				// Blocks mainThread until every segment has stopped and OnEnding has run.
				StartSegments(inputStream);
				
			}
			catch (ThreadAbortException ae)
			{
				logger.DebugException("StartDownloadThreadProc StartSegments exception", ae);
				// skip error reporting
				throw;
			}
			catch (Exception ex)
			{
				logger.DebugException("StartDownloadThreadProc StartSegments exception", ex);
				LastError = ex;
				Status = TaskStatus.EndedWithError;
			}
        }



		/// <summary>
		/// Presizes the temp file, which truncates any earlier contents. Without range support
		/// there is one segment over the whole file; a FileSize of 1000 gives [0, 999]. Otherwise
		/// the calculator splits it into SegmentsCount parts. Segment 0 reuses the stream already
		/// opened during preparation, so that request is not repeated.
		/// </summary>
		private void StartSegments(Stream inputStream)
		{
			logger.Trace("StartSegments");
            AllocLocalFile(ExpectedFileSize);

            	CalculatedSegment[] csegments;
            if (!this.RemoteFileInfo.AcceptRanges)
            {
                csegments = new CalculatedSegment[] { new CalculatedSegment(0, this.RemoteFileInfo.FileSize-1) };
            }
            else
            {
                csegments = segmentCalculator.GetSegments(SegmentsCount, this.RemoteFileInfo);
            }

			lock (threads)
			{
				threads.Clear();
			}
			lock (segments)
			{
				segments.Clear();
			}
			for (int i = 0; i < csegments.Length; i++)
			{
				var segment = new Segment();

				if (i == 0)
					segment.InputStream = inputStream;
                
                segment.CurrentURL = this.RemoteFileInfo.FileURL;
				segment.Index = i;
				segment.InitialStartPosition = csegments[i].StartPosition;
				segment.StartPosition = csegments[i].StartPosition;
				segment.EndPosition = csegments[i].EndPosition;
				segments.Add(segment);

			}
			RunSegments();

		}

		/// <summary>
		/// Unlike StartSegments, the temp file is not reallocated, so the bytes already written
		/// stay. The calculator receives preDownloadedBytes so it can place the segments after the
		/// saved data. RestartDownload passes a null stream, so every segment opens its own.
		/// </summary>
		private void ResumeSegments(Stream inputStream)
		{
            
            CalculatedSegment[] csegments;
            if (!this.RemoteFileInfo.AcceptRanges)
            {
                csegments = new CalculatedSegment[] { new CalculatedSegment(0, this.RemoteFileInfo.FileSize) };
            }
            else
            {
                csegments = segmentCalculator.GetSegments(SegmentsCount, preDownloadedBytes, this.RemoteFileInfo);
            }
			lock (threads)
			{
				threads.Clear();
			}
			lock (segments)
			{
				segments.Clear();
			}
			for (int i = 0; i < csegments.Length; i++)
			{
				var segment = new Segment();
				if (i == 0)
					segment.InputStream = inputStream;

                segment.CurrentURL = this.RemoteFileInfo.FileURL;
				segment.Index = i;
				segment.InitialStartPosition = csegments[i].StartPosition;
				segment.StartPosition = csegments[i].StartPosition;
				segment.EndPosition = csegments[i].EndPosition;
				segments.Add(segment);

			}
			RunSegments();
		}

		/// <summary>
		/// One write stream is shared by all segments. FileMode.Open needs the temp file to exist
		/// already, as AllocLocalFile, GetTempFileName or NewCacheFile make it. The wait loop ends
		/// only when every worker has stopped and no failed segment is still waiting for a retry.
		/// The writer is closed before OnEnding copies or converts the file.
		/// </summary>
		private void RunSegments()
		{
			logger.Trace("RunSegments");
			this.Status = TaskStatus.Downloading;

			LogManager.Instance.Add(new LogItem()
			                        	{
			                        		Exception = null,
			                        		Occured = DateTime.Now,
			                        		Type = LogItemType.Debug,
			                        		Description = string.Format("Running {0} segments", segments.Count)
			                        	});

			using (FileStream writer = new FileStream(tempFilePath, FileMode.Open, FileAccess.Write))
			{
				for (int i = 0; i < segments.Count; i++)
				{
					segments[i].OutputStream = writer;
					StartSegment(segments[i]);
				}
				do
				{
				} while (!AllWorkersStopped(1000, false) || RestartFailedSegments());
			}

			// A single failed segment marks the whole task as failed, so OnEnding deletes the temp
			// file.
			for (int i = 0; i < segments.Count; i++)
			{
				if (segments[i].State == SegmentState.Error)
					Status = TaskStatus.EndedWithError;
			}
			if (InternalStatus != TaskStatus.Canceling)
			{
				OnEnding();
            }
		}

		/// <summary>
		/// Copies the list under the lock and joins outside it, so StartSegment can still add
		/// threads meanwhile. Each thread waits up to timeOut ms, so three running threads at 1000
		/// ms can block for about three seconds. Returns true when every join succeeded, including
		/// when the list is empty.
		/// </summary>
		private bool AllWorkersStopped(int timeOut, bool terminateThreads)
		{
			logger.Trace("AllWorkersStopped");

			var allJoined = true;
			Thread[] myThreads;
			lock (threads)
			{
				myThreads = threads.ToArray();
			}
			foreach (Thread t in myThreads)
			{
				var joined = t.Join(timeOut);
				
				allJoined &= joined;
				if (!terminateThreads)
				{
					if (joined)
					{
						lock (threads)
						{
							threads.Remove(t);
						}
					}
				}
				else
				{
					// In terminate mode every thread is aborted and removed, whether or not its
					// join succeeded.
					lock (threads)
					{
						t.Abort();
						threads.Remove(t);
					}
				}
			}
			return allJoined;
		}

		/// <summary>
		/// Same walk as AllWorkersStopped, but it returns how many threads finished within the
		/// timeout instead of whether all did.
		/// </summary>
		private int WorkersStopped(int timeOut, bool terminateThreads)
		{
			logger.Trace("AllWorkersStopped");

			var result = 0;
			Thread[] myThreads;
			lock (threads)
			{
				myThreads = threads.ToArray();
			}
			foreach (Thread t in myThreads)
			{
				var joined = t.Join(timeOut);
				
				if (joined)
					result++;
				if (!terminateThreads)
				{
					if (joined)
					{
						lock (threads)
						{
							threads.Remove(t);
						}
					}
				}
				else
				{
					lock (threads)
					{
						t.Abort();
						threads.Remove(t);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Restarts failed segments once RetryDelay has passed since their last error; a MaxRetries
		/// of 0 means no limit. Returns true while any segment is still eligible, which keeps
		/// RunSegments looping. Before returning it sleeps for the longest remaining delay: with
		/// RetryDelay 5 and an error 2 s ago, it sleeps 3000 ms.
		/// </summary>
		private bool RestartFailedSegments()
		{
			logger.Trace("RestartFailedSegments");

			bool needRestart = false;
			double maxWaitTime = 0;
			lastError = null;
			for (int i = 0; i < segments.Count; i++)
			{
				// Segments whose LastErrorDateTime was never set are not restarted.
				if (segments[i].State == SegmentState.Error && segments[i].LastErrorDateTime != DateTime.MinValue)
				{
					if (Settings.Default.MaxRetries == 0 || segments[i].CurrentTry < Settings.Default.MaxRetries)
					{
						needRestart = true;
						TimeSpan diff = DateTime.Now - segments[i].LastErrorDateTime;

						if (diff.TotalSeconds >= Settings.Default.RetryDelay)
						{
							segments[i].CurrentTry++;
							LogManager.Instance.Add(new LogItem()
							                        	{
							                        		Exception = null,
							                        		Occured = DateTime.Now,
							                        		Type = LogItemType.Debug,
							                        		Description = string.Format("Restarting segment #{0}", i)
							                        	});
							// The segment keeps its StartPosition, so the new thread continues
							// where the failed one stopped.
							StartSegment(segments[i]);
						}
						else
						{
							maxWaitTime = Math.Max(maxWaitTime,
							                       (Settings.Default.RetryDelay*1000) - diff.TotalMilliseconds);
						}
					}
				}
			}
			Thread.Sleep((int) maxWaitTime);
			return needRestart;
		}

		/// <summary>
		/// Starts the thread before adding it to the list; AllWorkersStopped only waits on threads
		/// that are already in the list.
		/// </summary>
		private void StartSegment(Segment newSegment)
		{
            logger.Trace("StartSegment");
			Thread trd = new Thread(SegmentThreadProc);
			trd.Start(newSegment);
			lock (threads)
			{
				threads.Add(trd);
			}
		}

		/// <summary>
		/// Runs one segment: opens a ranged stream if it has none, reads in chunks, and writes each
		/// chunk at the segment's current offset in the shared file. Errors are stored on the
		/// segment, not thrown, so RunSegments and RestartFailedSegments can act on them.
		/// </summary>
		private void SegmentThreadProc(object objSegment)
		{
            logger.Trace("SegmentThreadProc");
			Segment segment = (Segment) objSegment;
			segment.LastError = null;

			try
			{
				// A segment with a known end and nothing missing is marked Finished at once, so a
				// restart after completion does no work.
				if (segment.EndPosition > 0 && segment.MissingTransfer <= 0)
				{
					segment.State = SegmentState.Finished;
					return;
				}

				segment.State = SegmentState.Connecting;

				if (segment.InputStream == null)
				{
					var res = new ResourceLocation(segment.CurrentURL);

					IProtocolProvider provider = res.BindProtocolProviderInstance(this);

					// Checks a mirror by requesting it and comparing its file size and range
					// support with the task's remote info. A mismatching mirror is removed and the
					// next one is tried, until one matches or the selector returns the task's own
					// ResourceLocation.
					while (res != this.ResourceLocation)
					{
						Stream tempInputStream;
						RemoteFileInfo remNfo = provider.GetRemoteResource(res, out tempInputStream);
						if (tempInputStream != null)
							tempInputStream.Dispose();
						if (remNfo.FileSize == this.RemoteFileInfo.FileSize && remNfo.AcceptRanges == this.RemoteFileInfo.AcceptRanges)
							break;
						lock (mirrors)
						{
							mirrors.Remove(res);
						}
						res = MirrorSelector.GetNextResourceLocation();
						provider = res.BindProtocolProviderInstance(this);
					}

					// Opens the stream only for this segment's byte range.
					segment.InputStream = provider.CreateStream(res, segment.StartPosition, segment.EndPosition);
				}
				
				using (Stream input = segment.InputStream)
				{

					LogManager.Instance.Add(new LogItem()
					                        	{
					                        		Exception = null,
					                        		Occured = DateTime.Now,
					                        		Type = LogItemType.Debug,
					                        		Description =
					                        			string.Format("Started download segment #{0}: [{1}] - [{2}]", segment.Index,
					                        			              segment.InitialStartPosition, segment.EndPosition)
					                        	});
					segment.State = SegmentState.Downloading;
					segment.CurrentTry = 0;
					var waitTime = 0d;
					int actualRead;

					do{

						
						// The setting is in kB/s; a limit of 8 gives 8192 bytes, which also
						// becomes the buffer size in place of 16384.
						var downloadSpeedLimit = ApplicationSettings.Instance.MaxDownloadSpeedLimit*1024; //in kBytes
						var actualBufferSize = downloadSpeedLimit > 0
						? Math.Min(BUFFER_SIZE, downloadSpeedLimit)
						: BUFFER_SIZE;

						byte[] buffer = new byte[actualBufferSize];

						actualRead = segment.InputStream.Read(buffer, 0, buffer.Length);

						// Trims the last read so a segment never writes past its range: 1000
						// missing bytes and a 16384-byte read write only 1000. An EndPosition of 0
						// or less counts as unknown, and the segment reads until the stream ends.
						if (segment.EndPosition > 0 && segment.MissingTransfer - actualRead < 0)
						{
							actualRead = (int) segment.MissingTransfer;
						}
						if (actualRead > 0)
						{
							// Seek and write must happen together under the lock, because every
							// segment moves the same FileStream's position.
							lock (segment.OutputStream)
							{
								segment.OutputStream.Seek(segment.StartPosition, SeekOrigin.Begin);
								segment.OutputStream.Write(buffer, 0, actualRead);
							}
							segment.IncreaseStartPosition(actualRead);

						}

						// Only Canceling stops the read loop here; during a pause the workers are
						// stopped by CompleteTask aborting them.
						if (InternalStatus == TaskStatus.Canceling)
						{
							segment.State = SegmentState.Canceled;
							break;
						}

						UpdateProcessState(TaskStatus.Downloading);

						// limiting speed
						if (downloadSpeedLimit > 0 && totalRate > downloadSpeedLimit)
						{
							// Each read adds to waitTime the share of the excess this segment
							// could remove. With a limit of 100000, totalRate 150000 and a segment
							// rate of 60000, the excess is 50000, so about 833 ms is added. If the
							// excess is not below the segment's rate, 500 ms is added.
							var deltaRate = totalRate - downloadSpeedLimit;
							
							if (deltaRate > 0)
							{
								double waitDelta;
								if (deltaRate < segment.Rate)
								{
									waitDelta = ((double)deltaRate/segment.Rate)*1000;
								}
								else
								{
									waitDelta = 500;
								}
								// Growth stops once waitTime reaches 10000 ms, though the last
								// step can go past it: 9900 plus 833 gives 10733 ms per read.
								if (waitTime < 10000)
									waitTime += waitDelta;
							}
							else
							{
								waitTime = 0;
							}
							if (waitTime > 0)
							{
								Thread.Sleep(TimeSpan.FromMilliseconds(waitTime));
							}
						}					
					} while (actualRead > 0);
				}
			}
			catch (IOException ex)
			{
				logger.TraceException("SegmentThreadProc exception", ex);
				segment.State = SegmentState.Error;
				segment.LastError = ex;
			}
			catch (Exception ex)
			{
				logger.DebugException("SegmentThreadProc exception", ex);
				segment.State = SegmentState.Error;
				segment.LastError = ex;
				LogManager.Instance.Add(new LogItem()
				                       	{
				                       		Exception = null,
				                       		Occured = DateTime.Now,
				                       		Type = LogItemType.Debug,
				                       		Description =
				                       			string.Format("Segment #{0} exception: {1}", segment.Index,
				                       			              segment.LastError.Message)
				                       	});
			}
			finally
			{
				// Clearing the stream makes a restarted segment open a new ranged request.
				segment.InputStream = null;
				// A stream that ends early without an exception still counts as an error, so
				// RestartFailedSegments retries the missing range.
				if (segment.State != SegmentState.Error && segment.MissingTransfer > 0)
				{
					var exception = new Exception("0 bytes received");
					logger.DebugException("SegmentThreadProc exception", exception);
					segment.State = SegmentState.Error;
					segment.LastError = exception;
				}
			}
			LogManager.Instance.Add(new LogItem()
			                       	{
			                       		Exception = null,
			                       		Occured = DateTime.Now,
			                       		Type = LogItemType.Debug,
			                       		Description =
			                       			string.Format("Segment #{0} completed: [{1}/{2}]", segment.Index, segment.Transfered,
			                       			              segment.TotalToTransfer)
			                       	});
      
		}

		/// <summary>
		/// Splits the first downloading segment that has more time left than
		/// MinSegmentLeftToStartNewSegment and whose half of MissingTransfer is at least
		/// MinSegmentSize. Only one split happens per call.
		/// </summary>
		private void AddNewSegment()
		{
            logger.Trace("AddNewSegment");
			lock (segments)
			{
				for (int i = 0; i < segments.Count; i++)
				{
					Segment s = segments[i];
					if (s.State == SegmentState.Downloading)
					{
						if (s.Left.TotalSeconds > Settings.Default.MinSegmentLeftToStartNewSegment &&
						    s.MissingTransfer/2 >= Settings.Default.MinSegmentSize)
						{
							// With StartPosition 1000, EndPosition 9000 and MissingTransfer 8000,
							// half is 4000. The new segment starts at 5000 and ends at 9000, and
							// the old one now ends at 5000. Both write through the same stream.
							var remainingTransfer = s.MissingTransfer/2;
							var newSegment = new Segment();
							newSegment.Index = segments.Count;
							newSegment.StartPosition = s.StartPosition + remainingTransfer;
							newSegment.InitialStartPosition = newSegment.StartPosition;
							newSegment.EndPosition = s.EndPosition;
							newSegment.OutputStream = s.OutputStream;
							s.EndPosition = s.EndPosition - remainingTransfer;
							segments.Add(newSegment);
							StartSegment(newSegment);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs the resume path on mainThread, like StartToPrepare does for fresh downloads.
		/// </summary>
		private void StartPrepared()
		{
			logger.Trace("StartPrepared");

			mainThread = new Thread(RestartDownload);
			mainThread.Start();
		}

		/// <summary>
		/// Resume path: finds a location whose file size still equals the saved ExpectedFileSize,
		/// then continues from the saved bytes. Retries follow the same MaxRetries and RetryDelay
		/// rules as StartDownloadThreadProc. The finally sets Prepared unless the task ended with
		/// an error.
		/// </summary>
		private void RestartDownload()
		{
			logger.Trace("RestartDownload");
			int tryCounter = 0;
			Stream inputStream = null;
            RemoteFileInfo remNfo = null;
            
            try
			{

				while (true)
				{
                    lastError = null;
					Status = TaskStatus.Preparing;

					tryCounter++;
					try
					{
						if (Mirrors != null && Mirrors.Count > 0)
						{
                            // Tries up to Mirrors.Count locations and stops at the first whose
                            // size matches. With an expected size of 5000000, a mirror reporting
                            // 4900000 is skipped and one reporting 5000000 ends the loop. Each
                            // earlier stream is closed before the next request.
                            for (int i = 0; i < Mirrors.Count && (remNfo == null || (remNfo != null && remNfo.FileSize != ExpectedFileSize)); i++)
                            {
                                if (inputStream != null)
                                    inputStream.Dispose();
                                remNfo = defaultDownloadProvider.GetRemoteResource(this.MirrorSelector.GetNextResourceLocation(), out inputStream);
                            }
                            // No matching size means the saved bytes cannot be reused, so the
                            // count drops to zero and one more location is requested.
                            if (remNfo == null || remNfo.FileSize != ExpectedFileSize)
                            {
                                preDownloadedBytes = 0;
                                if (inputStream != null)
                                    inputStream.Dispose();
                                remNfo = defaultDownloadProvider.GetRemoteResource(this.MirrorSelector.GetNextResourceLocation(), out inputStream);
                            }
						}
						else
						{
							remNfo = defaultDownloadProvider.GetRemoteResource(this.ResourceLocation, out inputStream);
						}
                        this.RemoteFileInfo = remNfo;
						break;
					}
					catch (Exception ex)
					{
						lastError = ex;
						if (tryCounter < Settings.Default.MaxRetries)
						{
                            Status = TaskStatus.WaitingForReconnect;
                            Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.RetryDelay));
						}
						else
						{
							LastError = ex;
							Status = TaskStatus.EndedWithError;
							return;
						}
					}
				}
			}
			finally
			{
				if (Status != TaskStatus.EndedWithError)
					Status = TaskStatus.Prepared;
			}
			// Continue download with last state


			try
			{
                // Without range support the download starts over, reallocating the file and
                // reusing the stream already opened. With ranges, that stream is closed and each
                // segment requests its own range.
                if (!remNfo.AcceptRanges)
                {
                    this.RemoteFileInfo = remNfo;
                    StartSegments(inputStream);
                }
                else
                {
                    if(inputStream!=null)
                    inputStream.Dispose();
                    ResumeSegments(null);
                }
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				logger.DebugException("RestartDownload exception", ex);
				LastError = ex;
				Status = TaskStatus.EndedWithError;
			}
		}

		/// <summary>
		/// FileMode.Create creates or truncates the file; a negative size gives an empty file.
		/// </summary>
		private void AllocLocalFile(long fileSize)
		{
			logger.Trace("AllocLocalFile");

			using (FileStream fileWrite = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
			{
				fileWrite.SetLength(Math.Max(fileSize, 0));
			}
		}

        /// <summary>
        /// Setting this also copies FileSize into ExpectedFileSize, so the value must not be null.
        /// </summary>
        [XmlIgnore]
        private RemoteFileInfo RemoteFileInfo
        {
            get
            {
                return this.remoteFileInfo;
            }
            set
            {
                this.remoteFileInfo = value;
                this.ExpectedFileSize = this.remoteFileInfo.FileSize;
            }
        }

        /// <summary>
        /// Saved in GetState and checked in RestartDownload to decide whether the saved bytes can
        /// be reused.
        /// </summary>
        [XmlIgnore]
        private long ExpectedFileSize { get; set; }

		public List<ResourceLocation> Mirrors
		{
			get
			{
				logger.Trace("Mirrors get");
				return mirrors;
			}
			set
			{
				logger.Trace("Mirrors Set");
				mirrors = value;
			}
		}

		/// <summary>
		/// Rejects null; every assignment calls Init(this) on the new selector.
		/// </summary>
		[XmlIgnore]
		public IMirrorSelector MirrorSelector
		{
			get
			{
				logger.Trace("Mirrors get");
				return mirrorSelector;
			}
			set
			{
				logger.Trace("Mirrors Set");
				if (value == null)
					throw new ArgumentNullException("value");
				mirrorSelector = value;
				mirrorSelector.Init(this);
			}
		}

		/// <summary>
		/// Uses MappedUrl when it has a URL, otherwise OriginalURL; VideoResourceInfo must be set.
		/// It is the location used when there are no mirrors, and the point where SegmentThreadProc
		/// stops checking mirrors.
		/// </summary>
		[XmlIgnore]
		public ResourceLocation ResourceLocation
		{
			get
			{
                logger.Trace("ResourceLocation get");
					if (this.VideoResourceInfo.MappedUrl != null && !String.IsNullOrEmpty(this.VideoResourceInfo.MappedUrl.URL))
						return this.VideoResourceInfo.MappedUrl;
					else
						return this.VideoResourceInfo.OriginalURL;
			}
		}

		/// <summary>
		/// On success, results larger than 2048 bytes are added to the cache before the temp file
		/// is copied or converted. A failure there becomes EndedWithError plus a critical log
		/// entry. On error, the cache entry for the temp file is removed and the files are deleted.
		/// </summary>
		protected virtual void OnEnding()
		{
			logger.Trace("OnEnding");
			if (Status != TaskStatus.EndedWithError)
			{
				if(totalTransfered > 2048)
					AddDownloadToCache(tempFilePath);
				try
				{
					CompleteDownloadedFileOperations(tempFilePath);
                    // this prevents temp file deletion on Cancel.
                    tempFilePath = string.Empty;
					ResultFile = SpecifiedTargetFile;
					UpdateProcessState(TaskStatus.Ended);
				}
				catch (Exception ex)
				{
					UpdateProcessState(TaskStatus.EndedWithError);
					logger.TraceException("CompleteDownloadedFileOperations", ex);
                    LogManager.Instance.Add(new LogItem() { Type = LogItemType.Critical, Description = ex.Message, Occured = DateTime.Now, Exception = ex });
				}
			}
			else
			{
				VideoCache.Instance.DeleteCacheItem(tempFilePath);
				DeleteTempFile();
			}
            ReleaseCacheItem();                       
		}

		protected void AddDownloadToCache(string filePath)
		{
			logger.Trace("AddedDownloadToCache");
			// Marked incomplete when totalTransfer differs from totalTransfered, as happens when
			// Pause caches a partial file. Dispatcher.Invoke blocks until the delegate has run, so
			// the title is read on the dispatcher's thread.
			if (Status != TaskStatus.EndedWithError)
			{
				string title = null;
				// trying to get updated title
				Dispatcher.Invoke((ThreadStart) delegate
				                                	{
														title = this.VideoResourceInfo.Title;
				                                		VideoCache.Instance.AddToCache(VideoPageURL, filePath, title, this.conversionProfile.PreferedQuality, totalTransfer != totalTransfered);
				                                	});
			}
		}

		/// <summary>
		/// Saves directly when the target device is Original, or when TryOriginal is set and the
		/// first mirror already has the preferred stream type. Otherwise the file is converted once
		/// TaskManager allows it, polling every 333 ms. A null profile also takes the copy branch.
		/// </summary>
		protected void CompleteDownloadedFileOperations(string downloadLocation)
		{
			logger.Trace("CompleteDownloadedFileOperations");
			if (Status != TaskStatus.EndedWithError)
			{
				bool directSave = conversionProfile != null && (conversionProfile.TargetDevice == VideoConversionProfile.TargetDevices.Original
				                                                ||
				                                                (conversionProfile.TryOriginal && Mirrors != null &&
				                                                 Mirrors.Count > 0 &&
				                                                 Mirrors[0].StreamType == conversionProfile.PreferedStreamType));
				if (conversionProfile != null && !directSave)
				{
					LogManager.Instance.Add(new LogItem()
					                        	{
					                        		Type = LogItemType.Notification,
													Description = String.Format(WPFLocalization.LocExtension.GetString("DownloadCompletedEvent0"),
					                        		                             this.SpecifiedTargetFile),
					                        		Occured = DateTime.Now,
					                        	});

					while (!TaskManager.Instance.CanStartConversion)
					{
						Thread.Sleep(333);
					}
					UpdateProcessState(TaskStatus.Converting);
					try
					{
                        VideoConverter converter = new VideoConverter();
                        converter.ConvertDownloadedFile(downloadLocation, SpecifiedTargetFile, conversionProfile);
                        LogManager.Instance.Add(new LogItem()
                        {
                            Type = LogItemType.UserOperation,
                            Description =
                                String.Format(WPFLocalization.LocExtension.GetString("ConversionCompletedEvent"),SpecifiedTargetFile),
                            Occured = DateTime.Now,
                        });

					}
					catch (TelmeLinException ex)
					{
						// Conversion errors of this type are wrapped in a localized message naming
						// the target; other exceptions go unchanged to the caller's catch.
						throw new TelmeLinException(
							String.Format(WPFLocalization.LocExtension.GetString("ConversionFailedEvent"), SpecifiedTargetFile), ex);
					}					
				}
				else
				{
					try
					{
						// A failed delete is ignored; File.Copy with overwrite set still replaces
						// an existing target.
						if (File.Exists(SpecifiedTargetFile))
						{
							File.Delete(SpecifiedTargetFile);
						}
					}
					catch
					{
					}
					File.Copy(downloadLocation, SpecifiedTargetFile, true);
					LogManager.Instance.Add(new LogItem()
					                        	{
					                        		Type = LogItemType.Notification,
					                        		Description =
					                        			String.Format(WPFLocalization.LocExtension.GetString("DownloadCompletedEvent1"),
					                        			              SpecifiedTargetFile),
					                        		Occured = DateTime.Now,
					                        	});
				}
				// Runs after both the copy and the conversion branch; it reads
				// VideoResourceInfo.Title, so resource info must be set.
				NotifyFacebookIntegrator();
			}
		}

		private void NotifyFacebookIntegrator()
		{
			FacebookIntegrationOption.PublishVideoEvent(this.VideoPageURL, this.VideoResourceInfo.Title, true);
		}

		public string VideoPageURL { get; set; }

		/// <summary>
		/// Set by PrepareDownload and cleared by ResetState.
		/// </summary>
		[XmlIgnore]
		public bool IsFromCache
		{
			get { return cacheItem != null; }
		}

		/// <summary>
		/// DownloadedBytes stores totalTransfered, which the state constructor loads back as
		/// preDownloadedBytes. After success TempFile is an empty string.
		/// </summary>
		public DownloadTaskState GetState()
		{
			return new DownloadTaskState
			       	{
			       		OutputProfile = OutputProfile,
			       		SegmentsCount = SegmentsCount,
			       		SpecifiedTargetFile = SpecifiedTargetFile,
			       		Status = Status,
			       		StatusInfo = StatusInfo,
			       		Type = Type,
			       		VideoPageURL = VideoPageURL,
			       		VideoResourceInfo = VideoResourceInfo,
						TempFile = tempFilePath,
						DownloadedBytes = totalTransfered,
						IgnoreSchedule = IgnoreSchedule,
						ExpectedFileSize = ExpectedFileSize
			       	};
		}

		/// <summary>
		/// True while preparing or downloading, when the remote size is not yet known or the server
		/// accepts ranges. A server without ranges cannot be paused once its info is known.
		/// </summary>
		public override bool CanBePaused
		{
            get { return (this.RemoteFileInfo != null && this.RemoteFileInfo.AcceptRanges || this.RemoteFileInfo == null) && (Status == TaskStatus.Downloading || Status == TaskStatus.Preparing); }
		}

		/// <summary>
		/// Needs known remote info with range support and the Paused status.
		/// </summary>
		public override bool CanBeResumed
		{
            get { return this.RemoteFileInfo != null && this.RemoteFileInfo.AcceptRanges && Status == TaskStatus.Paused; }
		}

		/// <summary>
		/// Stops the workers, registers the partial temp file in the cache as incomplete, and keeps
		/// the byte count so totals and segments continue after it.
		/// </summary>
		public override void Pause()
		{
			logger.Trace("Pause");
			if (CanBePaused)
			{
				CompleteTask(TaskStatus.Pausing, TaskStatus.Paused);
				AddDownloadToCache(tempFilePath);
				this.preDownloadedBytes = totalTransfered;
			}
		}

		/// <summary>
		/// Set by PrepareDownload and read by Start to pick the resume path.
		/// </summary>
		private bool IsResumed { get; set; }

		public void VideoResourceInfoRenew()
		{
            // Resource info older than a minute, or a task with no mirrors yet, is fetched again.
            long timeDiff = DateTime.Now.Ticks - this.VideoResourceInfo.Timestamp.Ticks;

            // Refreshing the info also rebuilds the mirrors, which can change the target
            // extension.
            if (timeDiff >= TimeSpan.TicksPerMinute || Mirrors == null)
			{
				SetVideoResourceInfo(VideoPageURL);
				UpdateMirrors();
			}
		}

		/// <summary>
		/// Finds the handler type registered for the URL, creates it, normalizes the URL and reads
		/// the initial resource info, keeping the handler's default extension for new cache files.
		/// Only TelmeLinException propagates; other errors cancel the task and end it with an
		/// error.
		/// </summary>
		private void SetVideoResourceInfo(string url)
		{
			VideoDownloadHandler handler = url.GetHandlerByURL();
			var downloader = (BaseVideoDownloader) Activator.CreateInstance(handler.Type);
			try
			{
				this.VideoResourceInfo = downloader.GetInitialResourceInfo(downloader.NormalizeURL(new ResourceLocation(url)));
				sourceFileExtension = downloader.DefaultVideoExtension;
			}
			catch (TelmeLinException ex)
			{
				// TelmeLinException is raised again after cancelling. Other errors only set
				// LastError and end the task with an error, so the caller continues.
				InternalCancel();
				UpdateProcessState(TaskStatus.EndedWithError);
                throw ex;
			}
            catch (VideoServerException ex)
            {
                // The server's message is kept as the message of the wrapped exception.
                InternalCancel();
                LastError = new TelmeLinException(ex.Message, ex);
                UpdateProcessState(TaskStatus.EndedWithError);
            }
			catch (Exception ex)
			{
				InternalCancel();
                LastError = new TelmeLinException(WPFLocalization.LocExtension.GetString("UnableToObtainInitialInfo"), ex);
				UpdateProcessState(TaskStatus.EndedWithError);

			}
		}

		/// <summary>
		/// Uses the same handler type as SetVideoResourceInfo, cast to IProtocolProvider; its class
		/// name becomes Type.
		/// </summary>
		private void SetDownloadProvider(string url)
		{

			VideoDownloadHandler handler = url.GetHandlerByURL();
			defaultDownloadProvider = (IProtocolProvider) Activator.CreateInstance(handler.Type);
		}       

        /// <summary>
        /// Replaces double quotes with %22 so a value cannot close its quoted argument; a"b becomes
        /// a%22b. Page and player locations are formatted through their ToString, and a null stays
        /// null, which string.Format writes as empty.
        /// </summary>
        private static string QuoteSafe(object value)
        {
            return value == null ? null : value.ToString().Replace("\"", "%22");
        }

        private void DumpRTMPStream(string targetFile, RtmpResourceLocation rtmpLocation)
        {

            UpdateProcessState(TaskStatus.Downloading);
            // Expects the executable next to the application; if it is missing, the method returns
            // without downloading, and the thread proc goes on to OnEnding.
            string rtmpDumpLocation = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), RTMPDUMP_FILE);
            if (File.Exists(rtmpDumpLocation))
            {
                // With no page or player location the arguments are just -r "U" -o "T", where U is
                // the stream URL and T the target file.
                string cmd = String.Format(RTMPDUMP_CMD_TEMPLATE, QuoteSafe(rtmpLocation.URL), QuoteSafe(targetFile))
                    .Replace("[PAGELOCATION]", (rtmpLocation.PageLocation != null && !String.IsNullOrEmpty(rtmpLocation.PageLocation.URL)) ? String.Format(RTMPDUMP_CMD_PAGELOCATION_TEMPLATE, QuoteSafe(rtmpLocation.PageLocation)) : String.Empty)
                    .Replace("[PLAYERLOCATION]", (rtmpLocation.PlayerLocation != null && !String.IsNullOrEmpty(rtmpLocation.PlayerLocation.URL)) ? String.Format(RTMPDUMP_CMD_PLAYERLOCATION_TEMPLATE, QuoteSafe(rtmpLocation.PlayerLocation)) : String.Empty);

                ProcessStartInfo startInfo = new ProcessStartInfo(rtmpDumpLocation, cmd);
                   startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = Path.GetDirectoryName(Application.StartupPath);
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;  
  
                Process downloadProcess = new Process();
                downloadProcess.StartInfo = startInfo;
                


                Segment infoSegment = new Segment();
                segments.Add(infoSegment);
                try
                {

                    downloadProcess.Start();
                    infoSegment.State = SegmentState.Downloading;

                    var instrm = downloadProcess.StandardError;
                    
                    do
                    {
                        // After a kill, stderr closes and the loop ends on EndOfStream.
                        if (Status == TaskStatus.Canceling)
                        {
                            downloadProcess.Kill();
                        }
                        string line = instrm.ReadLine();
                        var reg = new Regex(RTMPDUMP_PROGRESS_REGEX, RegexOptions.IgnoreCase);
                        Match match = reg.Match(line);
                        if (match.Success)
                        {
                            // Parsed with the invariant culture, since the tool writes a dot as
                            // the decimal separator.
                            Decimal percent = Decimal.Parse(match.Groups["completness"].Value, CultureInfo.InvariantCulture.NumberFormat);
                            Decimal downloadedKilobytes = Decimal.Parse(match.Groups["downloadedBytes"].Value, CultureInfo.InvariantCulture.NumberFormat);

                            long downloadedBytes = (long)(downloadedKilobytes*1024);
                            // The total size is estimated from the percent: 1024.000 at 25.0%
                            // gives 1048576 bytes read and an EndPosition of 4194304. A percent of
                            // 0 leaves EndPosition unchanged.
                            if(percent > 0)
                                infoSegment.EndPosition = (long)((downloadedBytes*100)/percent);

                            infoSegment.SetStartPosition(downloadedBytes);
                            
                            UpdateProcessState(TaskStatus.Downloading);

                        }
                    } while (!instrm.EndOfStream);

                    downloadProcess.WaitForExit();
                    // A nonzero exit code is a failure only when the task is not being cancelled.
                    if (downloadProcess.ExitCode != 0 && Status != TaskStatus.Canceling && Status != TaskStatus.Canceled)
                    {
                        throw new TelmeLinException(WPFLocalization.LocExtension.GetString("RTMPDownloadFailed"));
                    }
                }

                catch (Exception ex)
                {
                    if (Status == TaskStatus.Canceling || Status == TaskStatus.Canceled)
                    {
                        try
                        {
                            downloadProcess.Kill();

                        }
                        catch { }
                    }
                    else
                    {
                        infoSegment.LastError = ex;
                        infoSegment.State = SegmentState.Error;
                        throw new TelmeLinException(WPFLocalization.LocExtension.GetString("RTMPDownloadFailed"), ex);
                    }
                }
                finally
                {
                    // The process is disposed on every path, including after a kill or an error.
                    downloadProcess.Dispose();
                }
            }
        }

	}
}
