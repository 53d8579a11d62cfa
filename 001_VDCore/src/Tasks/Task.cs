/*
 * Abstract base for tasks such as ConversionTask and BurningTask, exposing their state as WPF
 * dependency properties for data binding. Most setters update a backing field and then call
 * SetValue inside Dispatcher.Invoke, so they can be called from worker threads while the
 * dependency property changes on the object's own thread. Status keeps a separate internal copy
 * for reads off that thread, recomputes StatusInfo through GetStatusString on every change and
 * raises TaskStatusChanged on the calling thread. Subclasses supply Invoke, Cancel, Pause,
 * Dispose, CanDownload and Progress, and IsWorking derives from Status whether a task is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using VD.Core.VideoConversion;

namespace VD.Core.Tasks
{
    /// <summary>
    /// Base class for Download tasks
    /// </summary>
    public abstract class Task : DependencyObject, IDisposable
    {
        /// <summary>
        /// Status of task ( ready, ended with error, ended, canceled, converting)
        /// </summary>
        public enum TaskStatus
        {
            /// <summary>
            /// the downloading video url should be detected and set for this task as DownloadUrl property
            /// </summary>
            NeedToPrepare = 0,
            /// <summary>
            /// the downloading video url is detecting right now and will be available soon
            /// </summary>
            Preparing,

            /// <summary>
            /// The statuses listed in workingStatuses count as working; NeedToPrepare, Paused,
            /// Canceled, Ended, EndedWithError and PendingDownload do not.
            /// </summary>
            WaitingForReconnect,

            Prepared,
            Downloading,
            Converting,
            Canceling,
            Pausing,
            Paused,
            Canceled,
            Ended,
            EndedWithError,
            Formatting,
            Burning,
            PendingDownload,
        }

        /// <summary>
        /// Backing copy read by the Caption getter, so the caption can be read without touching the
        /// dependency property.
        /// </summary>
        private String caption;

        /// <summary>
        /// Plain copy of the status, written before the dispatched SetValue, so Status and
        /// IsWorking can be read from worker threads such as BackgroundWorker.DoWork.
        /// </summary>
        private TaskStatus internalStatus;
        internal TaskStatus InternalStatus
        {
            get { return internalStatus; }
            private set
            {
                internalStatus = value;
            }
        }

        /// <summary>
        /// Defaults to Int32.MaxValue, the same value the priorityIndex field starts with.
        /// </summary>
        public static readonly DependencyProperty PriorityIndexProperty = DependencyProperty.Register("PriorityIndex", typeof(Int32), typeof(Task), new PropertyMetadata(Int32.MaxValue));

        /// <summary>
        /// Set once in the constructor to a new Guid for each task.
        /// </summary>
        public static readonly DependencyProperty GuidProperty = DependencyProperty.Register("Guid", typeof(Guid), typeof(Task));

        /// <summary>
        /// Status of task ( ready, ended with error, ended, canceled, converting)
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(TaskStatus), typeof(Task), new PropertyMetadata(TaskStatus.NeedToPrepare));

        /// <summary>
        /// The percent during conversion or downloading ( can not be negative ).
        /// </summary>
        public static readonly DependencyProperty PercentOfCompletionProperty = DependencyProperty.Register("PercentOfCompletion", typeof(Double), typeof(Task), new PropertyMetadata(0.0));

        /// <summary>
        /// The type of task. 
        /// </summary>
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type", typeof(String), typeof(Task));

        /// <summary>
        /// The path of a file on hard drive where is the result of conversion
        /// </summary>
        public static readonly DependencyProperty ResultFileProperty = DependencyProperty.Register("ResultFile", typeof(String), typeof(Task));

        /// <summary>
        /// custom description of task ( it can be video caption or file(url) 
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(String), typeof(Task));

        /// <summary>
        /// Selected Conversion profile(Convert to iPod, iPhone, etc..)
        /// </summary>
        public static readonly DependencyProperty OutputProfileProperty = DependencyProperty.Register("OutputProfile", typeof(VideoConversionProfile), typeof(Task));

        /// <summary>
        /// Holds text computed by GetStatusString; the value assigned through the StatusInfo
        /// property is ignored.
        /// </summary>
        public static readonly DependencyProperty StatusInfoProperty = DependencyProperty.Register("StatusInfo", typeof(String), typeof(Task));

        public static readonly DependencyProperty OriginalFileSizeProperty = DependencyProperty.Register("OriginalFileSize", typeof(Int64), typeof(Task));

        /// <summary>
        /// Occurs when status of task was changed.
        /// </summary>
        public event EventHandler TaskStatusChanged;

        /// <summary>
        /// Flag if this task is working right now (in one the status which indicates the work Working, Downloading, Converting ...)
        /// </summary>
        private TaskStatus[] workingStatuses = new TaskStatus[] {   TaskStatus.Converting, 
                                                                    TaskStatus.Preparing,                               
                                                                    TaskStatus.Prepared,
                                                                    TaskStatus.Canceling,
                                                                    TaskStatus.Pausing,
                                                                    TaskStatus.Formatting,
                                                                    TaskStatus.Burning,
                                                                    TaskStatus.Downloading,
                                                                    TaskStatus.WaitingForReconnect};

        /// <summary>
        /// List of tasks this task depends on
        /// </summary>
        protected TaskGroup dependsOnList = new TaskGroup();

        /// <summary>
        /// Mirror of ResultFile returned by ResultFileSafe, so it can be read off the dispatcher
        /// thread.
        /// </summary>
        private String resultFile;

        /// <summary>
        /// Selected Conversion profile(Convert to iPod, iPhone, etc..)
        /// </summary>
        protected VideoConversionProfile conversionProfile;

        /// <summary>
        /// The same as the PriorityIndexProperty default.
        /// </summary>
        private Int32 priorityIndex = Int32.MaxValue;

        /// <summary>
        /// The getter returns the field, so it works from any thread; the setter blocks until the
        /// dispatcher has updated both copies.
        /// </summary>
        public Int32 PriorityIndex
        {
            get { return this.priorityIndex; }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    this.priorityIndex = value;
                    this.SetValue(PriorityIndexProperty, value);
                }, null);
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Task()
        {
            // The Dispatcher here belongs to the creating thread, so that thread owns every
            // dependency property of the task.
            Guid = Guid.NewGuid();
            Status = TaskStatus.NeedToPrepare;
        }

        public Guid Guid
        {
            get { return (Guid)GetValue(GuidProperty); }
            // Not dispatched, because the constructor is its only caller and runs on the owning
            // thread.
            private set
            {
                SetValue(GuidProperty, value);
            }
        }

        public TaskStatus Status
        {
            get { return InternalStatus; }
            // Order matters: the internal copy first, then the dependency property and StatusInfo
            // on the dispatcher thread, with Invoke blocking until done, then the event; the empty
            // string handed to StatusInfo is discarded and the text recomputed from the new
            // status.
            set
            {
                InternalStatus = value;
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(StatusProperty, value);
                    StatusInfo = string.Empty;

                }, null);
                // Raised on the thread that set Status, which for ConversionTask may be its worker
                // thread, so handlers touching UI must dispatch themselves.
                if (TaskStatusChanged != null)
                {
                    TaskStatusChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Gets or sets the percent of completion
        /// </summary>
        /// <value>The percent of completion.</value>
        public double PercentOfCompletion
        {
            // Reads the dependency property directly, so unlike Status it throws when read from a
            // thread other than the owner, since GetValue checks thread access.
            get { return (double)GetValue(PercentOfCompletionProperty); }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(PercentOfCompletionProperty, value);

                }, null);
            }
        }

        /// <summary>
        /// Gets or sets the type of the task.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            get { return (string)GetValue(TypeProperty); }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(TypeProperty, value);

                }, null);
            }
        }

        /// <summary>
        /// Gets or sets the result file.
        /// </summary>
        /// <value>The result file.</value>
        public string ResultFile
        {
            get { return (string)GetValue(ResultFileProperty); }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    resultFile = value;
                    SetValue(ResultFileProperty, value);

                }, null);
            }
        }

        /// <summary>
        /// Returns the field instead of GetValue, so it can be read from any thread.
        /// </summary>
        public string ResultFileSafe
        {
            get
            {
                return resultFile;
            }
        }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption
        {
            // Reads the backing field, so it works from any thread.
            get { return caption; }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    caption = value;
                    SetValue(CaptionProperty, value);
                }, null);
            }
        }

        public VideoConversionProfile OutputProfile
        {
            get { return (VideoConversionProfile)GetValue(OutputProfileProperty); }
            set
            {
                // The field is written before dispatching, so subclasses can use conversionProfile
                // at once; inside the dispatch the extension of SpecifiedTargetFile is replaced by
                // FileFormat, turning "a.flv" into "a.mp4", while a null SpecifiedTargetFile stays
                // null.
                conversionProfile = value;
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(OutputProfileProperty, value);
                    SpecifiedTargetFile = System.IO.Path.ChangeExtension(SpecifiedTargetFile, "." + conversionProfile.FileFormat);

                }, null);
            }
        }

        public bool IgnoreSchedule { get; set; }

        /// <summary>
        /// Subclasses set it; OutputProfile replaces its extension whenever the profile changes.
        /// </summary>
        public virtual string SpecifiedTargetFile { get; protected set; }

        public string StatusInfo
        {
            get
            {
                return (string)GetValue(StatusInfoProperty);
            }
            // Private because Status is its only writer; the value passed in is not used.
            private set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(StatusInfoProperty, GetStatusString());
                }, null);
            }
        }

        /// <summary>
        /// Set by subclasses each time Invoke is called.
        /// </summary>
        public DateTime LastInvokeTime { get; protected set; }

        /// <summary>
        /// Reads Status, which is backed by the internal copy, so it can be checked from worker
        /// threads.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return workingStatuses.Contains(Status);
            }
        }

        /// <summary>
        /// Defaults to false; subclasses that support pausing override this and CanBeResumed.
        /// </summary>
        public virtual bool CanBePaused
        {
            get
            {
                return false;
            }
        }


        public virtual bool CanBeResumed
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Maps finished and transient statuses to localized resource strings; Downloading,
        /// WaitingForReconnect and any other value such as PendingDownload use the subclass's
        /// Progress text instead.
        /// </summary>
        private string GetStatusString()
        {
            string result = string.Empty;

            switch (Status)
            {
                case (TaskStatus.EndedWithError):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusError");
                    break;
                case (TaskStatus.NeedToPrepare):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusNeedToPrepare");
                    break;
                case (TaskStatus.Canceled):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusCanceled");
                    break;
                case (TaskStatus.Ended):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusDone");
                    break;
                case (TaskStatus.Converting):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusConverting");
                    break;
                case (TaskStatus.Preparing):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusPreparing");
                    break;
                case (TaskStatus.Prepared):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusPrepared");
                    break;
                case (TaskStatus.Canceling):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusCanceling");
                    break;
                case (TaskStatus.Pausing):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusPausing");
                    break;
                case (TaskStatus.Paused):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusPaused");
                    break;
                case (TaskStatus.Formatting):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusFormatting");
                    break;
                case (TaskStatus.Burning):
                    result = WPFLocalization.LocExtension.GetString("VideoItemStatusBurning");
                    break;
                case (TaskStatus.Downloading):
                    result = Progress;
                    break;
                case (TaskStatus.WaitingForReconnect):
                    result = Progress;
                    break;
                default:
                    result = Progress;
                    break;
            }
            return result;

        }


        /// <summary>
        /// Every assignment adds a critical log item, including null; burning tasks are described
        /// by their disc title, all other tasks by SpecifiedTargetFile.
        /// </summary>
        public Exception LastError
        {
            get
            {
                return lastError;
            }
            protected set
            {
                this.lastError = value;
                if (this is VD.Core.Tasks.BurningTask)
                {
                    VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                    {
                        Type = VD.Core.ErrorManagement.LogItemType.Critical,
                        Description = string.Format(WPFLocalization.LocExtension.GetString("DVDBurningFailed"), ((this as BurningTask).DiscTitle)),
                        Occured = DateTime.Now,
                        Exception = this.lastError
                    });
                }
                else
                {
                    VD.Core.ErrorManagement.LogManager.Instance.Add(new VD.Core.ErrorManagement.LogItem()
                    {
                        Type = VD.Core.ErrorManagement.LogItemType.Critical,
                        Description = string.Format(WPFLocalization.LocExtension.GetString("TaskErrorEvent"), SpecifiedTargetFile),
                        Occured = DateTime.Now,
                        Exception = this.lastError
                    });
                }
            }
        }

        private Exception lastError = null;

        /// <summary>
        /// Invokes this task.
        /// </summary>
        public abstract void Invoke();

        /// <summary>
        /// Cancels this task.
        /// </summary>
        public abstract void Cancel();

        public abstract bool CanDownload { get; }

        public abstract void Pause();

        /// <summary>
        /// Declared abstract so every subclass provides its own IDisposable cleanup.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// The original size of file without conversion
        /// </summary>
        public long OriginalFileSize
        {
            // Like PercentOfCompletion, the getter uses GetValue and so must be read on the owning
            // thread.
            get { return (long)GetValue(OriginalFileSizeProperty); }
            set
            {
                this.Dispatcher.Invoke((ThreadStart)delegate
                {
                    SetValue(OriginalFileSizeProperty, value);

                }, null);
            }
        }

        /// <summary>
        /// The progress of task in text form (Downloading and converting)
        /// </summary>
        public abstract String Progress { get; }

        /// <summary>
        /// List of tasks this task depends on
        /// </summary>
        public TaskGroup DependsOn
        {
            // Returns the list instance itself, so callers add and remove dependencies on it
            // directly.
            get { return dependsOnList; }
        }
    }
}
