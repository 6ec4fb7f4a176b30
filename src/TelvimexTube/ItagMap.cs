using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelvimexTube
{
    /// <summary>Encoding and frame rate of the site's itags.</summary>
    public static class ItagMap
    {
        static readonly Dictionary<int, (MediaEncoding Encoding, int Fps)> map = new Dictionary<int, (MediaEncoding, int)>
        {
            [18] = (MediaEncoding.MP4, 30),
            [22] = (MediaEncoding.MP4, 30),
            [135] = (MediaEncoding.Video0TrackMP4, 30),
            [136] = (MediaEncoding.Video0TrackMP4, 30),
            [137] = (MediaEncoding.Video0TrackMP4, 30),
            [299] = (MediaEncoding.Video0TrackMP4, 60),
            [248] = (MediaEncoding.WebM, 30),
            [140] = (MediaEncoding.Audio, 0),
        };

        /// <summary>By itag, else from the MIME type and codecs.</summary>
        public static MediaEncoding GetEncoding(VideoUrlInfo info) =>
            map.TryGetValue(info.Itag, out var e) ? e.Encoding
            : info.Type == MediaType.Audio ? MediaEncoding.Audio
            : info.Mime.EndsWith("webm") ? MediaEncoding.WebM
            : info.Codecs?.Contains(',') == true ? MediaEncoding.MP4 : MediaEncoding.Video0TrackMP4;

        /// <summary>Whether the itag is a separate video or audio stream (not muxed).</summary>
        public static bool IsAdaptive(int itag) => map.TryGetValue(itag, out var e) && e.Encoding != MediaEncoding.MP4;

        /// <summary>Frames per second of a video itag (30 when unknown).</summary>
        public static int GetFramerate(int itag) => map.TryGetValue(itag, out var e) && e.Fps > 0 ? e.Fps : 30;
    }

    /// <summary>Details of a stream's file.</summary>
    public class MediaFileDetails
    {
        public double FramesPerSecond { get; set; }

        public static Task<MediaFileDetails> GetFromYouTubeInfo(URLConstructor link) =>
            Task.FromResult(new MediaFileDetails { FramesPerSecond = ItagMap.GetFramerate(int.Parse(link["itag"])) });
    }
}
