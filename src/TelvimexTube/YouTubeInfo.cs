using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvimexTube
{
    /// <summary>A loaded video: its streams and the rules that choose among them.</summary>
    public class YouTubeInfo : YouTubeEntry
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly Dictionary<string, Func<EncodingPreferenceArgs, bool>> rules = new Dictionary<string, Func<EncodingPreferenceArgs, bool>>();
        MediaEncoding[] videoEncodings, audioEncodings;

        /// <summary>Every stream the loader found, in the site's order.</summary>
        public List<VideoUrlInfo> Streams { get; } = new List<VideoUrlInfo>();
        public TimeSpan? ExpiresIn { get; set; }
        public ICaptionsDeclaration[] Captions { get; set; } = new ICaptionsDeclaration[0];
        /// <summary>Whether 60 fps streams may be chosen (off by default).</summary>
        public bool Allow60FPS { get; set; }
        /// <summary>Whether video-only streams (paired with an audio stream) may be chosen.</summary>
        public bool AllowAdaptiveVideo { get; set; } = true;

        /// <summary>The containers allowed for video streams, most preferred first (MP4 covers muxed and video-only MP4); null = any.</summary>
        public void SetVideoEncoding(MediaEncoding[] encodings) => videoEncodings = encodings;

        public void SetAudioEncoding(MediaEncoding[] encodings) => audioEncodings = encodings;

        /// <summary>A stream the rule answers false for is not chosen; a rule of the same name is replaced.</summary>
        public void AddEncodingPreferenceRule(string name, Func<EncodingPreferenceArgs, bool> rule) => rules[name] = rule;

        public T GetProperty<T>(string name, T defaultValue) => properties.TryGetValue(name, out var v) && v is T t ? t : defaultValue;

        public void SetProperty(string name, object value) => properties[name] = value;

        int rank(VideoUrlInfo u)
        {
            var list = u.Type == MediaType.Audio ? audioEncodings : videoEncodings;
            return list == null ? 0 : Array.IndexOf(list, u.Encoding == MediaEncoding.WebM ? MediaEncoding.WebM : MediaEncoding.MP4);
        }

        IOrderedEnumerable<VideoUrlInfo> usable(MediaType type) => Streams
            .Where(u => u.Type == type && rank(u) >= 0 && rules.Values.All(r => r(new EncodingPreferenceArgs(u.Type, u.Itag))))
            .OrderBy(rank);

        IEnumerable<VideoUrlInfo> audioStreams => usable(MediaType.Audio).ThenByDescending(u => u.Bitrate);

        IEnumerable<VideoUrlInfo> videoStreams => usable(MediaType.Video)
            .Where(u => (Allow60FPS || !QualityIs60FPS(u.Quality)) && (!QualityNeedsAudio(u) || AllowAdaptiveVideo && audioStreams.Any()));

        /// <summary>The best of the streams' qualities at or below the one asked (Auto: the best), else the lowest.</summary>
        static YouTubeQuality? target(IEnumerable<VideoUrlInfo> streams, YouTubeQuality quality)
        {
            var qs = streams.Select(u => u.Quality).ToList();
            var below = qs.Where(q => quality == YouTubeQuality.Auto || q <= quality).ToList();
            return below.Count > 0 ? below.Max() : qs.Count > 0 ? qs.Min() : null;
        }

        public bool HasQuality(YouTubeQuality quality) => quality == YouTubeQuality.Audio ? audioStreams.Any() : videoStreams.Any(u => u.Quality == quality);

        public YouTubeQuality HighestQuality(YouTubeQuality quality) =>
            quality == YouTubeQuality.Audio && HasQuality(quality) ? quality : target(videoStreams, quality) ?? quality;

        /// <summary>
        /// The stream for a quality, downgraded as HighestQuality does: a muxed one first for Video, a video-only one first
        /// for Adaptive; the audio stream for Audio (quality or link type) and DashAudio (one with an index).
        /// </summary>
        public VideoUrlInfo GetVideoUrlInfo(YouTubeQuality quality, MediaLinkType linkType = MediaLinkType.Video)
        {
            if (quality == YouTubeQuality.Audio || linkType == MediaLinkType.Audio || linkType == MediaLinkType.DashAudio)
            {
                return audioStreams.FirstOrDefault(u => linkType != MediaLinkType.DashAudio || u.IndexRange != null);
            }
            var streams = videoStreams.ToList();
            var q = target(streams, quality);
            return streams.Where(u => u.Quality == q).OrderBy(u => QualityNeedsAudio(u) == (linkType != MediaLinkType.Adaptive)).FirstOrDefault();
        }

        public URLConstructor GetLink(YouTubeQuality quality, MediaLinkType linkType = MediaLinkType.Video) => GetVideoUrlInfo(quality, linkType)?.Url;

        /// <summary>Whether the stream is video without sound, to be paired with an audio stream.</summary>
        public bool QualityNeedsAudio(VideoUrlInfo info) => info != null && info.Type == MediaType.Video && info.Encoding != MediaEncoding.MP4;

        public bool QualityIs60FPS(YouTubeQuality quality) => quality.ToString().Contains("60fps");
    }
}
