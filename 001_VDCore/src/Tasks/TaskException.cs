/*
 * Exception that records which task failed, by caption and id, on top of a message and an optional
 * inner exception. The constructors take either a Task, from which Caption and Guid are copied, or
 * the caption and id directly. Message fills the localized "TaskException" template with the id,
 * the caption, and the inner exception's message when there is one, or else this exception's own
 * message.
 */
using System;
using WPFLocalization;

namespace VD.Core.Tasks
{
    public class TaskException : TelmeLinException
    {
        public string TaskCaption { get; set; }
        /// <summary>
        /// Private, so it is read only when Message is built.
        /// </summary>
        private Guid TaskGuid { get; set; }
        public TaskException(Task task, string message) : base(message)
        {
            TaskCaption = task.Caption;
            TaskGuid = task.Guid;
        }
        public TaskException(Task task, string message, Exception innerException) : base(message, innerException)
        {
            TaskCaption = task.Caption;
            TaskGuid = task.Guid;
        }
        public TaskException(string taskCaption, Guid taskGuid, string message) : base(message)
        {
            TaskCaption = taskCaption;
            TaskGuid = taskGuid;
        }

        public TaskException(string taskCaption, Guid taskGuid, string message, Exception innerException) : base(message, innerException)
        {
            TaskCaption = taskCaption;
            TaskGuid = taskGuid;
        }

        /// <summary>
        /// Prefers the inner exception's message because that carries the underlying cause. For
        /// example, a wrapped FileNotFoundException shows its own text next to the task's id and
        /// caption.
        /// </summary>
        public override string Message
        {
            get
            {
                if (InnerException != null)
                {
                    return string.Format(LocExtension.GetString("TaskException"), TaskGuid, TaskCaption, InnerException.Message);
                }
                return string.Format(LocExtension.GetString("TaskException"), TaskGuid, TaskCaption, base.Message);
            }
        }
    }
}
