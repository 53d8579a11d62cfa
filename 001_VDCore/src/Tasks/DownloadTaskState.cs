/*
 * Holds one download task's settings and progress as plain auto-properties with no logic. These
 * cover the source info, target file, segment count, page URL and conversion profile, plus the
 * status, temporary file, downloaded bytes and expected size.
 */
using System;
using NLog;
using VD.Core.ErrorManagement;
using VD.Core.Protocols;
using VD.Core.Video;
using VD.Core.VideoConversion;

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
