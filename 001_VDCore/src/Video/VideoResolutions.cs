namespace VD.Core.Video
{
	/// <summary>
	/// Stream qualities of YouTube's formats, on the scale of VideoStreamQuality: larger is better,
	/// and a profile takes the best stream up to the VideoQuality level above its own (Low takes up
	/// to 100, Normal up to 1000, High all). The values sit among the plain numbers the
	/// downloaders use: 1 (3GP 176x144), 6 (FLV 640x360), 103 (FLV 480x360) and 1000 (other
	/// sites' HD). Named by their line count where that fits.
	/// </summary>
	public enum VideoResolutions
	{
		/// <summary>3GP 176x144 with AAC sound, just above the plain 3GP stream (1).</summary>
		FLV_Low = 2,
		/// <summary>FLV 320x240, "small"; a Low profile still takes it.</summary>
		FLV_Standard = 5,
		/// <summary>MP4 480x360, the stream YouTube calls "medium".</summary>
		MP4_Low = 100,
		/// <summary>FLV 854x480.</summary>
		FLV_Normal = 480,
		/// <summary>MP4 1280x720; a Normal profile takes it, like other sites' HD (1000).</summary>
		HD720 = 720,
		/// <summary>MP4 1920x1080; only a High profile takes it.</summary>
		MP4_High = 1080,
		/// <summary>MP4 in the original size, up to 4096x3072.</summary>
		Mp4_Max = 3072
	}
}
