/*
 * Keeps one process-wide queue of download, conversion, merge and burning tasks in an observable
 * collection, and starts queued work from a one-second timer. Each tick, ManageTasks starts at
 * most one task of each kind, subject to the configured concurrency limits, the download schedule
 * and a suspend counter, and then recomputes IsActive. Priority indices are assigned when tasks
 * are added, renumbered when they are removed, and rearranged by ChangeTaskPriority. The
 * timer-driven Manage* methods and the methods that change the list lock the collection. Pending
 * download task states are written to XML by Dispose and read back by the constructor before the
 * timer starts.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;
using NLog;
using System.Linq;
using System.Xml.Serialization;
using VD.Core.DVDBurning;
using VD.Core.ErrorManagement;
using VD.Core.Video;
using WPFLocalization;
using VD.Core.VideoConversion;
using VD.Core.Common;
using LogManager = VD.Core.ErrorManagement.LogManager;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Supervises and manages downloading tasks
    /// </summary>
    public class TaskManager : IDisposable
    {
        /// <summary>
        /// Task queue item priority change operation
        /// </summary>
        public enum TaskPriorityChange
        {
            /// <summary>
            /// Used by ChangeTaskPriority: MoveTop and MoveBottom renumber the whole list, while
            /// MoveUp and MoveDown swap indices with one neighbour.
            /// </summary>
            MoveTop,
            MoveUp,
            MoveDown,
            MoveBottom
        }

        #region Logger

        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region ActiveStateChanged Event

        /// <summary>
        /// Backing delegate for ActiveStateChanged; the IsActive setter invokes it directly, and
        /// only when the computed active state flips.
        /// </summary>
        private EventHandler activeStateChanged;
        /// <summary>
        /// occures when tasks list active state changed (existing active tasks exists)
        /// </summary>
        public event EventHandler ActiveStateChanged
        {
            add { activeStateChanged += value; }
            remove { activeStateChanged -= value; }
        }

        #endregion

        #region TaskListChanged Event

        /// <summary>
        /// Backing delegate for TaskListChanged, raised through OnTaskListChanged synchronously
        /// after every change to the tasks collection, on whichever thread made that change.
        /// </summary>
        private NotifyCollectionChangedEventHandler taskListChanged;
        /// <summary>
        /// occures when user add/remove task to tasks list
        /// this allows reflecting user (by UI) when some task removed outside of UI
        /// </summary>
        public event NotifyCollectionChangedEventHandler TaskListChanged
        {
            add { taskListChanged += value; }
            remove { taskListChanged -= value; }
        }

        #endregion

        #region Ctor

        /// <summary>
        /// singleton instance
        /// </summary>
        private static readonly TaskManager instance = new TaskManager();
        /// <summary>
        /// The single queue of tasks of every kind. Methods that add, remove or reorder entries
        /// lock this object, and the timer-driven Manage* methods lock it while they choose the
        /// next task.
        /// </summary>
        private ObservableCollection<Task> tasks = new ObservableCollection<Task>();
        /// <summary>
        /// Ticks of the last time CanStartConversion answered yes; it starts at construction time,
        /// so the first yes can come only once 100 ms have passed.
        /// </summary>
        private long lastConversionRequest = DateTime.Now.Ticks;

        /// <summary>
        /// private constructor - TaskManager - singleton
        /// </summary>
        private TaskManager()
        {
            logger.Trace("TaskManager");

            // Subscribed before Load so that tasks restored from disk get priority indices through
            // EnumerateNewTasks just like newly added ones.
            tasks.CollectionChanged += tasks_CollectionChanged;

            // Restores saved download tasks before the timer exists, so the very first tick
            // already sees them.
            Load();
            // Due time 0 and period 1000 ms: ManageTasks runs at once and then about every second
            // on a thread-pool thread. A System.Threading.Timer does not wait for the previous
            // callback, so a slow tick can overlap the next one.
            downloadsControlTimer = new Timer(c => { ManageTasks(); }, null, 0, 1000);
        }

        /// <summary>
        ///  when tasks collection changed - event must be triggered 
        ///  - some item must reflect the changes (changed tasks collection, priority, etc...)
        ///  - indexes need to be refreshed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            logger.Trace("tasks_CollectionChanged");

            // Adds and replacements carry NewItems and get indices at the end of the list; a Reset
            // carries neither list, so nothing is renumbered, but the event is still forwarded
            // below.
            if (e.NewItems != null)
            {
                EnumerateNewTasks(e.NewItems);
            }
            else
                if (e.OldItems != null)
            {
                // Removals and moves renumber the whole list from 1 in priority order, which
                // keeps any custom order made by ChangeTaskPriority.
                EnumerateAllTasks();
            }

            // Forwarded synchronously on the thread that changed the collection, which may be the
            // caller of an Add method, DeleteTask or Load.
            OnTaskListChanged(this, e);
        }

        private void OnTaskListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            logger.Trace("OnTaskListChanged");

            // The delegate is copied first, so a subscriber removed between the null check and the
            // call cannot leave a null to invoke.
            NotifyCollectionChangedEventHandler toBeInvoked = taskListChanged;
            if (toBeInvoked != null)
                toBeInvoked(sender, e);
        }

        /// <summary>
        /// Renumbers every task 1..Count in current PriorityIndex order, closing gaps left by
        /// removals; for example indices 1, 2, 4 after deleting the task at 3 become 1, 2, 3.
        /// OrderBy sorts the whole list before returning the first item, so changing PriorityIndex
        /// inside the loop does not disturb the order, and equal indices keep their collection
        /// order.
        /// </summary>
        private void EnumerateAllTasks()
        {
            logger.Trace("EnumerateAllTasks");

            int priorityIndex = 1;
            foreach (Task item in tasks.OrderBy(t => t.PriorityIndex))
            {
                item.PriorityIndex = priorityIndex++;
            }
        }

        /// <summary>
        /// New items are numbered from the list size after the add, because the collection already
        /// contains them when the event fires. With three tasks present, adding one gives it index
        /// 4; tasks restored by Load get 1, 2, 3 in file order.
        /// </summary>
        private void EnumerateNewTasks(IList newTasks)
        {
            logger.Trace("EnumerateNewTasks");

            int priorityIndex = tasks.Count; // position for the last case when adding multiple download items at once
            foreach (Task item in newTasks)
            {
                item.PriorityIndex = priorityIndex++;
            }
        }

        #endregion

        #region IsActive

        /// <summary>
        /// gets a value if this instance is active - has active processing tasks
        /// </summary>
        public bool IsActive
        {
            get
            {
                logger.Trace(string.Format("Get IsActive={0}", isActive));

                return isActive;
            }
            private set
            {
                logger.Trace(string.Format("Set IsActive={0}", value));

                // The event is raised only on a real change, so a tick that recomputes the same
                // value stays silent. It runs on whichever thread set the value: the timer
                // callback or a TaskStatusChanged handler.
                bool changed = isActive != value;
                isActive = value;
                if (changed && activeStateChanged != null)
                {
                    activeStateChanged(this, new EventArgs());
                }
            }
        }

        private bool isActive;

        #endregion

        #region Tasks Processing

        /// <summary>
        /// Static and without an initializer, so the value assigned by the constructor, while the
        /// static instance field is being initialized, is kept. Dispose stops it.
        /// </summary>
        private static Timer downloadsControlTimer;

        /// <summary>
        /// queues the download of the next download item if may, 
        /// depending on scheduler rules and maximum allowed concurrency
        /// </summary>
        public void ManageTasks()
        {
            logger.Trace("ManageTasks");

            // Each tick tries to start at most one download, one conversion or merge task, and one
            // burning task, then recomputes IsActive. Pending work of one kind therefore starts
            // one task per tick rather than all at once.
            ManageDownloadTasks();
            ManageConversionTasks();
            ManageBurningTasks();

            CheckActivityStatus();
        }

        /// <summary>
        /// Active means at least one task of any kind reports IsWorking. Counting under the lock
        /// keeps add and remove calls from changing the list mid-count.
        /// </summary>
        private void CheckActivityStatus()
        {
            logger.Trace("CheckActivityStatus");

            int activeTasksCount;

            lock (tasks)
            {
                activeTasksCount = tasks.Count(t => t.IsWorking);
            }

            IsActive = activeTasksCount > 0;
        }

        /// <summary>
        /// gets a value if application/scheduler allowed working datetime
        /// depending on task scheduler rules
        /// </summary>
        private bool IsWorkDateTime
        {
            // Applies a day rule and a time-of-day rule only when SchedulerEnabled is set; with
            // the scheduler off, every moment counts as work time. Saturday and Sunday form the
            // weekend group, the other days the weekday group, and a day passes only if its group
            // is enabled in settings, so with both groups off no day qualifies.
            get 
            {
                logger.Trace("Get IsWorkDateTime");

                // if not schedule must work any datetime
                // weekdays, weekends check
                bool weekDayCondition = (ApplicationSettings.Instance.WeekdaysDownloads && (DateTime.Now.DayOfWeek != DayOfWeek.Sunday && DateTime.Now.DayOfWeek != DayOfWeek.Saturday)) ||
                                        (ApplicationSettings.Instance.WeekendsDownloads && (DateTime.Now.DayOfWeek == DayOfWeek.Sunday || DateTime.Now.DayOfWeek == DayOfWeek.Saturday));
                // timelimit scales check
                bool timelimitCondition = false;
                // With time limits on, both bounds are strict and a missing bound is open. For
                // example, From 08:00 and To 18:00 accept 12:30 but reject exactly 08:00 and
                // exactly 18:00.
                if (ApplicationSettings.Instance.ScheduleEnableTimeLimits)
                {
                    // missing bounds are not limited
                    if ((ApplicationSettings.Instance.ScheduledDownloadsFrom == null || 
                        (ApplicationSettings.Instance.ScheduledDownloadsFrom != null &&
                        DateTime.Now.TimeOfDay > ApplicationSettings.Instance.ScheduledDownloadsFrom)) &&
                        (ApplicationSettings.Instance.ScheduledDownloadsTo == null || (ApplicationSettings.Instance.ScheduledDownloadsTo != null && DateTime.Now.TimeOfDay < ApplicationSettings.Instance.ScheduledDownloadsTo)))
                    {
                        timelimitCondition = true;
                    }
                }
                else 
                { //24/7 time limit scales switch is off (we work non stop) 
                    // do not need to check-up the datetime - must be alwazs true
                    // if ScheduleEnableTimeLimits == false
                    timelimitCondition = true;
                }
                logger.Trace(string.Format("Get IsWorkDateTime={0}", weekDayCondition && timelimitCondition));

                // scheduler switch 
                if (ApplicationSettings.Instance.SchedulerEnabled)
                {
                    // switched on
                    // check-up conditions
                    return weekDayCondition && timelimitCondition;
                }
                else
                {
                    // scheduler purposes is irrelevant (switch is off)
                    // when task starts - must always returns true
                    return true;
                }
            }
        }

        /// <summary>
        /// Picks the next download to start. A download counts against the limit only while it is
        /// IsWorking and not Converting, so a download that has moved on to converting its output
        /// frees its slot. Page URLs of running downloads are collected so that two tasks for the
        /// same page do not run at once.
        /// </summary>
        public void ManageDownloadTasks()
        {
            logger.Trace("ManageDownloadTasks");

            Task task = null;

            lock (tasks)
            {
                int currentlyDownloadingCount = 0;
                IList<string> downloadPages = new List<string>();
                // If enumerating the list throws, the count falls back to 0, so the limit check
                // below passes for this tick; the URL list keeps whatever was collected before the
                // exception.
                try
                {
                    foreach (Task t in tasks)
                    {
                        if (typeof (DownloadTask).IsInstanceOfType(t) && t.IsWorking && t.Status != Task.TaskStatus.Converting)
                        {
                            currentlyDownloadingCount++;

                            var url = ((DownloadTask) t).VideoPageURL;
                            if (!string.IsNullOrEmpty(url))
                            {
                                downloadPages.Add(url);
                            }
                        }
                    }
                }
                catch
                {
                    currentlyDownloadingCount = 0; // some tasks can change IsWorking and Status properties in invoke actions
                }

                // Inside work time any pending download qualifies; outside it, only tasks flagged
                // IgnoreSchedule do. The concurrency limit applies in both branches.
                if (IsWorkDateTime) 
                {
                    // A limit of 0 means unlimited. With a limit of 2 and one download running, 1
                    // < 2 lets one more start; with two running, none does.
                    if (ApplicationSettings.Instance.MaxConcurentDownloads == 0 || // unlimited
                        (ApplicationSettings.Instance.MaxConcurentDownloads > 0 && // or limited
                        currentlyDownloadingCount < ApplicationSettings.Instance.MaxConcurentDownloads))
                    {
                        // The lowest PriorityIndex wins; equal indices fall back to the earliest
                        // LastInvokeTime.
                        IOrderedEnumerable<Task> selectedTasks = from t in tasks
                                                                 orderby t.PriorityIndex, t.LastInvokeTime
                                                                 select t;

                        // A candidate whose page URL is already being downloaded is skipped in
                        // favour of the next one. A task with a null or empty URL is never skipped
                        // for this reason, since only non-empty URLs were collected.
                        task = selectedTasks.FirstOrDefault(t => typeof (DownloadTask).IsInstanceOfType(t) && 
                                                              t.Status == Task.TaskStatus.NeedToPrepare && 
                                                              !downloadPages.Contains(((DownloadTask)t).VideoPageURL));
                    }
                }
                else
                {
                    // user wants to download out of work time
                    if (ApplicationSettings.Instance.MaxConcurentDownloads == 0 || // unlimited
                        (ApplicationSettings.Instance.MaxConcurentDownloads > 0 && // or limited
                        currentlyDownloadingCount < ApplicationSettings.Instance.MaxConcurentDownloads))
                    {
                        IOrderedEnumerable<Task> selectedTasks = from t in tasks
                                                                 orderby t.PriorityIndex, t.LastInvokeTime
                                                                 select t;

                        task = selectedTasks.FirstOrDefault(t => typeof(DownloadTask).IsInstanceOfType(t) 
                                                              && t.Status == Task.TaskStatus.NeedToPrepare
                                                              && t.IgnoreSchedule
                                                              && !downloadPages.Contains(((DownloadTask)t).VideoPageURL));
                    }
                }

            }

            // Started after the lock is released, so Invoke does not run while the list is locked.
            StartTask(task);
        }

        /// <summary>
        /// (re)starts the task
        /// may cause it to queue next processing depending on situation
        /// </summary>
        /// <param name="task">task being (re)started</param>
        private void StartTask(Task task)
        {
            logger.Trace("StartTask");

            // A positive suspend count blocks every start, including those chosen by the timer.
            // Exceptions from Invoke are only logged, and the task keeps whatever status Invoke
            // left it in, so if that is still NeedToPrepare it can be chosen again on a later
            // tick.
            if (preventTaskStart > 0 || task == null)
                return;

            logger.Trace(string.Format("Begin task {0} {1}", task.Caption, task.Status));

            try
            {
                task.Invoke();
            }
            catch (Exception err)
            {
                // The logging call is wrapped too, so an error while building the message cannot
                // escape into the timer callback.
                try
                {
                    logger.DebugException(string.Format("Task ID:{0}\t Caption:'{1}'", null, task.Caption), err);
                }
                catch { }
            }
        }

        /// <summary>
        /// Conversion and merge tasks share one limit. Every task in Converting status counts
        /// against it, including downloads that are converting their own output. The candidate is
        /// the first pending conversion or merge task in collection order, not in PriorityIndex
        /// order. With MaxConcurentConversions at 0, nothing is started here.
        /// </summary>
        public void ManageConversionTasks()
        {
            logger.Trace("ManageConversionTasks");

            Task task = null;

            lock (tasks)
            {
                int currentlyConvertsCount;
                try
                {
                    currentlyConvertsCount =
                        tasks.Count(
                            t =>
                            t.Status == Task.TaskStatus.Converting);
                }
                catch
                {
                    currentlyConvertsCount = 0; // some tasks can change IsWorking and Status properties in invoke actions
                }

                if (currentlyConvertsCount < ApplicationSettings.Instance.MaxConcurentConversions)
                {
                    task = tasks.FirstOrDefault(
                        t =>
                        (typeof (ConversionTask).IsInstanceOfType(t) || typeof(DownloadsMergeTask).IsInstanceOfType(t)) 
                        && t.Status == Task.TaskStatus.NeedToPrepare);

                    if (task != null)
                    {
                        logger.Trace(string.Format("Begin task {0} {1}", task.Caption, task.Status));
                    }
                }
            }

            StartTask(task);
        }

        /// <summary>
        /// Burning is limited to one task at a time whatever the settings say: a new burning task
        /// starts only when no BurningTask reports IsWorking, and it is chosen by collection order.
        /// </summary>
        public void ManageBurningTasks()
        {
            logger.Trace("ManageBurningTasks");

            Task task = null;
            lock (tasks)
            {
                int currentlyBurningDiscsCount;
                try
                {
                    currentlyBurningDiscsCount =
                        tasks.Count(
                            t =>
                                (t is BurningTask) &&
                                t.IsWorking);
                }
                catch
                {
                    currentlyBurningDiscsCount = 0; // some tasks can change IsWorking and Status properties in invoke actions
                }

                if (currentlyBurningDiscsCount < 1)
                {
                    task = tasks.FirstOrDefault(
                        t => (typeof (BurningTask).IsInstanceOfType(t)) && (t.Status == Task.TaskStatus.NeedToPrepare));

                    if (task != null)
                    {
                        logger.Trace(string.Format("Begin task {0} {1}", task.Caption, task.Status));
                    }
                }
            }

            StartTask(task);
        }

        /// <summary>
        /// determines if item can start conversion
        /// depending on maximum allowed simultaneous conversions
        /// </summary>
        public bool CanStartConversion
        {
            get
            {
                // 1,000,000 ticks is 100 ms, so every request within 100 ms of the last yes gets
                // false, even when slots are free. Only a yes moves the timestamp. For example,
                // two calls 50 ms apart with one free slot get true and then false.
                if ((DateTime.Now.Ticks - lastConversionRequest) > 1000000)
                {
                    int currentlyConvertsCount;
                    try
                    {
                        currentlyConvertsCount =
                            tasks.Count(
                                t =>
                                t.Status == Task.TaskStatus.Converting);
                    }
                    catch
                    {
                        currentlyConvertsCount = 0; // some tasks can change IsWorking and Status properties in invoke actions
                    }

                    bool canStart = currentlyConvertsCount < ApplicationSettings.Instance.MaxConcurentConversions;

                    if (canStart)
                    {
                        lastConversionRequest = DateTime.Now.Ticks;
                    }

                    return canStart;

                }

                return false;
            }
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// TaskManager instance
        /// </summary>
        public static TaskManager Instance
        {
            get
            {
                logger.Trace("Get Instance");

                return TaskManager.instance;
            }
        }

        /// <summary>
        /// tasks
        /// </summary>
        public ObservableCollection<Task> Tasks
        {
            get
            {
                logger.Trace("Get Tasks");

                // Returns the live collection itself; this class locks on this same object when it
                // adds, removes or reorders tasks.
                return tasks;
            }
        }

        /// <summary>
        /// Adds new download task to the queue for video pageURL resource
        /// </summary>
        /// <param name="pageUrl">URL of the video page resource</param>
        /// <param name="targetFolder">folder to store downloaded file; temporary path if null</param>
        /// <returns>task identifier</returns>
        public Guid AddDownloadTask(string pageUrl, string targetFolder, VideoConversionProfile conversionProfile)
        {
            // Resolves the page to a handler, reads the video title to build a file name, then
            // queues the task with two segments. When no handler matches the URL, it returns
            // Guid.Empty and queues nothing.
            logger.Trace("AddDownloadTask");

            VideoDownloadHandler handler = pageUrl.GetHandlerByURL();
            if (handler != null)
            {
                bool retry;
                int retryCounter = 0;

                string fileName = null;
                do
                {
                    if (retryCounter > 0) // remember? it's a second, third, forth, ... attempt
                        Thread.Sleep(retryCounter * 500); // specs: 0, 500, 1000, 1500, 2000 ... ms

                    retry = false;
                    try
                    {
                        ResourceLocation resourceLocation = new ResourceLocation(pageUrl);
                        resourceLocation.ProtocolProviderType = handler.Type.AssemblyQualifiedName;
                        Type serviceProviderType = handler.Type;

                        // A fresh downloader of the handler's type is created just to read the
                        // title. The type needs a public parameterless constructor and must derive
                        // from BaseVideoDownloader, or creation or the cast throws.
                        VD.Core.Video.Impl.BaseVideoDownloader service =
                            (VD.Core.Video.Impl.BaseVideoDownloader)
                            Activator.CreateInstance(serviceProviderType);

                        // get video title
                        fileName = service.GetVideoTitle(pageUrl);
                    }
                    catch (WebException webEx)
                    {
                        // Only closed connections and timeouts are retried, up to 50 times. The
                        // waits grow by 500 ms each, so fifty retries sleep 637.5 seconds in total
                        // on the calling thread. Any other WebException, or any other exception
                        // type, leaves the method and no task is added.
                        if (
                            (webEx.Status == WebExceptionStatus.ConnectionClosed ||
                             webEx.Status == WebExceptionStatus.Timeout) && 
                            retryCounter < 50)
                        {
                            retry = true;
                            retryCounter++;
                        }
                        else
                        {
                            throw webEx;
                        }
                    }
                }
                while (retry);

                string filePath;

                // With a title, the file goes into targetFolder, else into the profile's
                // FileLocation, else into the temp folder under a random name. Without a title, a
                // random temp name is used. For example, title "My Clip", folder D:\Videos and
                // FileFormat "mp4" give D:\Videos\My-Clip.mp4 if FormatFileName leaves the title
                // unchanged.
                if (!string.IsNullOrEmpty(fileName))
                {
                    var saveFileName = !string.IsNullOrEmpty(fileName)
                                           ? Utils.FormatFileName(fileName).Replace(" ", "-")
                                           : Path.GetRandomFileName();
                    if (!string.IsNullOrEmpty(targetFolder))
                    {
                        filePath = Path.Combine(targetFolder, saveFileName);
                    }
                    else
                        if (!string.IsNullOrEmpty(conversionProfile.FileLocation))
                    {
                        filePath = Path.Combine(conversionProfile.FileLocation, saveFileName);
                    }
                    else
                    {
                        filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    }
                }
                else
                {
                    filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                }

                // The extension is appended on every path, so conversionProfile must not be null.
                filePath = filePath + @"." + conversionProfile.FileFormat;

                // Every download queued through this overload requests two segments.
                return AddDownloadTask(pageUrl, filePath, 2, conversionProfile);
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Adds new burning task
        /// </summary>
        /// <returns></returns>
        public Guid AddBurningTask(string discTitle, IList<string> files, BurningDevice dvdDevice, string targetImageFile, VideoFormat videoFormat)
        {
            logger.Trace("AddBurningTask");

            Task task = new BurningTask(files, discTitle, dvdDevice, targetImageFile, videoFormat);
            // Subscribing before the add means IsActive follows the task's status from the moment
            // it is queued.
            task.TaskStatusChanged += TaskStatusChanged;

            lock (tasks)
            {
                // Adding raises CollectionChanged inside this lock, which assigns the priority
                // index and notifies TaskListChanged listeners before the lock is released.
                tasks.Add(task);
            }

            // The localized format string receives the disc title as its only argument.
            LogManager.Instance.Add(new LogItem { Type = LogItemType.UserOperation, Description = string.Format(LocExtension.GetString("BurningAddedEvent"), discTitle), Occured = DateTime.Now });

            return task.Guid;
        }

        /// <summary>
        /// Adds new download task to the queue
        /// </summary>
        /// <param name="pageURL">page URL specifying page from which actual video URLs are extracted by pluggable handler providers</param>
        /// <param name="localFile">local path which is used to store downloaded resource</param>
        /// <param name="segments">how many segments should the downloader request for pageURL or its derivates</param>
        /// <param name="conversionProfile">target converted file profile</param>
        /// <returns>task identifier</returns>
        public Guid AddDownloadTask(string pageURL, string localFile, int segments, VideoConversionProfile conversionProfile)
        {
            logger.Trace("AddDownloadTask");

            Task task = new DownloadTask(pageURL, localFile, segments, conversionProfile);
            task.TaskStatusChanged += TaskStatusChanged;

            lock (tasks)
            {
                tasks.Add(task);
            }

            // Logged after the lock is released, with the task caption and the local file path as
            // format arguments.
            LogManager.Instance.Add(new LogItem { Type = LogItemType.UserOperation, Description = string.Format(LocExtension.GetString("DownloadAddedEvent"), task.Caption, localFile), Occured = DateTime.Now });

            return task.Guid;
        }

        /// <summary>
        /// Restarts download task
        /// </summary>
        public Guid RestartTask(DownloadTask downloadTask, VideoConversionProfile conversionProfile)
        {
            // A task that ended with an error is reset without Cancel; a task in any other status
            // is cancelled first, before ResetState runs.
            if (downloadTask.Status != Task.TaskStatus.EndedWithError)
            {
                downloadTask.Cancel();
            }

            downloadTask.ResetState(conversionProfile);
            downloadTask.OutputProfile = conversionProfile;

            // Setting NeedToPrepare is what queues the task again: a later ManageDownloadTasks
            // tick can pick it. The task is not re-added, so it must already be in the list for
            // the scheduler to find it.
            downloadTask.Status = Task.TaskStatus.NeedToPrepare;

            LogManager.Instance.Add(new LogItem { Type = LogItemType.UserOperation, Description = string.Format(LocExtension.GetString("TaskRestarted"), downloadTask.Caption), Occured = DateTime.Now });

            return downloadTask.Guid;
        }

        /// <summary>
        /// Adds merge task with its download tasks
        /// </summary>
        public Guid AddMergeTask(IList<string> urls, string localFile, string taskDownloadsPath, VideoConversionProfile conversionProfile, TaskProcessingSignaller newTaskCreatedNotificator)
        {
            logger.Trace("AddMergeTask");

            IList<Guid> downloadTasks = new List<Guid>();

            // Downloads that feed a merge use the Original target-device profile, falling back to
            // the caller's profile when the advanced profiles contain none.
            VideoConversionProfile originalProfile = ConversionProfileManager.Instance.AdvancedProfiles.FirstOrDefault(p => p.TargetDevice == VideoConversionProfile.TargetDevices.Original);
            if (originalProfile == null)
            {
                //not found (something wrong in ConversionProfileManager) use choused profile
                originalProfile = conversionProfile;
            }

            foreach (string url in urls)
            {
                // A URL with no handler gives Guid.Empty and is left out of the merge.
                Guid guid = AddDownloadTask(url, taskDownloadsPath, originalProfile);
                if (guid != Guid.Empty)
                {
                    downloadTasks.Add(guid);
                }

                // The signaller is called once per URL with (true, null). A true result stops
                // queuing further URLs, but the merge is still built from the downloads queued so
                // far. Exceptions it throws are logged and the loop goes on.
                if (newTaskCreatedNotificator != null)
                {
                    try
                    {
                        logger.Trace("newTaskCreatedNotificator");
                        var isCancelled = newTaskCreatedNotificator(true, null);
                        if (isCancelled) 
                        {
                            break;
                        }
                    }
                    catch (Exception err)
                    {
                        logger.TraceException("newTaskCreatedNotificator", err);
                    }
                }
            }

            // The Guid overload creates a merge only when at least two downloads were queued;
            // otherwise the queued downloads stay in the list as plain tasks.
            return AddMergeTask(downloadTasks, localFile, conversionProfile);
        }

        /// <summary>
        /// Adds merge task with its download tasks
        /// </summary>
        public Guid AddMergeTask(IList<string> urls, string localFile, string taskDownloadsPath, VideoConversionProfile conversionProfile)
        {
            logger.Trace("AddMergeTask");

            // Same as the overload above with no signaller, so every URL is processed.
            return AddMergeTask(urls, localFile, taskDownloadsPath, conversionProfile, null);
        }

        /// <summary>
        /// Adds merge task for existing download tasks
        /// </summary>
        public Guid AddMergeTask(IList<Guid> dependentOnDownloads, string localFile, VideoConversionProfile conversionProfile)
        {
            logger.Trace("AddMergeTask");

            // find tasks by Guid
            IList<Task> downloadTasks = new List<Task>();
            foreach (Guid guid in dependentOnDownloads)
            {
                // First throws if any Guid is not in the list; the URL overload passes no Guid.Empty
                // from a failed AddDownloadTask.
                downloadTasks.Add(tasks.First(t => t.Guid == guid));
            }

            // A merge needs two or more inputs. With one or none, Guid.Empty is returned and
            // nothing new is added.
            if (downloadTasks.Count > 1)
            {
                Task task = new DownloadsMergeTask(downloadTasks, localFile, conversionProfile);
                task.TaskStatusChanged += TaskStatusChanged;

                lock (tasks)
                {
                    tasks.Add(task);
                }

                LogManager.Instance.Add(new LogItem { Type = LogItemType.UserOperation, Description = string.Format(LocExtension.GetString("TaskAddedEvent"), task.Caption), Occured = DateTime.Now });

                return task.Guid;
            }
            
            return Guid.Empty;
        }

        /// <summary>
        /// Adds new conversion task to the queue which converts existing local file to mobile format
        /// </summary>
        /// <param name="filePath">local full file path</param>
        /// <param name="targetFile"></param>
        /// <param name="conversionProfile"></param>
        /// <returns>task identifier</returns>
        public Guid AddConversionTask(string filePath, string targetFile, VideoConversionProfile conversionProfile)
        {
            logger.Trace("AddConversionTasks");

            ConversionTask task;
            // A null targetFile selects the constructor that takes only the source path and the
            // profile.
            if (targetFile != null)
            {
                task = new ConversionTask(filePath, targetFile, conversionProfile);
            }
            else
            {
                task = new ConversionTask(filePath, conversionProfile);
            }

            Guid result = task.Guid;

            task.TaskStatusChanged += TaskStatusChanged;

            task.PriorityIndex = int.MaxValue;
            lock (tasks)
            {
                tasks.Add(task);
            }

            LogManager.Instance.Add(new LogItem { Type = LogItemType.UserOperation, Description = string.Format(LocExtension.GetString("TaskAddedEvent"), task.Caption), Occured = DateTime.Now });

            return result;
        }

        /// <summary>
        /// Adds new conversion tasks to the queue which converts existing local file to mobile format
        /// </summary>
        /// <param name="filePaths">local full file pathes</param>
        /// <returns>task identifiers</returns>
        public Guid[] AddConversionTasks(string[] filePaths, VideoConversionProfile conversionProfile)
        {
            logger.Trace("AddConversionTasks");

            // The result is parallel to filePaths: taskids[i] belongs to filePaths[i]. An empty
            // input gives an empty result.
            Guid[] taskids = new Guid[filePaths.Length];

            for (int i = 0; i < filePaths.Length; i++)
            {
                taskids[i] = AddConversionTask(filePaths[i], null, conversionProfile);
            }

            return taskids;
        }

        /// <summary>
        /// Attached to every task this class creates or loads, so IsActive follows status changes
        /// between timer ticks.
        /// </summary>
        private void TaskStatusChanged(object sender, EventArgs e)
        {
            logger.Trace("TaskStatusChanged");
            CheckActivityStatus();
        }

        public void Dispose()
        {
            logger.Trace("Dispose");

            // The timer is stopped first so that no new tick begins. Suspend then blocks StartTask
            // in a tick that is already running, and Save captures task states before the tasks
            // are disposed.
            downloadsControlTimer.Dispose();

            // stop tasks processing
            Suspend();
            // save tasks
            Save();

            // dispose all tasks
            lock (tasks)
            {
                try
                {
                    // Each task is disposed inside its own try, so one failure does not stop the
                    // rest; the outer catch covers the enumeration itself.
                    foreach (Task task in tasks)
                    {
                        try
                        {
                            task.Dispose();
                        }
                        catch (Exception ex)
                        {
                            logger.TraceException("Dispose", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceException("Dispose", ex);
                }
            }
        }

        /// <summary>
        /// suspends task processing
        /// </summary>
        public void Suspend()
        {
            logger.Trace("Suspend");

            // A counter, not a flag: calls nest, and starts stay blocked until every Suspend has a
            // matching Resume. Two Suspends followed by one Resume leave it at 1, still blocked.
            preventTaskStart++;
        }


        /// <summary>
        /// resumes task processing
        /// </summary>
        public void Resume()
        {
            logger.Trace("Resume");

            // Calling Resume more often than Suspend makes the counter negative, and a later
            // single Suspend then does not block starts.
            preventTaskStart--;
        }

        /// <summary>
        /// stops currently receiving video tasks
        /// </summary>
        public void StopAllActiveTasks()
        {
            logger.Trace("StopAllActiveTasks");

            lock (tasks)
            {
                // Cancels every task in Converting, Prepared, Preparing or Downloading, waits 100
                // ms and checks again, returning only once no task is left in those statuses;
                // tasks in other statuses are untouched. The lock is held for the whole loop, so
                // the timer's Manage* methods cannot start anything until it returns.
                IEnumerable<Task> activeTasks = null;
                do
                {
                    // The Where query is deferred, so the foreach and Count() each re-read the
                    // current statuses.
                    activeTasks = tasks.Where(t => t.Status == Task.TaskStatus.Converting ||
                                                   t.Status == Task.TaskStatus.Prepared ||
                                                   t.Status == Task.TaskStatus.Preparing ||
                                                   t.Status == Task.TaskStatus.Downloading);
                    foreach (Task task in activeTasks)
                    {
                        task.Cancel();
                    }

                    Thread.Sleep(100);
                    
                } while (activeTasks != null && activeTasks.Count() > 0);
            }
        }

        /// <summary>
        /// Suspend count read by StartTask; starts are allowed only while it is 0 or less.
        /// </summary>
        private int preventTaskStart;

        /// <summary>
        /// keep history and repeatable items from been removed
        /// </summary>
        public bool PersisCompletedTasks { get; set; }

        #endregion

        #region Task persistance

        private void Save()
        {
            logger.Trace("Save");

            // Only download tasks are written, so conversion, merge and burning tasks are not
            // restored on the next start. Unless PersisCompletedTasks is set, only downloads that
            // are pending or running are kept.
            try
            {
                // save only download tasks that are pending or in progress, or all of them when completed tasks are persisted
                Type downloadTaskType = typeof (DownloadTask);
                IEnumerable<Task> tasksSnapshot = tasks.Where(t => downloadTaskType.IsInstanceOfType(t) && 
                                                                  (PersisCompletedTasks || 
                                                                  t.Status == Task.TaskStatus.Downloading ||
                                                                  t.Status == Task.TaskStatus.Prepared ||
                                                                  t.Status == Task.TaskStatus.Preparing ||
                                                                  t.Status == Task.TaskStatus.NeedToPrepare));
                if (tasksSnapshot != null)
                {
                    int count = tasksSnapshot.Count();

                    DownloadTaskState[] taskStates = new DownloadTaskState[count];
                    for (int i = 0; i < count; i++)
                    {
                        taskStates[i] = ((DownloadTask) tasksSnapshot.ElementAt(i)).GetState();
                    }

                    // serializing to xml 
                    using (FileStream fileStream = new FileStream(ApplicationSettings.Instance.TaskListLocation, FileMode.Create))
                    {
                        // FileMode.Create replaces any earlier file, so the saved list is exactly
                        // this snapshot; an empty snapshot writes an empty array. Any failure is
                        // logged and swallowed, so Dispose carries on.
                        XmlSerializer xmlFormatter = new XmlSerializer(taskStates.GetType());
                        xmlFormatter.Serialize(fileStream, taskStates);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable save Tasks list", ex);
            }
        }

        private void Load()
        {
            try
            {
                if (File.Exists(ApplicationSettings.Instance.TaskListLocation))
                {
                    logger.Trace("Load");

                    using (FileStream fileStream = new FileStream(ApplicationSettings.Instance.TaskListLocation, FileMode.Open))
                    {
                        // Files of 200 bytes or less are treated as holding no tasks and are not
                        // parsed.
                        if (fileStream.Length > 200)
                        {
                            // desirializing from xml
                            XmlSerializer formatter = new XmlSerializer(typeof(DownloadTaskState[]));
                            DownloadTaskState[] taskStates = (DownloadTaskState[]) formatter.Deserialize(fileStream);

                            if (taskStates != null)
                            {
                                // Starts are suspended while tasks are added, and the count is
                                // restored in finally even if a task fails to build; tasks added
                                // before such a failure stay in the list.
                                Suspend();
                                try
                                {
                                    foreach (DownloadTaskState state in taskStates)
                                    {
                                        Task task = new DownloadTask(state);
                                        task.TaskStatusChanged += TaskStatusChanged;

                                        tasks.Add(task);
                                    }
                                }
                                finally
                                {
                                    Resume();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged, and the manager starts with whatever tasks
                // were added before it.
                logger.DebugException("Unable deserialize Tasks list", ex);
            }
        }

        #endregion

        #region Task Management

        /// <summary>
        /// Cancels and deletes specified task
        /// </summary>
        /// <param name="task">task</param>
        public void DeleteTask(Task task)
        {
            logger.Trace("DeleteTask");

            try
            {
                try
                {
                    // Other tasks first drop this one from their DependsOn lists; an error here is
                    // logged and the deletion continues.
                    var dependentTasks = tasks.Where(t => t.DependsOn.Contains(task));
                    foreach (var dependentTask in dependentTasks)
                    {
                        dependentTask.DependsOn.Remove(task);
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceException("DeleteTask dependentTasks", ex);
                }

                lock (tasks)
                {
                    // Removal renumbers the remaining tasks from 1 through the collection-changed
                    // handler, and the task is disposed only after it has left the list.
                    tasks.Remove(task);
                }
                task.Dispose();
            }
            catch (Exception ex)
            {
                logger.DebugException("DeleteTask", ex);
            }
        }

        /// <summary>
        /// Pauses the task
        /// </summary>
        /// <param name="task">task</param>
        public void PauseTask(Task task)
        {
            logger.Trace("PauseTask");

            try
            {
                // A task that cannot be paused is left alone without error.
                if (task.CanBePaused)
                {
                    task.Pause();
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("PauseTask", ex);
            }
        }

        /// <summary>
        /// Resumes the task
        /// </summary>
        /// <param name="task">task</param>
        public void ResumeTask(Task task)
        {
            logger.Trace("ResumeTask");

            try
            {
                // This does not resume work directly: a resumable task goes back to NeedToPrepare,
                // and the scheduler starts it on a later tick, subject to the limits and, for
                // downloads, the schedule.
                if (task.CanBeResumed)
                {
                    task.Status = Task.TaskStatus.NeedToPrepare;
                }
            }
            catch (Exception ex)
            {
                logger.DebugException("ResumeTask", ex);
            }
        }

        /// <summary>
        /// Changes task priority
        /// </summary>
        /// <param name="task">task</param>
        /// <param name="priorityOperation"></param>
        public void ChangeTaskPriority(Task task, TaskPriorityChange priorityOperation)
        {
            logger.Trace("ChangeTaskPriority");

            switch (priorityOperation)
            {
                case TaskPriorityChange.MoveTop: // place task above all
                    lock(tasks)
                    {
                        // MoveTop gives the chosen task 1 and renumbers the rest from 2 in their
                        // current order; tasks are matched by Guid. With A=1, B=2, C=3, moving C
                        // gives A=2, B=3, C=1. Only PriorityIndex changes, not collection order,
                        // so no TaskListChanged event is raised.
                        int newPriority = 2;
                        IEnumerable<Task> orderedTasks = tasks.OrderBy(t => t.PriorityIndex);
                        foreach (Task item in orderedTasks)
                        {
                            if (item.Guid != task.Guid)
                            {
                                item.PriorityIndex = newPriority++;
                            }
                            else
                            {
                                item.PriorityIndex = 1;
                            }
                        }
                    }
                    break;

                case TaskPriorityChange.MoveUp: // place task above
                    lock (tasks)
                    {
                        // MoveUp swaps with the task that holds the index one lower. It depends on
                        // indices being contiguous from 1, since First throws
                        // InvalidOperationException if no task holds that index. A task already at
                        // 1 stays where it is.
                        int currentPriority = task.PriorityIndex;
                        int newPriority = currentPriority - 1;
                        if (currentPriority > 1)
                        {
                            tasks.First(t => t.PriorityIndex == newPriority).PriorityIndex = currentPriority;
                            task.PriorityIndex = newPriority;
                        }
                    }
                    break;

                case TaskPriorityChange.MoveDown: // place task below
                    lock (tasks)
                    {
                        // MoveDown mirrors MoveUp: it swaps with the task one index higher and
                        // does nothing when the task is already at Count or above.
                        int currentPriority = task.PriorityIndex;
                        int newPriority = currentPriority + 1;
                        if (currentPriority < tasks.Count)
                        {
                            tasks.First(t => t.PriorityIndex == newPriority).PriorityIndex = currentPriority;
                            task.PriorityIndex = newPriority;
                        }
                    }
                    break;

                case TaskPriorityChange.MoveBottom: // place task below all
                    lock (tasks)
                    {
                        // MoveBottom numbers the other tasks from 1 and gives the chosen task
                        // Count. With A=1, B=2, C=3, moving A gives B=1, C=2, A=3.
                        int newPriority = 1;
                        IEnumerable<Task> orderedTasks = tasks.OrderBy(t => t.PriorityIndex);
                        foreach (Task item in orderedTasks)
                        {
                            if (item.Guid != task.Guid)
                            {
                                item.PriorityIndex = newPriority++;
                            }
                            else
                            {
                                item.PriorityIndex = tasks.Count;
                            }
                        }
                    }
                    break;
            }
        }

        #endregion
    }
}
