using System;
using NLog;
using VD.Core.ErrorManagement;
using VD.Core.FilesOperations;
using VD.Core.Protocols;
using VD.Core.Settings;
using VD.Core.Statistics;
using VD.Core.Video;
using VD.Core.VideoConversion;
using VD.Core.Schedule;
using VD.Core.ResourceSplitters;
using VD.Core.ResourceJoiners;
using VD.Core.Utils;

namespace VD.Core.Tasks
{
  public class DownloadTaskState
  {
    public InitialResourceInfo VideoResourceInfo { get; set; }
    public string SpecifiedTargetFile { get; set; }
    public int SegmentsCount { get; set; }
    public string VideoPageURL { get; set; }
    public VideoConversionProfile OutputProfile { get; set; }
    public string Type { get; set; }

    public string StatusInfo { get; set; }
    public Task.TaskStatus Status { get; set; }
    public string TempFile { get; set; }
    public long DownloadedBytes { get; set; }
    public bool IgnoreSchedule { get; set; }
    public long ExpectedFileSize { get; set; }
  }
}
