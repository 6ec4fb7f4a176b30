/*
 * Exercises MediaPlayerHandler end to end on the UI thread against the test host. It checks
 * quality fallback, loader order and retries, DASH and separate-audio playback, preloading, saved
 * files, spherical views, frame steps, transport buttons and playlists. The class is also a trace
 * listener: every traced line is queued, and logged counts the handler's matching lines, so tests
 * can assert how often a path ran. InitializeAsync starts the host and adds the listener;
 * DisposeAsync removes both and resets the static settings that tests change. host, open and
 * player wrap creating the handler, opening a video until it plays and reading its private
 * players.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using myTube.Playback;
using myTube.Playback.Handlers;
using Telvimex.Media.Adaptive;
using TelvimexTube;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;
using static TestHost;
using B = Windows.Media.SystemMediaTransportControlsButton;
using Q = TelvimexTube.YouTubeQuality;
using S = myTube.Playback.Handlers.VideoHandlerState;

namespace Playback.Tests
{
    public class MediaPlayerHandlerTests : TraceListener, IAsyncLifetime
    {
        /// <summary>
        /// Sample has the full quality ladder, Vevo is loaded under different author names, and
        /// Sphere is the only id given a spherical projection.
        /// </summary>
        const string Sample = "tvxSample01", Vevo = "tvxVevo0002", Sphere = "tvxSphere03";
        readonly ConcurrentQueue<string> log = new();
        myTubeHandlerContainer container;
        MediaPlayerHandler h;

        /// <summary>
        /// Write is ignored, so only whole lines reach the queue.
        /// </summary>
        public override void Write(string message) { }
        public override void WriteLine(string message) => log.Enqueue(message);
        /// <summary>
        /// The prefix keeps trace lines from other components out of the count.
        /// </summary>
        int logged(string text) => log.Count(l => l.StartsWith("MediaPlayerHandler") && l.Contains(text));

        public Task InitializeAsync()
        {
            TestHost.Start();
            Trace.Listeners.Add(this);
            return Task.CompletedTask;
        }

        /// <summary>Closes the handler, then resets every static setting a test changed.</summary>
        public async Task DisposeAsync()
        {
            try
            {
                Trace.Listeners.Remove(this);
                // The container is null when a test failed before host finished, and then there is
                // nothing to deregister.
                await Ui(() => container?.Deregister() ?? Task.CompletedTask);
            }
            finally
            {
                // These settings are static, so without this reset one test's values would carry
                // into the next.
                Settings.UseAdaptiveMediaSource = Settings.LoadInfoAllMethods = null;
                Settings.OpenVideoRetryCount = null;
                SharedSettings.SwitchTo24Hz = SharedSettings.XboxMultiProcessBackgroundAudio = false;
                AnalyticsInfo.VersionInfo.DeviceFamily = "Windows.Desktop";
            }
        }

        /// <summary>
        /// Presses a transport-control button on the UI dispatcher, as a user press would arrive.
        /// </summary>
        Task press(B button) => Window.Current.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => player().SystemMediaTransportControls.PressButton(button));

        static YouTubeEntry entry(string id, string author = "Telvimex Samples") =>
            new YouTubeEntry { ID = id, AuthorDisplayName = author, Projection = id == Sphere ? VideoProjection.Spherical : 0 };

        /// <summary>
        /// Reads a private MediaPlayer field by name; the audio player field is null while no
        /// separate audio player exists.
        /// </summary>
        MediaPlayer player(string name = "videoPlayer") => (MediaPlayer)typeof(MediaPlayerHandler).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h);

        Task host(bool element = false, bool commands = false) => Ui(async () =>
        {
            h = new MediaPlayerHandler { UseMediaPlayerElement = element, UseCommandManager = commands, TransportControlsLingerAfterPlayback = commands };
            container = await HostAsync(h);
        });

        async Task<Q> open(string id, Q quality, double at = 0, IList<YouTubeEntry> list = null, string author = "Telvimex Samples")
        {
            // With a list, the entry is taken from it, so the handler receives the same instance
            // the list holds.
            var e = list?.First(x => x.ID == id) ?? entry(id, author);
            var q = await Ui(() => h.OpenVideo(e, quality, TimeSpan.FromSeconds(at), list));
            // Waits for both the playing state and a quality list, so callers can read either
            // right away.
            await Until(() => h.State == S.Playing && h.AvailableQualities != null);
            return q;
        }

        /// <summary>Waits for the separate audio to play and for the open's late state events, which realign it, to pass.</summary>
        async Task<MediaPlayer> audioPlaying()
        {
            var audio = player("audioPlayer");
            await Until(() => audio.CurrentState == MediaPlayerState.Playing);
            await Task.Delay(300);
            return audio;
        }

        [Theory]
        [InlineData(Q.Q720p, Q.Q720p, 30, false)]
        [InlineData(Q.Q1440p, Q.Q1080p60fps, 60, false)]
        [InlineData(Q.Q1440p, Q.Q1080p60fps, 30, true)]
        public async Task OpensAndPlaysAtTheBestQualityItHas(Q asked, Q opened, double fps, bool switchTo24Hz)
        {
            // With SwitchTo24Hz on, the same 1080p60fps stream reports a frame rate of 30.
            SharedSettings.SwitchTo24Hz = switchTo24Hz;
            await host();
            Assert.Equal(opened, await open(Sample, asked));
            Assert.Equal((opened, fps), (h.CurrentQuality, h.Framerate));
            Assert.Equal(new[] { Q.Audio, Q.Q360p, Q.Q480p, Q.Q720p, Q.Q1080p, Q.Q1080p60fps }, h.AvailableQualities);
            Assert.NotNull(h.GetMediaPlayerBrush());
            await Until(() => h.Position > TimeSpan.FromSeconds(0.2));
            // The audio plays inside the adaptive source, so the separate audio player never
            // starts.
            Assert.Contains("Audio player state: None", h.GetStatus());
        }

        [Theory]
        [InlineData("NightDriveVEVO", false, 1, true)]
        [InlineData("Night Drive", false, 1, false)]
        [InlineData("Night Drive", false, 2, false)]
        [InlineData("Night Drive", false, null, true)]
        [InlineData("Night Drive", null, 1, true)]
        public async Task LoadOrderFollowsTheAuthorAndRotatesOnRetry(string author, bool? allMethods, int? retries, bool opens)
        {
            (Settings.LoadInfoAllMethods, Settings.OpenVideoRetryCount) = (allMethods, retries);
            // From the data: the VEVO-named author opens with one try. The plain author fails with
            // allMethods off and one or two tries, and opens when either setting is left at its
            // default.
            await host();
            // The open starts before the branch, so the same task is either awaited or expected to
            // fault.
            var opening = open(Vevo, Q.Q720p, author: author);
            if (opens)
            {
                Assert.Equal(Q.Q720p, await opening);
            }
            else
            {
                await Assert.ThrowsAnyAsync<Exception>(() => opening);
            }
        }

        [Fact]
        public async Task VideoOnlyQualityPlaysThroughDash()
        {
            await host();
            Assert.Equal(Q.Q1080p, await open(Sample, Q.Q1080p));
            // 1080p plays through the DASH source: the video reports 1080 lines and there is no
            // separate audio player.
            Assert.Equal(1080u, player().PlaybackSession.NaturalVideoHeight);
            Assert.Null(player("audioPlayer"));
            h.SetSize(new Size(1280, 720));
            // The size change is traced exactly once.
            Assert.Equal(1, logged("Canvas size set to"));

            // A preloaded info whose 1080p stream the site refuses: each attempt fails its open, the third faults it.
            var stale = await new VideoInfoLoader().LoadInfo(Sample, false, false);
            // Only the 1080p URL's id is changed, so the other streams in the info still load.
            stale.GetVideoUrlInfo(Q.Q1080p).Url["id"] = "tvxGone";
            h.PreloadVideo(Sample, stale);
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => open(Sample, Q.Q1080p));
            // Three logged attempts match the default retry count seen in
            // OpenFailsAfterTheRetries.
            Assert.Equal(3, logged("Playback exception, attempt"));
        }

        [Fact]
        public async Task PreloadFeedsTheNextOpenButNotForADownload()
        {
            await host();
            var dir = Directory.CreateDirectory(Path.Combine(ApplicationData.Current.LocalFolder.Path, Sample)).FullName;
            // A video file in the sample's local folder marks it as downloaded, so this preload is
            // skipped. Deleting the folder afterwards makes the open load from the site.
            File.WriteAllText(Path.Combine(dir, TransferManager.VideoFileName), "v");
            await h.PreloadVideo(Sample);
            Directory.Delete(dir, true);
            await open(Sample, Q.Q360p);
            // The skipped preload shows up as one "not preloaded" trace during the open.
            Assert.Equal(1, logged("Video info is not preloaded"));
            await h.PreloadVideo(Sample);
            Assert.Equal(Q.Q1080p, await open(Sample, Q.Q1080p));
            // The second preload built a DASH manifest, which the 1080p open reuses.
            Assert.Equal(1, logged("Dash manifest preloaded"));
            Assert.Equal(1080u, player().PlaybackSession.NaturalVideoHeight);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SeparateAudioPlayerFollowsTheVideo(bool brokenManifest)
        {
            if (brokenManifest)
            {
                var info = await new VideoInfoLoader().LoadInfo(Sample, false, false);
                // An empty preloaded manifest does not end in an adaptive source; like the setting
                // in the other case, it leaves the 1080p open with a separate audio player.
                info.SetProperty("PreloadedDashManifest", new DashManifest());
                await host();
                h.PreloadVideo(Sample, info);
            }
            else
            {
                Settings.UseAdaptiveMediaSource = false;
                await host();
            }
            await open(Sample, Q.Q1080p);
            var audio = await audioPlaying();
            await Ui(h.Pause);
            await Until(() => audio.CurrentState == MediaPlayerState.Paused);
            // Seeking the video moves the paused audio to the same point within 10 ms.
            h.Position = TimeSpan.FromSeconds(30);
            await Until(() => Math.Abs((audio.Position - TimeSpan.FromSeconds(30)).TotalSeconds) < 0.01);
            await Ui(h.Play);
            await audioPlaying();
            // A 20 s jump of the audio alone must be pulled back to within 0.1 s of the video
            // inside 2 s.
            audio.Position = player().Position + TimeSpan.FromSeconds(20);
            await Until(() => Math.Abs((audio.Position - player().Position).TotalSeconds) < 0.1, 2000);
            // Pausing only the audio player while the video plays gets it playing again.
            audio.Pause();
            await Until(() => audio.CurrentState == MediaPlayerState.Playing, 2000);
        }

        [Theory]
        [InlineData(0.3, 1, 1 / 1.5)]
        [InlineData(-0.3, 1, 1.5)]
        [InlineData(2, 1, 0.5)]
        [InlineData(-2, 1, 2)]
        [InlineData(-0.3, 2, 3)]
        public async Task SyncRateScalesWithTheOffsetWithinTwiceTheUserRate(double videoAhead, double userRate, double rate)
        {
            Settings.UseAdaptiveMediaSource = false;
            await host();
            await open(Sample, Q.Q1080p, 30);
            h.PlaybackRate = userRate;
            var audio = await audioPlaying();
            // Puts the audio videoAhead seconds behind the video. From the data, 0.3 s gives 1 /
            // 1.5 and -0.3 s gives 1.5. Offsets of ±2 s stop at half or twice the user rate, 0.5
            // and 2, and -0.3 s at user rate 2 gives 2 × 1.5 = 3.
            audio.Position = player().Position - TimeSpan.FromSeconds(videoAhead);
            // Waits until the handler moves the rate off the user's rate, then checks it to three
            // decimals.
            await Until(() => player().PlaybackSession.PlaybackRate != userRate, 2000);
            Assert.Equal(rate, player().PlaybackSession.PlaybackRate, 3);
        }

        [Fact]
        public async Task AudioOnlyShowsTheMaxThumbnailAndNeedsBackgroundAudio()
        {
            await host();
            var thumbs = new List<MediaThumbnailChanged>();
            h.ThumbnailChanged += (s, e) => thumbs.Add(e);
            Assert.Equal(Q.Audio, await open(Sample, Q.Audio));
            // The audio-only view ends on the largest thumbnail, named maxresdefault.jpg.
            await Until(() => thumbs.LastOrDefault()?.Uri?.ToString().EndsWith("maxresdefault.jpg") == true);
            // Asking again for the Audio quality already playing returns it.
            Assert.Equal(Q.Audio, await Ui(() => h.ChangeQuality(Q.Audio, true)));
            AnalyticsInfo.VersionInfo.DeviceFamily = "Windows.Xbox";
            SharedSettings.XboxMultiProcessBackgroundAudio = true;
            // On Xbox with multi-process background audio turned on, audio only is refused and
            // ChangeQuality returns null.
            Assert.Null(await Ui(() => h.ChangeQuality(Q.Audio, true)));
        }

        [Theory]
        [InlineData(false, Q.Q720p)]
        [InlineData(true, Q.Q720p)]
        [InlineData(true, Q.Audio)]
        public async Task SavedFilesPlayWithoutTheSite(bool withAudio, Q asked)
        {
            // The id joins both parameters, so each case gets its own folder.
            var id = "tvxSaved" + withAudio + asked;
            var dir = Directory.CreateDirectory(Path.Combine(ApplicationData.Current.LocalFolder.Path, id)).FullName;
            // Without audio only the video file is written; with audio, the audio and thumbnail
            // files are written too. Each file holds its own name as content.
            foreach (var f in new[] { TransferManager.VideoFileName, TransferManager.AudioFileName, TransferManager.ThumbFileName }.Take(withAudio ? 3 : 1))
            {
                File.WriteAllText(Path.Combine(dir, f), f);
            }
            await host();
            var thumbs = new List<MediaThumbnailChanged>();
            h.ThumbnailChanged += (s, e) => thumbs.Add(e);
            // Saved files override the asked quality and are the only quality offered.
            Assert.Equal(Q.Saved, await open(id, asked));
            Assert.Equal(new[] { Q.Saved }, h.AvailableQualities);
            // The audio file plays in a separate player only when video was asked for.
            Assert.Equal(withAudio && asked != Q.Audio, player("audioPlayer")?.CurrentState == MediaPlayerState.Playing);
            // Asking for Audio shows the saved thumbnail from the local folder; otherwise the last
            // thumbnail event, if any, has no URI.
            Assert.Equal(asked == Q.Audio ? Path.Combine(dir, TransferManager.ThumbFileName) : null, thumbs.LastOrDefault()?.Uri?.LocalPath);
        }

        [Fact]
        public async Task QualityChangeResumesAtThePosition()
        {
            await host();
            await open(Sample, Q.Q360p, 60);
            // 1440p is above the sample's best, so 1080p60fps opens, while RequestedQuality keeps
            // the 1440p that was asked for.
            Assert.Equal(Q.Q1080p60fps, await Ui(() => h.ChangeQuality(Q.Q1440p, true)));
            await Until(() => h.State == S.Playing);
            // Playback resumes within 5 s after the 60 s it was at.
            Assert.InRange(h.Position.TotalSeconds, 60, 65);
            Assert.Equal((Q.Q1080p60fps, Q.Q1440p), (h.CurrentQuality, h.RequestedQuality));
        }

        [Theory]
        [InlineData(null, 3)]
        [InlineData(1, 1)]
        public async Task OpenFailsAfterTheRetries(int? retries, int attempts)
        {
            // null keeps the default, which the data shows is three attempts.
            Settings.OpenVideoRetryCount = retries;
            await host();
            await Assert.ThrowsAnyAsync<Exception>(() => Ui(() => h.OpenVideo(entry("tvxUnknown9"), Q.Q720p, TimeSpan.Zero)));
            await Until(() => h.State == S.Closed);
            Assert.Equal(attempts, logged("Playback exception, attempt"));
        }

        [Fact]
        public async Task SphericalVideoTurnsItsView()
        {
            await host();
            await open(Sphere, Q.Q720p);
            var projection = player().PlaybackSession.SphericalVideoProjection;
            Assert.True(projection.IsEnabled);
            Assert.Equal(VideoProjection.Spherical, h.Projection);
            // Degrees become radians, and two unit quaternions count as the same view when their
            // dot product is nearly 1.
            void view(float yaw, float pitch) => Assert.True(Quaternion.Dot(projection.ViewOrientation, Quaternion.CreateFromYawPitchRoll(yaw * MathF.PI / 180, pitch * MathF.PI / 180, 0)) > 0.99999f);
            // Dragging 128 px across a 1280 px wide view should turn the yaw to -7.5°.
            h.UpdateSphericalOrientationWithManipulation(128, 0, new Size(1280, 720));
            view(-7.5f, 0);
            // The view expected after this gyroscope reading is yaw 2.5°, 10° more than before,
            // with pitch 2°.
            h.UpdateSphericalOrientationFromGyroscope(2, 10, 0);
            view(2.5f, 2);
            // After the reset, the view expected from (20, 1) is yaw 20° and pitch 3°.
            h.ResetSphericalOrientation(0, null, null);
            h.UpdateSphericalOrientation(20, 1, null);
            view(20, 3);
        }

        [Fact]
        public async Task StepsStretchVolumeRateStatusAndCaptions()
        {
            await host(element: true);
            // Hosting with a MediaPlayerElement puts the handler's video player into that element.
            var element = Telvimex.Helpers.Helper.FindChildren<MediaPlayerElement>(container).Single();
            Assert.Same(player(), element.MediaPlayer);
            // Through its DASH manifest a 60 fps stream steps by its frame rate; a plain stream by 30 fps.
            await open(Sample, Q.Q1080p60fps, 10);
            await Ui(h.Pause);
            var at = h.Position;
            await h.NextFrame(4);
            await h.NextFrame(-1);
            // Four frames forward and one back leave three: 3 / 60 = 0.05 s.
            Assert.Equal(0.05, (h.Position - at).TotalSeconds, 3);
            Settings.UseAdaptiveMediaSource = false;
            await open(Sample, Q.Q1080p, 10);
            var audio = player("audioPlayer");
            await Ui(h.Pause);
            at = h.Position;
            await h.NextFrame(6);
            await h.NextFrame(-3);
            // Six forward and three back leave three frames again: 3 / 30 = 0.1 s.
            Assert.Equal(0.1, (h.Position - at).TotalSeconds, 3);
            h.SetAspectRatioMode(AspectRatioMode.AlwaysFill);
            // AlwaysFill maps to UniformToFill on the element.
            Assert.Equal(Stretch.UniformToFill, element.Stretch);
            h.Volume = 0.25;
            h.PlaybackRate = 1.5;
            // Volume and rate reach both the video player and the separate audio player.
            Assert.Equal((0.25, 0.25, 1.5, 1.5), (player().Volume, audio.Volume, player().PlaybackSession.PlaybackRate, audio.PlaybackSession.PlaybackRate));
            Assert.Contains("Audio-video sync offset", h.GetStatus());
            // The sample has English and German captions, in that order.
            Assert.Equal(new[] { "en", "de" }, (await h.LoadCaptions()).Select(c => c.LanguageCode));
        }

        [Fact]
        public async Task PlayerTransportControlsDriveThePlayerByDefault()
        {
            await host();
            await open(Sample, Q.Q720p);
            // Without the command manager, the transport-control buttons go straight to the
            // player.
            await press(B.Pause);
            await Until(() => h.State == S.Paused);
            await press(B.Play);
            await Until(() => h.State == S.Playing);
        }

        [Fact]
        public async Task CommandManagerTakesTheButtons()
        {
            await host(commands: true);
            var list = new[] { entry(Sample), entry(Vevo, "NightDriveVEVO") };
            await open(Sample, Q.Q720p, 30, list);
            await press(B.FastForward);
            // Fast-forward adds 10 s to the 30 s start, and rewind takes it back.
            Assert.InRange(h.Position.TotalSeconds, 40, 41);
            await press(B.Rewind);
            Assert.InRange(h.Position.TotalSeconds, 30, 31);
            await press(B.Pause);
            await Until(() => h.State == S.Paused && player().CurrentState == MediaPlayerState.Paused);
            // After Stop, Play restarts from the beginning.
            await Ui(h.Stop);
            await press(B.Play);
            await Until(() => h.State == S.Playing && h.Position < TimeSpan.FromSeconds(5));
            // Next stays enabled while a later entry exists and is disabled on the last one.
            Assert.Equal(MediaCommandEnablingRule.Always, player().CommandManager.NextBehavior.EnablingRule);
            await press(B.Next);
            await Until(() => h.CurrentEntry.ID == Vevo && h.State == S.Playing);
            Assert.Equal(MediaCommandEnablingRule.Never, player().CommandManager.NextBehavior.EnablingRule);
        }

        [Theory]
        [InlineData(1, Sample)]
        [InlineData(5, Sphere)]
        public async Task PreviousRestartsAfterThreeSeconds(double at, string then)
        {
            await host(commands: true);
            var list = new[] { entry(Sample), entry(Sphere) };
            await open(Sphere, Q.Q720p, at, list);
            await press(B.Previous);
            // At 1 s, Previous goes to the earlier entry; at 5 s, past three seconds, it restarts
            // the current one.
            await Until(() => h.CurrentEntry.ID == then && h.State == S.Playing && h.Position < TimeSpan.FromSeconds(3));
        }

        [Fact]
        public async Task PlaylistNextAndPrevious()
        {
            await host();
            var list = new[] { entry(Sample), entry(Sphere) };
            await open(Sample, Q.Q720p, 0, list);
            // On the first entry only Next is offered; on the last, only Previous.
            Assert.Equal((true, false), (h.PlaylistButtons.NextButton, h.PlaylistButtons.PreviousButton));
            await Ui(h.Next);
            Assert.Equal((Sphere, false, true), (h.CurrentEntry.ID, h.PlaylistButtons.NextButton, h.PlaylistButtons.PreviousButton));
            await Ui(h.Prev);
            Assert.Equal(Sample, h.CurrentEntry.ID);
        }
    }
}
