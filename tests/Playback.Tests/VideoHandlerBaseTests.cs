/*
 * Exercises the behaviour shared by MediaElementHandler and MediaPlayerHandler: system transport
 * controls, playlist neighbour buttons, end-of-media handling, refused quality changes, casting
 * fallback and preloads. Most tests go through Run, which hosts the handler on the UI dispatcher,
 * runs the test body there, then deregisters and resets the per-view transport controls. The
 * window and the transport controls are shared by every test in turn, which is why Run puts them
 * back to enabled with every button off and the default status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using myTube.Playback;
using myTube.Playback.Handlers;
using TelvimexTube;
using Windows.Media;
using Windows.Media.Casting;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Xunit;
using static TestHost;
using B = Windows.Media.SystemMediaTransportControlsButton;

/// <summary>The base's rules, through real handlers hosted in the container.</summary>
public class VideoHandlerBaseTests
{
    /// <summary>
    /// Every open asks for 360p, so the later checks can compare the current quality, the requested
    /// quality and the menu's selected item against this one value.
    /// </summary>
    const YouTubeQuality Q = YouTubeQuality.Q360p;

    /// <summary>
    /// The controls belong to the current view, so the test presses buttons on, and reads flags
    /// from, the same object the handler updates.
    /// </summary>
    static SystemMediaTransportControls Smtc => SystemMediaTransportControls.GetForCurrentView();

    /// <summary>
    /// Each call returns a new entry with the same ID, so tests use Assert.Same, not the ID, to
    /// tell which playlist item a handler picked.
    /// </summary>
    static YouTubeEntry E() => new YouTubeEntry { ID = "tvxSample01", Title = "Harbour", AuthorDisplayName = "Samples" };

    /// <summary>
    /// Three distinct entries: index 0 has only a next neighbour, index 2 only a previous one, and
    /// index 1 has both.
    /// </summary>
    static YouTubeEntry[] List() => new[] { E(), E(), E() };

    /// <summary>
    /// The body and its cleanup both run inside one Ui call, so together they fall under its 30 s
    /// timeout.
    /// </summary>
    static Task Run<T>(T h, Func<T, Task> body) where T : IVideoHandler => Ui(async () =>
    {
        // HostAsync calls Start itself, so tests that go through Run need no constructor.
        var c = await HostAsync(h);
        try
        {
            await body(h);
        }
        finally
        {
            // Cleanup sits in finally, so a failed assertion still leaves the handler and
            // container deregistered and the window empty for the next test.
            await h.Deregister();
            await c.Deregister();
            Window.Current.Content = null;
            // The controls outlive each test, and later tests assert these flags directly, so they
            // are returned to enabled, all buttons off and the default status.
            Smtc.IsEnabled = true;
            Smtc.IsPlayEnabled = Smtc.IsPauseEnabled = Smtc.IsStopEnabled = Smtc.IsNextEnabled = Smtc.IsPreviousEnabled = false;
            Smtc.PlaybackStatus = default;
        }
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public Task TransportControlsFollowMediaRunningAndReachTheHandlerUntilDeregistered(bool linger) =>
        Run(new MediaElementHandler { TransportControlsLingerAfterPlayback = linger }, async h =>
        {
            var list = List();
            Assert.True(h.HandlesTransportControls);
            // Opens the middle entry; list[1] is checked at the end to still be the attempted
            // entry after Next is pressed.
            await h.OpenVideo(list[1], Q, TimeSpan.Zero, list);
            await Until(() => h.State == VideoHandlerState.Playing);
            Assert.True(h.MediaRunning && Smtc.IsEnabled && Smtc.IsPlayEnabled && Smtc.IsPauseEnabled && Smtc.IsStopEnabled);
            Assert.Equal(MediaPlaybackStatus.Playing, Smtc.PlaybackStatus);
            // A press on the system controls must reach the handler: Pause drives the handler to
            // Paused, and the status then follows it.
            Smtc.PressButton(B.Pause);
            await Until(() => h.State == VideoHandlerState.Paused && Smtc.PlaybackStatus == MediaPlaybackStatus.Paused);
            Smtc.PressButton(B.Stop);
            await Until(() => !h.MediaRunning);
            // After Stop the status is Stopped either way; the controls stay enabled only when
            // linger is true.
            Assert.Equal((linger, MediaPlaybackStatus.Stopped), (Smtc.IsEnabled, Smtc.PlaybackStatus));
            await h.Deregister();
            Smtc.IsEnabled = true;
            // The handler is deregistered, so this Next press must not move it: after 200 ms
            // AttemptedEntry is still list[1].
            Smtc.PressButton(B.Next);
            await Task.Delay(200);
            Assert.Same(list[1], h.AttemptedEntry);
        });

    /// <summary>
    /// Index -1 opens a lone entry with no playlist, so neither button is on; 0 gets only next, 2
    /// only previous, 1 both.
    /// </summary>
    [Theory]
    [InlineData(-1, false, false)]
    [InlineData(0, true, false)]
    [InlineData(1, true, true)]
    [InlineData(2, false, true)]
    public Task PlaylistButtonsTellWhetherNeighboursExist(int index, bool next, bool prev) => Run(new MediaElementHandler(), async h =>
    {
        var list = List();
        var entry = index < 0 ? E() : list[index];
        PlaylistButtonsEventArgs set = null;
        // Keeps the last event args so the test can check that PlaylistButtons is that same
        // object.
        h.PlaylistButtonsSet += (s, e) => set = e;
        await h.OpenVideo(entry, Q, TimeSpan.Zero, index < 0 ? null : list);
        Assert.Same(set, h.PlaylistButtons);
        Assert.Equal((next, prev), (set.NextButton, set.PreviousButton));
        Assert.Equal((next, prev), (Smtc.IsNextEnabled, Smtc.IsPreviousEnabled));
        // With no next neighbour, Next leaves AttemptedEntry on the entry that was opened.
        if (!next)
        {
            await h.Next();
            Assert.Same(entry, h.AttemptedEntry);
        }
    });

    [Theory]
    [InlineData(false, VideoHandlerState.Paused)]
    [InlineData(true, VideoHandlerState.Ended)]
    public Task MediaEndStopsOnlyWithStopOnMediaEnded(bool stop, VideoHandlerState after) =>
        Run(new MediaElementHandler { StopOnMediaEnded = stop }, async h =>
        {
            var ended = 0;
            h.MediaEnded += (s, e) => ended++;
            await h.OpenVideo(E(), Q, TimeSpan.Zero);
            await Until(() => h.State == VideoHandlerState.Playing);
            // Seeking to 0.3 s before the end makes the media end almost at once.
            h.Position = h.Duration - TimeSpan.FromSeconds(0.3);
            await Until(() => ended == 1 && h.State == after);
            // Waits 200 ms more and checks again, so a late change of state after MediaEnded would
            // fail the test.
            await Task.Delay(200);
            Assert.Equal(after, h.State);
        });

    [Fact]
    public Task RefusedQualityChangesNothingAndTheMenuShowsWhatPlays() => Run(new MediaPlayerHandler(), async h =>
    {
        // Here the container's first menu is the quality menu, and each item's Tag holds a
        // YouTubeQuality.
        var menu = ((myTubeHandlerContainer)Window.Current.Content).Menus[0];
        await h.OpenVideo(E(), Q, TimeSpan.Zero);
        var family = AnalyticsInfo.VersionInfo.DeviceFamily;
        // Audio is refused without background audio, which an Xbox with multi-process background audio lacks.
        AnalyticsInfo.VersionInfo.DeviceFamily = "Windows.Xbox";
        SharedSettings.XboxMultiProcessBackgroundAudio = true;
        // Device family and the setting are process-wide, so finally restores them even when an
        // assertion fails.
        try
        {
            // Both routes are refused: clicking Audio in the menu, and calling ChangeQuality,
            // which returns null when it refuses.
            await menu.ClickItem(menu.Items.First(i => (YouTubeQuality)i.Tag == YouTubeQuality.Audio));
            Assert.Null(await h.ChangeQuality(YouTubeQuality.Audio, true));
        }
        finally
        {
            AnalyticsInfo.VersionInfo.DeviceFamily = family;
            SharedSettings.XboxMultiProcessBackgroundAudio = false;
        }
        // After the refusal, current quality, requested quality and the menu's single selected
        // item all stay at 360p.
        Assert.Equal((Q, Q, Q), (h.CurrentQuality, h.RequestedQuality, (YouTubeQuality)menu.Items.Single(i => i.Selected).Tag));
    });

    [Fact]
    public Task CastingDeviceErrorReopensOnTheUiThread() => Run(new MediaElementHandler(), async h =>
    {
        // Adds a host casting device that fails on cast; FindCastingDevices lists it under this
        // id.
        CastingDevice.AddHostDevice("dlna-bad", "Broken TV").FailsOnCast = true;
        await h.OpenVideo(E(), Q, TimeSpan.Zero);
        var device = (await h.FindCastingDevices()).Single(d => d.Id == "dlna-bad");
        var opened = new List<bool>();
        // Records, for each MediaOpened, whether it was raised on the dispatcher thread.
        h.MediaOpened += (s, e) => opened.Add(Window.Current.Dispatcher.HasThreadAccess);
        await h.CastToDevice(device);
        // Opened once on the device, then here again once the device reports its error.
        await Until(() => h.VideoCastingDevice == null && opened.Count == 2 && h.State == VideoHandlerState.Playing);
        Assert.Equal(new[] { true, true }, opened);
    });

    /// <summary>
    /// Probe keeps every VideoInfoPreload the base creates, keyed by video id, so the test can move
    /// ExpiresAt by hand.
    /// </summary>
    class Probe : MediaPlayerHandler
    {
        public readonly Dictionary<string, VideoInfoPreload> Preloads = new Dictionary<string, VideoInfoPreload>();

        protected override VideoInfoPreload PreloadRequestedWithObject(string videoId, object preloadObject) =>
            Preloads[videoId] = base.PreloadRequestedWithObject(videoId, preloadObject);
    }

    /// <summary>An info under an id the site does not know, so it opens only from its preload.</summary>
    static async Task<YouTubeInfo> Ghost(string id)
    {
        // Loads the sample's info, then gives it an ID the site does not know.
        var info = await new VideoInfoLoader().LoadInfo("tvxSample01", false, false);
        info.ID = id;
        return info;
    }

    [Fact]
    public Task PreloadServesTheNextOpenUntilExpiredOrCleared() => Run(new Probe(), async h =>
    {
        var a = await Ghost("tvxGhostA");
        var b = await Ghost("tvxGhostB");
        h.PreloadVideo(a.ID, a);
        h.PreloadVideo(b.ID, b);
        // Only A is expired when ClearExpiredPreloadedVideos runs; pushing its expiry forward
        // afterwards does not bring it back, and the open of A below still throws.
        h.Preloads[a.ID].ExpiresAt = DateTimeOffset.Now.AddSeconds(-1);
        h.ClearExpiredPreloadedVideos();
        h.Preloads[a.ID].ExpiresAt = DateTimeOffset.Now.AddHours(1);
        // B was never expired, so it opens from its preload at the requested quality.
        Assert.Equal(Q, await h.OpenVideo(b, Q, TimeSpan.Zero));
        await Assert.ThrowsAnyAsync<Exception>(() => h.OpenVideo(a, Q, TimeSpan.Zero));
        // Once B's expiry is set to now, the same open that just succeeded throws.
        h.Preloads[b.ID].ExpiresAt = DateTimeOffset.Now;
        await Assert.ThrowsAnyAsync<Exception>(() => h.OpenVideo(b, Q, TimeSpan.Zero));
    });

    /// <summary>
    /// Runs without hosting; a device wrapping a plain object is refused by both handlers, and
    /// neither records it as VideoCastingDevice.
    /// </summary>
    [Fact]
    public async Task CastingRefusesAnotherKindOfDeviceAndMediaPlayerHandlerNeverCasts()
    {
        IVideoHandler[] handlers = { new MediaElementHandler(), new MediaPlayerHandler() };
        foreach (var h in handlers)
        {
            Assert.False(await h.CastToDevice(new VideoCastingDevice(new object(), "TV", "tv1", h)));
            Assert.Null(h.VideoCastingDevice);
        }
    }
}
