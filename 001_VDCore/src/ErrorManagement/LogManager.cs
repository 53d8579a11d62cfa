using System;
using System.Collections.Generic;
using NLog;

namespace VD.Core.ErrorManagement
{
    /// <summary>
    /// The kind of an event of the program's event log.
    /// </summary>
    public enum LogItemType
    {
        Critical,
        Error,
        Information,
        Notification,
        UserOperation,
        Debug
    }

    /// <summary>
    /// One event of the program's event log.
    /// </summary>
    public class LogItem
    {
        public LogItemType Type { get; set; }
        public string Description { get; set; }
        public DateTime Occured { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// The program's event log: keeps the events for the UI and traces each one through NLog.
    /// </summary>
    public class LogManager
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly LogManager instance = new LogManager();
        private readonly List<LogItem> items = new List<LogItem>();

        protected LogManager()
        {
        }

        public static LogManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A copy of the events added so far, oldest first.
        /// </summary>
        public LogItem[] Items
        {
            get
            {
                lock (items)
                {
                    return items.ToArray();
                }
            }
        }

        public void Add(LogItem item)
        {
            lock (items)
            {
                items.Add(item);
            }
            LogLevel level = item.Type == LogItemType.Critical || item.Type == LogItemType.Error ? LogLevel.Error :
                item.Type == LogItemType.Debug ? LogLevel.Debug : LogLevel.Info;
            if (item.Exception != null)
            {
                logger.Log(level, item.Exception, "{0}: {1}", item.Type, item.Description);
            }
            else
            {
                logger.Log(level, "{0}: {1}", item.Type, item.Description);
            }
        }
    }
}
