/*
 * Checks the DASH manifest provider against streams served by the test host. Streams loads one
 * sample's info and picks its 720p video and DASH audio entries. Each test then has the provider
 * build a manifest object, write it as MPD XML, turn it into an adaptive media source or serve it
 * over local HTTP. Sidx assembles raw box bytes so the box reader's index parsing can be checked
 * without the network. Play opens a source in a player and returns only once the segment downloads
 * it asked for have completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using myTube.Playback.Helpers;
using Telvimex.Media.Adaptive;
using TelvimexTube;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Xunit;

public class DashTests
{
    /// <summary>
    /// Starts the test host before loading, since the info and both streams come from it. The two
    /// entries returned belong to the same info.
    /// </summary>
    static async Task<(YouTubeInfo, VideoUrlInfo, VideoUrlInfo)> Streams()
    {
        TestHost.Start();
        var info = await new VideoInfoLoader().LoadInfo("tvxSample01", false, true);
        return (info, info.GetVideoUrlInfo(YouTubeQuality.Q720p, MediaLinkType.Adaptive), info.GetVideoUrlInfo(YouTubeQuality.Q720p, MediaLinkType.DashAudio));
    }

    [Fact]
    public async Task GetManifest_VideoAndAudio_SegmentsFromSidx()
    {
        var (info, video, audio) = await Streams();
        using var p = new DashManifestProvider();
        // With a decimal comma, the stream's "dur" of "212.000" still reads as seconds.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var m = await p.GetManifest(info, video, audio);

        Assert.Equal(TimeSpan.FromSeconds(212), m.MediaPresentationDuration);
        var sets = m.Periods.Single().AdaptationSets;
        Assert.Equal(new[] { "video/mp4", "audio/mp4" }, sets.Select(a => a.MimeType));
        foreach (var (set, url) in sets.Zip(new[] { video, audio }))
        {
            var l = set.Representations.Single().SegmentList;
            // Both streams of this sample share an initialization range of bytes 0 through 599,
            // inclusive.
            Assert.Equal("0-599", l.Initialization.Range.ToString());
            Assert.Equal(1000, l.Timescale);
            // Ranges start right after the index and follow each other.
            var next = url.IndexRange.Value.End + 1;
            foreach (var u in l.SegmentURLs)
            {
                // Ranges are inclusive, so each one starts one byte past the previous end; an
                // index ending at byte 999 would put the first segment at 1000.
                Assert.Equal(next, u.MediaRange.Start);
                next = u.MediaRange.End + 1;
            }
            var s = l.SegmentTimeline.Single().S;
            Assert.Equal(l.SegmentURLs.Count, s.Count);
            // At timescale 1000 each S duration counts milliseconds, so the 212-second stream sums
            // to 212000. One S entry per segment URL keeps the timeline and the byte ranges
            // paired.
            Assert.Equal(212000, s.Sum(x => x.Duration));
        }
    }

    [Fact]
    public async Task GetManifestStream_WritesStaticMpd()
    {
        var (info, video, audio) = await Streams();
        using var p = new DashManifestProvider();
        using var s = await p.GetManifestStream(info, video, audio);
        var mpd = XDocument.Load(s.AsStreamForRead()).Root;
        XNamespace ns = "urn:mpeg:dash:schema:mpd:2011";

        Assert.Equal(ns + "MPD", mpd.Name);
        Assert.Equal("static", (string)mpd.Attribute("type"));
        Assert.Equal("urn:mpeg:dash:profile:isoff-on-demand:2011", (string)mpd.Attribute("profiles"));
        // PT212S is the ISO 8601 duration form of the 212-second presentation.
        Assert.Equal("PT212S", (string)mpd.Attribute("mediaPresentationDuration"));
        // The first BaseURL belongs to the video representation, matching the video-then-audio
        // order of the adaptation sets.
        Assert.Equal(video.Url.ToString(), mpd.Descendants(ns + "BaseURL").First().Value);
        Assert.StartsWith($"{video.IndexRange.Value.End + 1}-", (string)mpd.Descendants(ns + "SegmentURL").First().Attribute("mediaRange"));
    }

    [Fact]
    public async Task GetManifest_FailedIndex_LeavesNoSegments()
    {
        var (info, video, audio) = await Streams();
        // The copy keeps the video entry's itag, mime and byte ranges and changes only the id
        // query value, so requests for this stream's index fail.
        var missing = new VideoUrlInfo { Url = new URLConstructor(video.Url.ToString()) { ["id"] = "missing" }, Itag = video.Itag, Mime = video.Mime, InitRange = video.InitRange, IndexRange = video.IndexRange };
        using var p = new DashManifestProvider();
        var sets = (await p.GetManifest(info, missing, audio)).Periods[0].AdaptationSets;

        // A stream whose index cannot be read gets no segment list, while the audio stream beside
        // it is still fully indexed.
        Assert.Null(sets[0].Representations[0].SegmentList);
        Assert.NotEmpty(sets[1].Representations[0].SegmentList.SegmentURLs);
    }

    [Fact]
    public async Task NoPeriodsOrFailedCreation_Throws()
    {
        using var p = new DashManifestProvider();
        var m = new DashManifest();
        // A manifest with no periods cannot be written, so GetManifestStream refuses it with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.GetManifestStream(m));
        m.Periods.Add(new DashPeriod());
        // One empty period gets past that check, but creating the adaptive source then fails.
        // ThrowsAsync requires the exact Exception type, not a subclass.
        var e = await Assert.ThrowsAsync<Exception>(() => p.GetAdaptiveMediaSource(m, true));

        // The message must end with the failure status as a single word, and the provider must not
        // keep a source from the failed attempt.
        Assert.Matches("with status: [A-Za-z]+$", e.Message);
        Assert.Null(p.CurrentSource);
    }

    /// <summary>Opens a registered source in a player; its download requests once all completed.</summary>
    static async Task<(DashManifestProvider, AdaptiveMediaSourceDownloadRequestedEventArgs[])> Play(bool? manual)
    {
        var (info, video, audio) = await Streams();
        var p = new DashManifestProvider();
        // With null, the provider fills each download result with its own stream; with false the
        // results stay empty, as the theory below checks.
        p.VideoHandlerSettings.ManuallyLoadAdaptiveMedia = manual;
        var src = await p.GetAdaptiveMediaSource(info, video, audio);
        Assert.Same(src, p.CurrentSource);

        // Download events may be raised off the test thread, hence the concurrent queue and the
        // interlocked counter.
        var requests = new ConcurrentQueue<AdaptiveMediaSourceDownloadRequestedEventArgs>();
        var completed = 0;
        src.DownloadRequested += (s, a) => requests.Enqueue(a);
        src.DownloadCompleted += (s, a) => Interlocked.Increment(ref completed);
        var player = new MediaPlayer();
        player.Source = MediaSource.CreateFromAdaptiveMediaSource(src);
        // Polls for up to 100 × 100 ms, about 10 s, until at least one request has arrived and
        // every request so far has completed.
        for (var i = 0; i < 100 && (requests.IsEmpty || completed < requests.Count); i++)
        {
            await Task.Delay(100);
        }
        Assert.NotEmpty(requests);
        Assert.Equal(requests.Count, completed);
        return (p, requests.ToArray());
    }

    [Theory]
    [InlineData(null)]
    [InlineData(false)]
    public async Task DownloadRequested_LoadsThroughProvider_UnlessSettingOff(bool? manual)
    {
        var (p, requests) = await Play(manual);
        // The provider is disposed before the checks, which only read the event arguments
        // collected during playback.
        p.Dispose();

        Assert.All(requests, a =>
        {
            // With the setting null the provider supplies a stream and echoes the requested
            // byte-range length; with false both stay unset.
            Assert.Equal(manual == null, a.Result.InputStream != null);
            Assert.Equal(manual == null ? a.ResourceByteRangeLength : null, a.Result.ResourceByteRangeLength);
        });
    }

    [Fact]
    public async Task AddToVideoHandlerLog_PrintsRates()
    {
        using var p = (await Play(true)).Item1;
        var log = new StringBuilder();
        p.AddToVideoHandlerLog(log);

        // Bytes per second, decimal units.
        double bits(string label)
        {
            // The log prints each rate as a decimal number followed by b, KB or MB per second.
            var m = Regex.Match(log.ToString(), label + @": ([\d.]+) (b|KB|MB)/s");
            Assert.True(m.Success, log.ToString());
            // For example, "1.5 MB/s" gives 1.5 × 1e6 × 8 = 12,000,000 bits per second, which
            // compares directly with the source's bitrates.
            return double.Parse(m.Groups[1].Value) * (m.Groups[2].Value == "MB" ? 1e6 : m.Groups[2].Value == "KB" ? 1e3 : 1) * 8;
        }
        // The segments' bytes arrive through the provider's streams.
        Assert.True(p.CurrentSource.CurrentPlaybackBitrate > 0 && p.CurrentSource.InboundBitsPerSecond > 0);
        // The ±1% window allows for rounding in the printed figure.
        Assert.InRange(bits("Media file bitrate"), p.CurrentSource.CurrentPlaybackBitrate * 0.99, p.CurrentSource.CurrentPlaybackBitrate * 1.01);
        Assert.InRange(bits("Media download rate"), p.CurrentSource.InboundBitsPerSecond * 0.99, p.CurrentSource.InboundBitsPerSecond * 1.01);
    }

    [Fact]
    public async Task Server_AnswersWithManifest_404Before()
    {
        var (info, video, audio) = await Streams();
        using var p = new DashManifestProvider();
        using var http = new System.Net.Http.HttpClient();
        const string url = "http://127.0.0.1:47241/manifest.xml";
        await p.StartServer();
        try
        {
            // Before any manifest exists the server answers 404 rather than refusing the
            // connection.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url)).StatusCode);
            var m = await p.GetManifest(info, video, audio);
            // Clients that hang up before the answer end their own requests only.
            for (var i = 0; i < 3; i++)
            {
                // A zero-second linger makes disposal reset the connection right after the request
                // is written, so the server faces a client gone before its answer.
                using var dropped = new System.Net.Sockets.TcpClient("127.0.0.1", 47241) { LingerState = new System.Net.Sockets.LingerOption(true, 0) };
                dropped.GetStream().Write("GET /manifest.xml HTTP/1.1\r\nHost: 127.0.0.1:47241\r\n\r\n"u8);
            }
            // The served body must equal the XML of the manifest just built.
            Assert.Equal(m.ToXml().ToString(), await http.GetStringAsync(url));
        }
        finally
        {
            await p.StopServer();
        }
        // After StopServer, requests to the port no longer succeed, so any exception passes.
        await Assert.ThrowsAnyAsync<Exception>(() => http.GetAsync(url));
    }

    /// <summary>A free box, then a sidx box (timescale 90000).</summary>
    static byte[] Sidx(int version, ulong firstOffset, params (uint Size, uint Duration)[] refs)
    {
        var b = new List<byte>();
        // Writes the low n bytes of x, most significant first, since box fields are big-endian;
        // put(8, 4) adds 00 00 00 08.
        void put(ulong x, int n) => b.AddRange(Enumerable.Range(0, n).Select(i => (byte)(x >> 8 * (n - 1 - i))));
        // An empty 8-byte free box comes first, so the reader must skip a box before it finds the
        // sidx box.
        put(8, 4);
        b.AddRange("free"u8.ToArray());
        // The size adds 8 for the header, 4 for version and flags, 4 for the reference ID and 4
        // for the timescale. The time and offset fields take 4 bytes each in version 0 or 8 in
        // version 1, and 4 more hold reserved and count. That makes 32 + 8 × version, plus 12 per
        // reference; three version-0 references give 68.
        put((ulong)(32 + 8 * version + 12 * refs.Length), 4);
        b.AddRange("sidx"u8.ToArray());
        // Version goes in the top byte and the flags stay zero.
        put((ulong)version << 24, 4);
        put(1, 4);
        put(90000, 4);
        // The earliest presentation time is zero; it and the first offset widen to 8 bytes in
        // version 1.
        put(0, 4 + 4 * version);
        put(firstOffset, 4 + 4 * version);
        // The 16 reserved zero bits and the 16-bit reference count share these 4 bytes.
        put((ulong)refs.Length, 4);
        foreach (var (size, duration) in refs)
        {
            put(size, 4);
            put(duration, 4);
            put(0x90000000, 4);
        }
        return b.ToArray();
    }

    [Theory]
    [InlineData(0, 100UL)]
    [InlineData(1, 5000000000UL)]
    public void ReadSIDX_Versions0And1(int version, ulong firstOffset)
    {
        // The second reference sets the top bit of its size word, which must not show up in
        // ReferencedSize.
        var sidx = new MediaBoxReader(Sidx(version, firstOffset, (1000, 90000), (0x80000000 | 2000, 45000), (500, 9000))).ReadSIDX();
        var o = sidx.Offsets();

        Assert.Equal(90000u, sidx.TimeScale);
        // Offsets accumulate from firstOffset by each ReferencedSize: 100, 1100 and 3100 for
        // version 0. The 5,000,000,000 of version 1 exceeds 32 bits, so it needs the wider field.
        Assert.Equal(new long[] { (long)firstOffset, (long)firstOffset + 1000, (long)firstOffset + 3000 }, o.Select(x => x.ByteOffset));
        Assert.Equal(new uint[] { 1000, 2000, 500 }, o.Select(x => x.Segment.ReferencedSize));
        Assert.Equal(new uint[] { 90000, 45000, 9000 }, o.Select(x => x.Segment.SubsegmentDuration));
    }
}
