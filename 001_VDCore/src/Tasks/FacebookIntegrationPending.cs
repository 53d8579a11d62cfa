using System;

namespace VD.Core.Integration
{
    /// <summary>
    /// TEMPORARY, for the tasks branch only: Integration/FacebookIntegrationOption.xaml.cs is
    /// still out of the build, and DownloadTask calls its PublishVideoEvent. Delete this file
    /// when that file enters the build (the two then clash on PublishVideoEvent).
    /// </summary>
    public partial class FacebookIntegrationOption
    {
        public static void PublishVideoEvent(String url, String caption, Boolean checkPostMyActivityParam)
        {
        }
    }
}
