/*
 * Drives WebViewHandler through the page it hosts. InitializeAsync gives each test a fresh
 * container and handler on the UI thread and finds the single WebView inside; DisposeAsync
 * deregisters the container. Commands from the handler are checked by reading the page's player
 * through script, and messages from the page are faked by calling notify with "Name?Value=…"
 * strings, so state, quality, rate and error handling can be driven one message at a time. Handler
 * members are read on the UI thread through read or Ui.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using myTube.Playback.Handlers;
using Telvimex.Helpers;
using TelvimexTube;
using Windows.UI.Xaml.Controls;
using Xunit;
using static TestHost;
using Q = TelvimexTube.YouTubeQuality;
using S = myTube.Playback.Handlers.VideoHandlerState;

namespace Playback.Tests
{
    public class WebViewHandlerTests : IAsyncLifetime
    {
        myTubeHandlerContainer c;
        WebViewHandler h;
        WebView page;

        public Task InitializeAsync()
        {
            return Ui(async () =>
            {
                c = await HostAsync(h = new WebViewHandler());
                page = Helper.FindChildren<WebView>(c).Single();
            });
        }

        public Task DisposeAsync() => Ui(c.Deregister);

        /// <summary>
        /// Wraps a plain getter in Ui, so handler state is read on the dispatcher thread.
        /// </summary>
        static Task<T> read<T>(Func<T> f) => Ui(() => Task.FromResult(f()));

        // Runs script in the page, as InvokeScriptAsync("eval", …) does on the platform.
        Task<string> js(string code) => page.InvokeScriptAsync("eval", new[] { code });

        /// <summary>
        /// Every open asks for 720p from zero, with the id also used as the title.
        /// </summary>
        Task<Q> open(string id) => Ui(() => h.OpenVideo(new YouTubeEntry { ID = id, Title = id }, Q.Q720p, TimeSpan.Zero));

        [Fact]
        public async Task PlaysInThePage()
        {
            var ended = 0;
            h.MediaEnded += (s, e) => ended++;
            // A rate set before the page is there is not sent.
            Assert.Equal("", await Unhandled(() => Ui(async () => h.PlaybackRate = 2)));
            Assert.Equal(Q.Q720p, await open("tvxSample01"));
            Assert.Equal((S.Playing, Q.Q720p), (h.State, h.CurrentQuality));
            Assert.Equal(new[] { Q.Q1080p, Q.Q720p, Q.Q360p }, h.AvailableQualities);
            Assert.Equal(new[] { .25f, .5f, .75f, 1, 1.25f, 1.5f, 1.75f, 2 }, h.SupportedPlaybackRates);
            await Until(() => h.Duration == TimeSpan.FromSeconds(212) && h.Position > TimeSpan.Zero);

            // Numbers reach the page in invariant form, whatever the culture.
            Assert.Equal(Q.Q360p, await Ui(async () =>
            {
                // Under de-DE, 12.5 would be written "12,5"; the page still reports volume 12.5
                // (.125 × 100), rate 1.5, quality "large" and player state 3, so the values were
                // sent in invariant form.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                await h.Pause();
                h.Volume = .125;
                h.PlaybackRate = 1.5;
                return await h.ChangeQuality(Q.Q360p, true);
            }));
            await Until(() => h.State == S.Paused && h.PlaybackRate == 1.5 && h.CurrentQuality == Q.Q360p);
            Assert.Equal("3 12.5 1.5 large", await js("[player.getPlayerState(), player.getVolume(), player.getPlaybackRate(), player.getPlaybackQuality()].join(' ')"));

            await Ui(h.Stop);
            await Until(() => h.State == S.NotPrepared);
            // After Stop the position reads zero.
            Assert.Equal(TimeSpan.Zero, await h.GetPosition());
            // Seeks to 211.5 s of 212 s, again under de-DE, so the media ends about half a second
            // after play.
            await Ui(async () => { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); h.Position = TimeSpan.FromSeconds(211.5); await h.Play(); });
            await Until(() => h.State == S.Playing);
            Assert.InRange((await h.GetPosition()).TotalSeconds, 211.5, 212);
            await Until(() => ended == 1 && h.State == S.Ended);

            // An unknown id fails with "not found" and NoInfo with a message about embedding, both
            // as NonCriticalVideoHandlerException.
            Assert.Contains("not found", (await Assert.ThrowsAsync<NonCriticalVideoHandlerException>(() => open("tvxMissing9"))).Message);
            Assert.Contains("embedded", (await Assert.ThrowsAsync<NonCriticalVideoHandlerException>(() => open("tvxNoInfo04"))).Message);

            // An open started as the previous one ends, whether it opened or failed, completes with its own entry.
            Assert.Equal(Q.Q720p, await Ui(async () =>
            {
                // Two opens back to back: the second returns its own 720p, not the first one's
                // 360p.
                await h.OpenVideo(new YouTubeEntry { ID = "tvxVevo0002" }, Q.Q360p, TimeSpan.Zero);
                return await h.OpenVideo(new YouTubeEntry { ID = "tvxSample01" }, Q.Q720p, TimeSpan.Zero);
            }));
            Assert.Equal(Q.Q360p, await Ui(async () =>
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // The failed open is swallowed; the next open still completes with Vevo at 360p.
                try { await h.OpenVideo(new YouTubeEntry { ID = "tvxNoInfo04" }, Q.Q720p, TimeSpan.Zero); } catch (NonCriticalVideoHandlerException) { }
                return await h.OpenVideo(new YouTubeEntry { ID = "tvxVevo0002" }, Q.Q360p, TimeSpan.Zero);
            }));
            // The volume of 12.5 set earlier survives all these opens.
            Assert.Equal(("tvxVevo0002", Q.Q360p, "12.5"), (h.CurrentEntry.ID, h.CurrentQuality, await js("player.getVolume()")));
        }

        [Theory]
        [InlineData(2, typeof(Exception))]
        [InlineData(5, typeof(Exception))]
        [InlineData(101, typeof(NonCriticalVideoHandlerException))]
        [InlineData(7, null)]
        public async Task ErrorCodesFailTheOpen(int code, Type expected)
        {
            // The page never gets its player, so only the notifications sent here reach the handler.
            Task<string> stall = null;
            // Clearing onYouTubeIframeAPIReady once navigation completes keeps the page from
            // creating its player.
            page.NavigationCompleted += (s, e) => stall = js("onYouTubeIframeAPIReady = null");
            var opening = open("tvxSample01");
            // Waits until the clearing script has been sent and has finished before any message is
            // faked.
            await Until(() => stall != null);
            await stall;
            // Commands before the player exists do nothing.
            await Ui(h.Play);
            await js($"notify('Error?Value={code}')");
            // Waits at most 300 ms: codes 2 and 5 fail the open with Exception, 101 with
            // NonCriticalVideoHandlerException, and 7 leaves it pending.
            await Task.WhenAny(opening, Task.Delay(300));
            // A faulted task wraps its error in AggregateException, so the type is read from
            // InnerException.
            Assert.Equal((expected != null, expected), (opening.IsCompleted, opening.Exception?.InnerException.GetType()));
        }

        [Fact]
        public async Task PlayerStatesMapToHandlerStates()
        {
            var ended = 0;
            h.MediaEnded += (s, e) => ended++;
            await open("tvxSample01");
            // Maps each player state number to a handler state; 4, -1 and the unknown 9 all give
            // NotPrepared, and the Paused in between shows each one is a real change. Only 0
            // raises MediaEnded.
            foreach (var (n, state) in new[] { (5, S.Loading), (3, S.Paused), (2, S.Loading), (1, S.Playing), (0, S.Ended), (4, S.NotPrepared), (3, S.Paused), (-1, S.NotPrepared), (3, S.Paused), (9, S.NotPrepared) })
            {
                await js($"notify('State?Value={n}')");
                Assert.Equal(state, await read(() => h.State));
            }
            Assert.Equal(1, ended);
        }

        [Fact]
        public async Task QualityNamesMapBothWays()
        {
            await open("tvxSample01");
            // An unknown name, "tiny", maps to 2160p60, the same as "highres".
            foreach (var (name, q) in new[] { ("small", Q.Q144p), ("medium", Q.Q240p), ("large", Q.Q360p), ("hd720", Q.Q720p), ("hd1080", Q.Q1080p), ("highres", Q.Q2160p60fps), ("tiny", Q.Q2160p60fps) })
            {
                await js($"notify('Quality?Value={name}')");
                Assert.Equal(q, await read(() => h.CurrentQuality));
            }
            // Replaces the page's SetQuality with a recorder, so the name the handler sends can be
            // read back from sent.
            await js("SetQuality = function (q) { sent = q }");
            // 60 fps variants send the plain name, and 1440p and above send "highres"; 480p and
            // Audio have no name, so nothing is sent and ChangeQuality returns null.
            foreach (var (q, name) in new[] { (Q.Q144p, "small"), (Q.Q240p, "medium"), (Q.Q360p, "large"), (Q.Q720p60fps, "hd720"), (Q.Q1080p60fps, "hd1080"), (Q.Q1440p, "highres"), (Q.Q3072p, "highres"), (Q.Q480p, ""), (Q.Audio, "") })
            {
                // Resetting sent before each call makes a quality that was never sent read back as
                // "".
                await js("sent = ''");
                Assert.Equal(name == "" ? null : q, await Ui(() => h.ChangeQuality(q, false)));
                Assert.Equal(name, await js("sent"));
            }
        }

        [Fact]
        public async Task RatesThatFailToParseBecomeOne()
        {
            await open("tvxSample01");
            // Replaces GetPlaybackRates with a list holding an entry that will not parse, and
            // sends PlayerReady again so the handler reads the rates again; "x" becomes 1, giving
            // .5, 1, 2.
            await js("GetPlaybackRates = function () { return '0.5,x,2' }; notify('PlayerReady')");
            await Until(() => h.SupportedPlaybackRates.Length == 3);
            Assert.Equal(new[] { .5f, 1, 2 }, h.SupportedPlaybackRates);
        }
    }
}
