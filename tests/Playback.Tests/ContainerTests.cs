/*
 * Tests for myTubeHandlerContainer, each run on the UI thread through TestHost's Ui and mostly on
 * a container from HostAsync. They cover how the container hosts a handler, either as XAML
 * elements or as a composition surface. They also check that commands are forwarded only while a
 * handler is set, that the quality menu stays in step with the handler, when the thumbnail shows,
 * that events are mirrored and how the aspect ratio is applied. The Player, Thumb, Sprite and Item
 * helpers reach into the container by fixed positions, so a change to its content layout breaks
 * them all at once. DisplayInformation.Scale is static and shared by every test, so the test that
 * changes it restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using myTube.Playback.Handlers;
using Telvimex.Media.Core;
using TelvimexTube;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.UI.Composition;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Hosting;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;
using static TestHost;
using Q = TelvimexTube.YouTubeQuality;
using S = Telvimex.Media.Core.MediaHandlerState;

public class ContainerTests
{
    /// <summary>A real MediaPlayerHandler that records the size the container gives it.</summary>
    class SizedPlayer : MediaPlayerHandler
    {
        /// <summary>
        /// Last size the container passed in. The base call still runs so the player behaves like a
        /// plain MediaPlayerHandler.
        /// </summary>
        public Size Size;
        protected override void SetSizeOverride(Size size)
        {
            Size = size;
            base.SetSizeOverride(size);
        }
    }

    /// <summary>
    /// The id doubles as the title. Tests pick ids whose loading is expected to succeed or fail,
    /// such as "ctrMissing" in the state test.
    /// </summary>
    static YouTubeEntry E(string id = "tvxSample01") => new YouTubeEntry { ID = id, Title = id, AuthorDisplayName = "ctr" };

    /// <summary>
    /// The container's Content is a Grid: child 0 hosts the player and child 1 is the thumbnail
    /// Image. A cast fails here if that layout changes.
    /// </summary>
    static Grid Player(myTubeHandlerContainer c) => (Grid)((Grid)c.Content).Children[0];
    static Image Thumb(myTubeHandlerContainer c) => (Image)((Grid)c.Content).Children[1];
    static SpriteVisual Sprite(myTubeHandlerContainer c) => (SpriteVisual)ElementCompositionPreview.GetElementChildVisual(Player(c));
    /// <summary>
    /// Menu items are matched by their Tag. First throws when no item carries that quality.
    /// </summary>
    static MediaHandlerMenuItem Item(myTubeHandlerContainer c, Q q) => c.Menus[0].Items.First(i => (Q)i.Tag == q);

    [Fact]
    public Task Hosts_ElementOrSurface_RawPixels_DeregistersOld() => Ui(async () =>
    {
        // Set before hosting so the surface handler sees raw pixels: the 1280×720 sprite times 1.5
        // gives the 1920×1080 asserted for mp.Size.
        DisplayInformation.Scale = 1.5;
        try
        {
            var c = await HostAsync(null);
            var content = c.Content;
            // Registering a container that is already hosted must keep the same content instead of
            // rebuilding it.
            await c.Register();
            Assert.Same(content, c.Content);
            Assert.Equal(19, Assert.Single(c.Menus).Items.Count);

            var me = new MediaElementHandler();
            await c.SetCurrentVideoHandler(me);
            // An element handler places one grid holding two MediaElements under the player, and
            // the surface sprite stays hidden.
            var grid = (Grid)Assert.Single(Player(c).Children);
            Assert.Equal(2, grid.Children.Count);
            Assert.False(Sprite(c).IsVisible);
            Assert.Equal((true, true, false), (c.SupportsVolumeControl, c.SupportsPlaybackRateControl, c.SupportsFrameByFrame));
            await me.OpenVideo(E(), Q.Q360p, TimeSpan.Zero);

            // Swapping to a surface handler closes the previous handler, clears both element
            // sources and empties the player grid.
            var mp = new SizedPlayer();
            await c.SetCurrentVideoHandler(mp);
            Assert.Equal(VideoHandlerState.Closed, me.State);
            Assert.All(grid.Children, e => Assert.Null(((MediaElement)e).Source));
            Assert.Empty(Player(c).Children);
            var brush = (CompositionSurfaceBrush)Sprite(c).Brush;
            Assert.True(Sprite(c).IsVisible && brush.Surface != null && c.SupportsFrameByFrame);
            Assert.Equal(CompositionStretch.Uniform, brush.Stretch);
            Assert.Equal(new Vector2(1280, 720), Sprite(c).Size);
            Assert.Equal(new Size(1920, 1080), mp.Size);

            // With UseMediaPlayerElement set, the same handler type is shown as an element again
            // and the sprite is hidden.
            await c.SetCurrentVideoHandler(new MediaPlayerHandler { UseMediaPlayerElement = true });
            Assert.IsType<MediaPlayerElement>(Assert.Single(Player(c).Children));
            Assert.False(Sprite(c).IsVisible);
            await c.Deregister();
        }
        finally
        {
            DisplayInformation.Scale = 1;
        }
    });

    [Fact]
    public Task Transport_ReachesHandler() => Ui(async () =>
    {
        var h = new MediaPlayerHandler();
        var c = await HostAsync(h);
        var list = new[] { E(), E("tvxVevo0002") };
        await h.OpenVideo(list[0], Q.Q360p, TimeSpan.Zero, list);
        await c.Pause();
        // State changes arrive asynchronously, so the test waits with Until instead of asserting
        // at once.
        await Until(() => h.State == VideoHandlerState.Paused);
        c.Position = TimeSpan.FromSeconds(30);
        await c.FrameByFrame(3);
        // Three frame steps from the 30 s set just before must land on 30.1 s. The 3 here is the
        // comparison's decimal precision, not the step count.
        Assert.Equal(30.1, h.Position.TotalSeconds, 3);
        Assert.Equal(TimeSpan.FromSeconds(212), c.Duration);
        c.Volume = 0.5;
        c.PlaybackRate = 1.5;
        Assert.Equal((0.5, 1.5), (h.Volume, h.PlaybackRate));
        await c.Play();
        await Until(() => h.State == VideoHandlerState.Playing);
        // Next and Previous walk the two-entry list given to OpenVideo, so the same entry objects
        // come back.
        await c.Next();
        Assert.Same(list[1], h.CurrentEntry);
        await c.Previous();
        Assert.Same(list[0], h.CurrentEntry);
        await c.Stop();
        Assert.False(h.MediaRunning);
    });

    [Fact]
    public Task NoHandler_ReadsZero_CommandsAndClicksDoNothing() => Ui(async () =>
    {
        var c = await HostAsync(null);
        c.Position = TimeSpan.FromSeconds(5);
        c.Volume = 0.5;
        c.PlaybackRate = 2;
        // Every command runs at once with no handler set and must complete without throwing.
        await Task.WhenAll(c.Play(), c.Pause(), c.Stop(), c.Next(), c.Previous(), c.FrameByFrame(1));
        Assert.Equal((TimeSpan.Zero, TimeSpan.Zero, S.Closed), (c.Position, c.Duration, c.CurrentState));
        // With no handler, a quality click is reported as unhandled.
        Assert.False(await c.Menus[0].ClickItem(Item(c, Q.Q360p)));

        // A handler taken away is no longer reached.
        var h = new MediaPlayerHandler();
        await c.SetCurrentVideoHandler(h);
        await h.OpenVideo(E(), Q.Q360p, TimeSpan.Zero);
        // Clearing the handler detaches it, so Duration reads zero even though h still has media
        // open.
        await c.SetCurrentVideoHandler(null);
        Assert.Null(c.CurrentVideoHandler);
        Assert.Equal(TimeSpan.Zero, c.Duration);
    });

    [Fact]
    public Task HandlerSetBeforeRegister_MenuFollowsItOnceRegistered() => Ui(async () =>
    {
        var c = new myTubeHandlerContainer();
        var h = new MediaPlayerHandler();
        // The handler is set before Register, and the menu must still pick up its quality once
        // registration happens.
        await c.SetCurrentVideoHandler(h);
        await c.Register();
        await h.OpenVideo(E(), Q.Q360p, TimeSpan.Zero);
        await Until(() => c.GetFocusMenuItem() == Item(c, Q.Q360p));
        await c.Deregister();
    });

    [Fact]
    public Task QualityMenu_FollowsHandler_ClickChangesQuality() => Ui(async () =>
    {
        var h = new MediaPlayerHandler();
        var c = await HostAsync(h);
        await h.OpenVideo(E(), Q.Q720p, TimeSpan.Zero);
        await Until(() => h.AvailableQualities != null && c.GetFocusMenuItem() == Item(c, Q.Q720p));
        // Visible items must equal the handler's available qualities. Both sides are sorted
        // because their orders may differ.
        Assert.Equal(h.AvailableQualities.OrderBy(q => q), c.Menus[0].Items.Where(i => i.IsVisible).Select(i => (Q)i.Tag).OrderBy(q => q));
        await h.ChangeQuality(Q.Q480p, false);
        await Until(() => c.GetFocusMenuItem() == Item(c, Q.Q480p));
        // A handled click moves both the current and the requested quality, and focus follows.
        Assert.True(await c.Menus[0].ClickItem(Item(c, Q.Q360p)));
        Assert.Equal((Q.Q360p, Q.Q360p), (h.CurrentQuality, h.RequestedQuality));
        Assert.Same(Item(c, Q.Q360p), c.GetFocusMenuItem());

        // A change whose every attempt fails ends the click unhandled, with the menu back on what played.
        var stale = await new VideoInfoLoader().LoadInfo("tvxSample01", false, false);
        // The preloaded info is changed so that the 1080p stream points at an id that cannot load,
        // which makes every attempt at that quality fail.
        stale.GetVideoUrlInfo(Q.Q1080p).Url["id"] = "tvxGone";
        h.PreloadVideo("tvxSample01", stale);
        // The click must end within ten seconds as unhandled, and the Unhandled wrapper must yield
        // an empty string.
        Assert.Equal("", await Unhandled(async () => Assert.False(await c.Menus[0].ClickItem(Item(c, Q.Q1080p)).WaitAsync(TimeSpan.FromSeconds(10)))));
        // Focus returns to the quality that is still playing, not the one clicked.
        Assert.Same(Item(c, Q.Q360p), c.GetFocusMenuItem());
    });

    [Fact]
    public Task QualityMenu_AllShownUntilKnown_ClicksIgnoredWhenNothingRuns() => Ui(async () =>
    {
        var h = new MediaPlayerHandler();
        var c = await HostAsync(h);
        // Before any video reports its qualities, every item stays visible.
        Assert.All(c.Menus[0].Items, i => Assert.True(i.IsVisible));
        Assert.False(await c.Menus[0].ClickItem(Item(c, Q.Q480p)));
        await h.OpenVideo(E(), Q.Q360p, TimeSpan.Zero);
        // Once playback is stopped, a click is ignored just as it is before anything opens, and
        // the quality stays at 360p.
        await c.Stop();
        Assert.False(await c.Menus[0].ClickItem(Item(c, Q.Q480p)));
        Assert.Equal((Q.Q360p, Q.Q360p), (h.CurrentQuality, h.RequestedQuality));
        Assert.Same(Item(c, Q.Q360p), c.GetFocusMenuItem());
    });

    [Fact]
    public Task Thumbnail_SavedFileAndAudioUri_HiddenForVideo() => Ui(async () =>
    {
        var h = new MediaPlayerHandler();
        var c = await HostAsync(h);
        // The saved folder is named after the entry id under LocalFolder. One byte per file is
        // enough because the BitmapImage stub only rejects empty data.
        var dir = Directory.CreateDirectory(Path.Combine(ApplicationData.Current.LocalFolder.Path, "ctrSaved")).FullName;
        var thumb = Path.Combine(dir, TransferManager.ThumbFileName);
        File.WriteAllBytes(Path.Combine(dir, TransferManager.AudioFileName), new byte[] { 1 });
        File.WriteAllBytes(thumb, new byte[] { 1 });
        async Task Shown(Uri uri)
        {
            await Until(() => ((BitmapImage)Thumb(c).Source).UriSource == uri);
            // For audio the thumbnail shows while the player and the sprite are fully transparent.
            Assert.Equal((1, 0, 0f), (Thumb(c).Opacity, Player(c).Opacity, Sprite(c).Opacity));
        }

        // The id "ctrSaved" matches the folder, so the thumbnail comes from the saved file.
        await h.OpenVideo(E("ctrSaved"), Q.Audio, TimeSpan.Zero);
        await Shown(new Uri(thumb));
        await h.OpenVideo(E(), Q.Q360p, TimeSpan.Zero);
        // A video entry hides the thumbnail and shows the player and sprite again.
        await Until(() => Thumb(c).Opacity == 0 && Player(c).Opacity == 1 && Sprite(c).Opacity == 1);
        await h.OpenVideo(E(), Q.Audio, TimeSpan.Zero);
        // Audio for an entry with no saved folder falls back to the entry's maximum-quality online
        // thumbnail.
        await Shown(E().Thumbnails[ThumbnailQuality.Max]);
        Assert.Equal(Stretch.UniformToFill, Thumb(c).Stretch);
    });

    [Fact]
    public Task StatesEvents_Mirrored_PlaylistControls_AspectRatio() => Ui(async () =>
    {
        var h = new MediaPlayerHandler();
        var c = await HostAsync(h);
        var states = new List<S>();
        var events = new List<string>();
        c.CurrentStateChanged += (s, e) => states.Add(e);
        c.MediaOpened += (s, e) => events.Add("opened");
        c.MediaEnded += (s, e) => events.Add("ended");
        c.MediaFailed += (s, e) => events.Add("failed");
        var list = new[] { E(), E("tvxSphere03") };

        // Starting at 211.8 s of this entry's 212 s duration makes it end about 0.2 s after
        // opening, so MediaEnded arrives quickly.
        await h.OpenVideo(list[0], Q.Q360p, TimeSpan.FromSeconds(211.8), list);
        Assert.True(c.PlaylistControlsEnabled);
        await Until(() => c.CurrentState == S.Playing);
        await Until(() => events.Contains("ended") && c.CurrentState == S.Paused);
        await h.Next();
        Assert.False(c.PlaylistControlsEnabled);
        // Opening a missing entry throws to the caller and also raises MediaFailed on the
        // container.
        await Assert.ThrowsAnyAsync<Exception>(() => h.OpenVideo(E("ctrMissing"), Q.Q360p, TimeSpan.Zero));
        // Events must come in this order: open and end of the first entry, open of the second,
        // then the failure.
        Assert.Equal(new[] { "opened", "ended", "opened", "failed" }, events);
        await Until(() => c.CurrentState == S.Closed);
        // The first mirrored state is Opening, from the first OpenVideo.
        Assert.Equal(S.Opening, states[0]);

        var brush = (CompositionSurfaceBrush)Sprite(c).Brush;
        // A new aspect mode reaches the brush only through UpdateAspectRatio. AlwaysFill maps to
        // UniformToFill and Default maps to Uniform.
        h.SetAspectRatioMode(AspectRatioMode.AlwaysFill);
        c.UpdateAspectRatio();
        Assert.Equal(CompositionStretch.UniformToFill, brush.Stretch);
        h.SetAspectRatioMode(AspectRatioMode.Default);
        c.UpdateAspectRatio();
        Assert.Equal(CompositionStretch.Uniform, brush.Stretch);
    });
}
