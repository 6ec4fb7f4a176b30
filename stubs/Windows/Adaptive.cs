// Stand-in for the Windows media APIs: Windows.Media.Streaming.Adaptive, a DASH (MPD) source read with System.Xml
// whose opening downloads each adaptation set's initialization range and first segment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Streaming.Adaptive
{
    /// <summary>
    /// Only three of the platform's creation statuses exist in this stub, so failures the platform
    /// reports as ManifestDownloadFailure or UnknownFailure have no value here.
    /// </summary>
    public enum AdaptiveMediaSourceCreationStatus { Success, ManifestParseFailure, UnsupportedManifestContentType }

    public class AdaptiveMediaSourceCreationResult
    {
        public AdaptiveMediaSourceCreationStatus Status { get; internal set; }
        public AdaptiveMediaSource MediaSource { get; internal set; }
        public Exception ExtendedError { get; internal set; }
    }

    public class AdaptiveMediaSourceDownloadResult
    {
        public Uri ResourceUri { get; set; }
        public IInputStream InputStream { get; set; }
        public string ContentType { get; set; }
        public ulong? ResourceByteRangeOffset { get; set; }
        public ulong? ResourceByteRangeLength { get; set; }
    }

    public class AdaptiveMediaSourceDownloadRequestedEventArgs
    {
        readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        int pending = 1;
        public Uri ResourceUri { get; internal set; }
        public ulong? ResourceByteRangeOffset { get; internal set; }
        public ulong? ResourceByteRangeLength { get; internal set; }
        public AdaptiveMediaSourceDownloadResult Result { get; } = new();

        public Deferral GetDeferral()
        {
            Interlocked.Increment(ref pending);
            return new Deferral(() => Release());
        }

        internal Task Release()
        {
            if (Interlocked.Decrement(ref pending) == 0)
                done.TrySetResult(true);
            return done.Task;
        }
    }

    /// <summary>
    /// These three event-argument classes carry no properties in this stub, unlike the platform's,
    /// which describe the resource or diagnostic involved.
    /// </summary>
    public class AdaptiveMediaSourceDownloadCompletedEventArgs { }
    public class AdaptiveMediaSourceDownloadFailedEventArgs { }
    public class AdaptiveMediaSourceDiagnosticAvailableEventArgs { }

    public class AdaptiveMediaSourceDiagnostics
    {
        public event TypedEventHandler<AdaptiveMediaSourceDiagnostics, AdaptiveMediaSourceDiagnosticAvailableEventArgs> DiagnosticAvailable;
        internal void Raise() => DiagnosticAvailable?.Invoke(this, new());
    }

    public class AdaptiveMediaSource
    {
        sealed class Representation
        {
            public uint Bandwidth, Width, Height;
            public double FrameRate;
            public Uri Url;
            public ulong[] Init, First;
        }

        static readonly XNamespace Ns = "urn:mpeg:dash:schema:mpd:2011";
        readonly TimeSpan duration;
        readonly List<Representation[]> sets;

        AdaptiveMediaSource(TimeSpan duration, List<Representation[]> sets)
        {
            this.duration = duration;
            this.sets = sets;
        }

        public uint? DesiredMinBitrate { get; set; }
        public uint? DesiredMaxBitrate { get; set; }
        public uint? InitialBitrate { get; set; }
        public ulong InboundBitsPerSecond { get; private set; }
        public uint CurrentPlaybackBitrate { get; private set; }
        public AdaptiveMediaSourceDiagnostics Diagnostics { get; } = new();
        public event TypedEventHandler<AdaptiveMediaSource, AdaptiveMediaSourceDownloadRequestedEventArgs> DownloadRequested;
        public event TypedEventHandler<AdaptiveMediaSource, AdaptiveMediaSourceDownloadCompletedEventArgs> DownloadCompleted;
        public event TypedEventHandler<AdaptiveMediaSource, AdaptiveMediaSourceDownloadFailedEventArgs> DownloadFailed;

        /// <summary>Reads an MPD; succeeds when some representation has a BaseURL (resolved against baseUri).</summary>
        public static async Task<AdaptiveMediaSourceCreationResult> CreateFromStreamAsync(IInputStream stream, Uri baseUri, string contentType)
        {
            // Only DASH manifests are accepted in this stub; the platform's AdaptiveMediaSource
            // also opens HLS manifests.
            if (contentType != "application/dash+xml")
                return Fail(AdaptiveMediaSourceCreationStatus.UnsupportedManifestContentType, new NotSupportedException("Unsupported manifest content type: " + contentType));
            try
            {
                var mpd = (await XDocument.LoadAsync(stream.AsStreamForRead(), LoadOptions.None, CancellationToken.None)).Root;
                if (mpd.Name != Ns + "MPD")
                    throw new FormatException("The root element is not a DASH MPD: " + mpd.Name);
                var sets = mpd.Elements(Ns + "Period").Take(1).Elements(Ns + "AdaptationSet").Select(set => set.Elements(Ns + "Representation")
                    .Select(r => new Representation
                    {
                        Bandwidth = UInt(r, set, "bandwidth"),
                        Width = UInt(r, set, "width"),
                        Height = UInt(r, set, "height"),
                        FrameRate = (double?)r.Attribute("frameRate") ?? (double?)set.Attribute("frameRate") ?? 0,
                        Url = (r.Element(Ns + "BaseURL") ?? set.Element(Ns + "BaseURL")) is XElement b ? new Uri(baseUri, b.Value.Trim()) : null,
                        Init = Range(r.Descendants(Ns + "Initialization").FirstOrDefault()?.Attribute("range")),
                        First = Range(r.Descendants(Ns + "SegmentURL").FirstOrDefault()?.Attribute("mediaRange")),
                    }).Where(r => r.Url != null).ToArray()).Where(s => s.Length > 0).ToList();
                if (sets.Count == 0)
                    throw new FormatException("The manifest has no representation with a BaseURL.");
                var d = (string)mpd.Attribute("mediaPresentationDuration");
                return new() { MediaSource = new AdaptiveMediaSource(d == null ? TimeSpan.Zero : XmlConvert.ToTimeSpan(d), sets) };
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is UriFormatException || e is OverflowException)
            {
                return Fail(AdaptiveMediaSourceCreationStatus.ManifestParseFailure, e);
            }
        }

        static AdaptiveMediaSourceCreationResult Fail(AdaptiveMediaSourceCreationStatus status, Exception e) => new() { Status = status, ExtendedError = e };

        static uint UInt(XElement r, XElement set, string name) => (uint?)r.Attribute(name) ?? (uint?)set.Attribute(name) ?? 0;

        static ulong[] Range(XAttribute a)
        {
            var p = a?.Value.Split('-');
            return p == null ? null : new[] { ulong.Parse(p[0]), ulong.Parse(p[1]) - ulong.Parse(p[0]) + 1 };
        }

        /// <summary>Downloads each set's chosen representation (InitialBitrate's, else the first): duration, natural size
        /// and frame rate. One without initialization and segment ranges is opened as a plain URI: its first byte.</summary>
        internal async Task<(TimeSpan, uint, uint, double)> OpenAsync()
        {
            var clock = Stopwatch.StartNew();
            ulong bytes = 0;
            uint rate = 0, width = 0, height = 0;
            double fps = 0;
            foreach (var set in sets)
            {
                var r = set.FirstOrDefault(x => x.Bandwidth == InitialBitrate) ?? set[0];
                rate += r.Bandwidth;
                if (r.Width > 0)
                    (width, height) = (r.Width, r.Height);
                if (r.FrameRate > 0)
                    fps = r.FrameRate;
                if (r.Init == null && r.First == null)
                    bytes += (ulong)(await MediaEngine.Fetch(r.Url, 0, 1)).Length;
                if (r.Init != null)
                    bytes += await Download(r.Url, r.Init);
                if (r.First != null)
                    bytes += await Download(r.Url, r.First);
            }
            CurrentPlaybackBitrate = rate;
            InboundBitsPerSecond = (ulong)(bytes * 8 / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
            return (duration, width, height, fps);
        }

        async Task<ulong> Download(Uri uri, ulong[] range)
        {
            try
            {
                var args = new AdaptiveMediaSourceDownloadRequestedEventArgs { ResourceUri = uri, ResourceByteRangeOffset = range[0], ResourceByteRangeLength = range[1] };
                DownloadRequested?.Invoke(this, args);
                await args.Release();
                var result = args.Result;
                byte[] data;
                if (result.InputStream != null)
                    using (var s = result.InputStream.AsStreamForRead())
                    using (var m = new MemoryStream())
                    {
                        await s.CopyToAsync(m);
                        data = m.ToArray();
                    }
                else
                    data = await MediaEngine.Fetch(result.ResourceUri ?? uri,
                        result.ResourceByteRangeOffset ?? range[0], result.ResourceByteRangeLength ?? range[1]);
                DownloadCompleted?.Invoke(this, new());
                return (ulong)data.Length;
            }
            catch
            {
                DownloadFailed?.Invoke(this, new());
                Diagnostics.Raise();
                throw;
            }
        }
    }
}
