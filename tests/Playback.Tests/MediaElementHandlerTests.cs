/*
 * Drives a MediaElementHandler, hosted in the app's handler container, on the UI thread through
 * TestHost's Ui, HostAsync and Until helpers, against the test host's sample videos. Host keeps
 * the container so DisposeAsync can deregister it after each test. Elements, Conn and Loads look
 * into the visual tree, a private field and the server's request log to check what the handler
 * did. The tests cover quality fallback, a separate audio element kept in step with the video,
 * audio-only thumbnails by OS build, switching to an adaptive source, loader retries and casting.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using myTube.Playback;
using myTube.Playback.Handlers;
using myTube.Playback.Helpers;
using Telvimex.Helpers;
using TelvimexTube;
using Windows.Media.Casting;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;
using static TestHost;
using Q = TelvimexTube.YouTubeQuality;
using S = myTube.Playback.Handlers.VideoHandlerState;

public class MediaElementHandlerTests : IAsyncLifetime
{
    myTubeHandlerContainer container;

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// A test that never hosted a handler leaves container null and has nothing to deregister;
    /// otherwise deregistration runs on the UI thread.
    /// </summary>
    public Task DisposeAsync() => container == null ? Task.CompletedTask : Ui(container.Deregister);

    static readonly YouTubeEntry Sample = new YouTubeEntry { ID = "tvxSample01", Title = "Harbour at dawn", AuthorDisplayName = "Telvimex Samples" };
    static readonly TimeSpan Zero = TimeSpan.Zero;

    // Hosts a new handler in the container as the app does.
    async Task<MediaElementHandler> Host()
    {
        var h = new MediaElementHandler();
        container = await Ui(() => HostAsync(h));
        return h;
    }

    // The handler's grid holds the video element, then the audio element.
    static (MediaElement video, MediaElement audio) Elements()
    {
        var e = Helper.FindChildren<MediaElement>(Window.Current.Content).ToArray();
        return (e[0], e[1]);
    }

    /// <summary>
    /// Reads the private castingConnection field by reflection; after casting is cancelled it is
    /// null.
    /// </summary>
    static CastingConnection Conn(MediaElementHandler h) =>
        (CastingConnection)typeof(MediaElementHandler).GetField("castingConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h);

    // The info loads the server saw for an id: i = info endpoint, w = watch page.
    static string Loads(int skip, string id) => string.Concat(TestHost.Server.Requests.Skip(skip).Where(r => r.Contains("=" + id))
        .Select(r => r.StartsWith("/watch") ? "w" : r.StartsWith("/get_video_info") ? "i" : ""));

    [Fact]
    public async Task Open_DowngradesPlaysAndReports()
    {
        var h = await Host();
        // The 60 fps request falls back to plain 720p, and OpenVideo returns the quality it
        // actually opened.
        Assert.Equal(Q.Q720p, await Ui(() => h.OpenVideo(Sample, Q.Q720p60fps, Zero)));
        await Until(() => h.State == S.Playing);
        // The sample's qualities are listed in ascending order, with Audio first.
        Assert.Equal(new[] { Q.Audio, Q.Q360p, Q.Q480p, Q.Q720p, Q.Q1080p, Q.Q1080p60fps }, h.AvailableQualities);
        var status = h.GetStatus();
        Assert.Contains("Quality: Q720p (requested Q720p60fps)", status);
        Assert.Contains("Video player state: Playing", status);
    }

    [Fact]
    public async Task VideoOnly_PlaysWithSeparateAudioKeptInSync()
    {
        // Turning adaptive sources off makes a video-only quality play with a separate audio
        // element. The static setting is reset to null in finally so later tests see the default.
        Settings.UseAdaptiveMediaSource = false;
        try
        {
            var h = await Host();
            await Ui(() => h.OpenVideo(Sample, Q.Q1080p, Zero));
            var (video, audio) = Elements();
            // Waiting for the 212 s duration ensures the video element has opened its stream
            // before the audio is checked.
            await Until(() => h.State == S.Playing && video.NaturalDuration.TimeSpan == TimeSpan.FromSeconds(212));
            // itag 140 is the audio stream that plays beside the video-only 1080p stream.
            Assert.Contains("itag=140", audio.Source.Query);
            await Until(() => audio.CurrentState == MediaElementState.Playing);
            // The audio jumps 0.3 s ahead: the video speeds up (1 + round(0.6, .25)), then returns to the user's rate.
            audio.Position = video.Position + TimeSpan.FromSeconds(0.3);
            await Until(() => video.PlaybackRate == 1.5);
            await Until(() => video.PlaybackRate == 1);
            // Once the rate is back to 1, the two elements must be within 70 ms of each other.
            Assert.InRange((video.Position - audio.Position).TotalSeconds, -0.07, 0.07);
        }
        finally
        {
            Settings.UseAdaptiveMediaSource = null;
        }
    }

    [Theory]
    [InlineData(0.3, 1, 1 / 1.5)] // video ahead: 1 / (1 + round(0.6, .25))
    [InlineData(-0.1, 1, 1.25)] // video behind: 1 + round(0.2, .25)
    [InlineData(0.3, 2, 2 / 1.5)] // relative to the user's rate
    public async Task SyncTimer_RoundsTheVideoRate(double gap, double rate, double expected)
    {
        Settings.UseAdaptiveMediaSource = false;
        try
        {
            var h = await Host();
            // Opening at 10 s, then waiting for the audio to pass 10 s, shows the start position
            // took effect before the gap is set.
            await Ui(() => h.OpenVideo(Sample, Q.Q1080p, TimeSpan.FromSeconds(10)));
            var (video, audio) = Elements();
            await Until(() => audio.CurrentState == MediaElementState.Playing && audio.Position > TimeSpan.FromSeconds(10));
            await Ui(async () =>
            {
                // The pause, the user's rate and the gap are applied in one UI call, so the rate
                // is chosen from exactly this setup.
                await h.Pause();
                h.PlaybackRate = rate;
                audio.Position = video.Position - TimeSpan.FromSeconds(gap);
                return 0;
            });
            // The comparison allows 1e-6 because rates such as 1 / 1.5 are not exact in binary.
            await Until(() => Math.Abs(video.PlaybackRate - expected) < 1e-6);
        }
        finally
        {
            Settings.UseAdaptiveMediaSource = null;
        }
    }

    [Theory]
    [InlineData(14393, true)]
    [InlineData(10586, false)]
    public async Task AudioOnly_HighThumbnail_RefusedBelowBuild14000(ulong build, bool allowed)
    {
        var version = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
        // DeviceFamilyVersion packs four 16-bit parts into one 64-bit number, so 10 << 48 | 14393
        // << 16 reads as 10.0.14393.0. The previous value is put back in finally.
        AnalyticsInfo.VersionInfo.DeviceFamilyVersion = (10UL << 48 | build << 16).ToString();
        try
        {
            var h = await Host();
            MediaThumbnailChanged thumb = null;
            h.ThumbnailChanged += (s, e) => thumb = e;
            await Ui(() => h.OpenVideo(Sample, Q.Q360p, Zero));
            // Below the build limit, switching to audio only is refused: ChangeQuality returns
            // null and the 360p stream stays.
            var result = await Ui(() => h.ChangeQuality(Q.Audio, true));
            if (!allowed)
            {
                Assert.Null(result);
                Assert.Equal(Q.Q360p, h.CurrentQuality);
                return;
            }
            Assert.Equal(Q.Audio, result);
            await Until(() => h.State == S.Playing);
            // The audio-only view shows the high-quality thumbnail, stretched to fill the frame.
            Assert.Equal((Sample.Thumbnails[ThumbnailQuality.High], Stretch.UniformToFill), (thumb.Uri, thumb.StretchMode));
        }
        finally
        {
            AnalyticsInfo.VersionInfo.DeviceFamilyVersion = version;
        }
    }

    [Fact]
    public async Task ChangeQuality_ToVideoOnly_PlaysAdaptiveSourceAtThePosition()
    {
        var h = await Host();
        await Ui(() => h.OpenVideo(Sample, Q.Q360p, TimeSpan.FromSeconds(60)));
        await Until(() => h.State == S.Playing);
        Q? changed = null;
        h.QualityChanged += (s, e) => changed = e.NewQuality;
        // Requests already in the server log are skipped, so only those caused by the quality
        // change are counted.
        var skip = TestHost.Server.Requests.Count;
        Assert.Equal(Q.Q480p, await Ui(() => h.ChangeQuality(Q.Q480p, true)));
        // The switch resumes at or after the 60 s position the video was opened at.
        await Until(() => h.State == S.Playing && h.Position >= TimeSpan.FromSeconds(60));
        Assert.Equal(Q.Q480p, changed);
        // The video-only stream and its DASH audio play in the video element through one adaptive source.
        var provider = (DashManifestProvider)typeof(MediaElementHandler).GetField("provider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h);
        Assert.NotNull(provider.CurrentSource);
        Assert.Null(Elements().audio.Source);
        // Each stream: its index for the manifest, then its initialization and first segment.
        var fetched = TestHost.Server.Requests.Skip(skip).ToArray();
        Assert.Equal((3, 3), (fetched.Count(r => r.Contains("itag=135")), fetched.Count(r => r.Contains("itag=140"))));
    }

    [Fact]
    public async Task UnknownVideo_CyclesLoaderModes_FaultsAfter15Tries()
    {
        var h = await Host();
        // A random 8-character suffix gives an id no earlier run has requested, so Loads sees only
        // this test's attempts.
        var e = new YouTubeEntry { ID = "tvxGone" + Guid.NewGuid().ToString("N")[..8], AuthorDisplayName = "Nobody" };
        await Assert.ThrowsAnyAsync<Exception>(() => Ui(() => h.OpenVideo(e, Q.Q360p, Zero)));
        // The failed open leaves the handler closed.
        await Until(() => h.State == S.Closed);
        // info, then watch page with decipher, then watch page alone, five times over.
        Assert.Equal(string.Concat(Enumerable.Repeat("iww", 5)), Loads(0, e.ID));
    }

    [Theory]
    [InlineData("NightDriveVEVO", "w")] // starts with watch page and decipher
    [InlineData("Night Drive", "iw")] // info fails (no deciphered stream), then watch page and decipher
    public async Task LoaderCycle_VevoStartsWithWatchPageAndDecipher(string author, string loads)
    {
        var h = await Host();
        var skip = TestHost.Server.Requests.Count;
        await Ui(() => h.OpenVideo(new YouTubeEntry { ID = "tvxVevo0002", AuthorDisplayName = author }, Q.Q720p, Zero));
        Assert.Equal(loads, Loads(skip, "tvxVevo0002"));
    }

    [Fact]
    public async Task Casting_FindsDevice_CastsOnceOpened_CancelCloses()
    {
        var h = await Host();
        // Registers a casting device that FindCastingDevices then lists under the id dlna-tv.
        var tv = CastingDevice.AddHostDevice("dlna-tv", "Living room TV");
        await Ui(() => h.OpenVideo(Sample, Q.Q720p, Zero));
        var device = (await Ui(() => h.FindCastingDevices())).Single(d => d.Id == "dlna-tv");
        Assert.Equal("Living room TV", device.Name);
        Assert.True(await Ui(() => h.CastToDevice(device)));
        // CastToDevice returns before the connection carries a source, so the test waits for it.
        await Until(() => Conn(h)?.Source != null);
        var c = Conn(h);
        Assert.Equal((tv, CastingConnectionState.Connected), (c.Device, c.State));
        Assert.Contains("Casting to: Living room TV", h.GetStatus());
        await Ui(() => h.CancelCasting());
        // Cancelling disconnects the connection object the handler held and clears its field.
        Assert.Equal(CastingConnectionState.Disconnected, c.State);
        Assert.Null(Conn(h));
    }
}
