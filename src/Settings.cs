namespace myTube.Playback
{
    /// <summary>
    /// The app's playback settings the handlers read. Null means the default.
    /// </summary>
    public static class Settings
    {
        public static bool? UseAdaptiveMediaSource { get; set; }
        public static int? OpenVideoRetryCount { get; set; }
        public static bool? LoadInfoAllMethods { get; set; }
    }

    /// <summary>
    /// Settings shared with the app's background process.
    /// </summary>
    public static class SharedSettings
    {
        public static bool SwitchTo24Hz { get; set; }
        public static bool XboxMultiProcessBackgroundAudio { get; set; }
    }

    public class VideoHandlerSettings
    {
        public bool? ManuallyLoadAdaptiveMedia { get; set; }
    }
}
