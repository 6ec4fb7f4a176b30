namespace TelvimexTube
{
    public enum YouTubeQuality
    {
        Auto, Saved, Audio, Q144p, Q240p, Q360p, Q480p, Q720p, Q720p60fps, Q720p60fpsHdr, Q1080p, Q1080p60fps, Q1080p60fpsHdr,
        Q1440p, Q1440p60fps, Q1440p60fpsHdr, Q2160p, Q2160p60fps, Q2160p60fpsHdr, Q2880p, Q3072p, Q4320p
    }

    /// <summary>MP4 = muxed MP4, Video0TrackMP4 = video-only MP4, WebM = video-only WebM.</summary>
    public enum MediaEncoding { MP4, Video0TrackMP4, WebM, Audio }

    public enum MediaLinkType { Video, Audio, Adaptive, DashAudio }

    public enum MediaType { Video, Audio }

    public enum ThumbnailQuality { High, Max }

    public enum VideoProjection { Normal, Spherical }

    public enum TransferType { Video, Background }
}
