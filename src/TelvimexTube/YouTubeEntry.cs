using System;

namespace TelvimexTube
{
    /// <summary>A video as lists show it.</summary>
    public class YouTubeEntry
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string AuthorDisplayName { get; set; }
        public TimeSpan Duration { get; set; }
        public VideoProjection Projection { get; set; }
        public EntryThumbnails Thumbnails => new EntryThumbnails(ID);
    }

    /// <summary>The site's thumbnail addresses of a video id.</summary>
    public class EntryThumbnails(string id)
    {
        public Uri this[ThumbnailQuality quality] =>
            new Uri($"https://www.youtube.com/vi/{id}/{(quality == ThumbnailQuality.Max ? "maxresdefault" : "hqdefault")}.jpg");
    }

    public interface ICaptionsDeclaration
    {
        string LanguageCode { get; }
        Uri Url { get; }
    }

    public record CaptionsDeclaration(string LanguageCode, Uri Url) : ICaptionsDeclaration;

    /// <summary>An inclusive byte range.</summary>
    public readonly record struct UrlRange(ulong Start, ulong End)
    {
        public long Length => (long)(End - Start) + 1;
    }

    /// <summary>What an encoding preference rule judges: a stream's type and itag.</summary>
    public record EncodingPreferenceArgs(MediaType Type, int Itag);

    /// <summary>One stream of a video.</summary>
    public class VideoUrlInfo
    {
        public URLConstructor Url { get; set; }
        public int Itag { get; set; }
        public string Mime { get; set; }
        public string Codecs { get; set; }
        public uint Bitrate { get; set; }
        public int? FPS { get; set; }
        public System.Drawing.Size? Size { get; set; }
        public UrlRange? InitRange { get; set; }
        public UrlRange? IndexRange { get; set; }
        public YouTubeQuality Quality { get; set; }
        public MediaType Type => Mime.StartsWith("audio") ? MediaType.Audio : MediaType.Video;
        public MediaEncoding Encoding => ItagMap.GetEncoding(this);
    }
}
