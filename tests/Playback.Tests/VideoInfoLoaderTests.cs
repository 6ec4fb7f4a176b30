/*
 * Checks VideoInfoLoader against the local server that TestHost maps for the video site. The tests
 * cover which loading path (info endpoint, watch page, deciphering) loads each sample id, what the
 * resulting YouTubeInfo reports, how quality and link-type requests pick a stream, and that an
 * adaptive stream answers range requests with a sidx box. The constructor calls TestHost.Start
 * before each test, and Start only starts the server once. load builds a new loader for each call,
 * and get sends raw HTTP requests to the returned URLs.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TelvimexTube;
using Xunit;

namespace Playback.Tests
{
    public class VideoInfoLoaderTests
    {
        /// <summary>
        /// Sample loads from the info endpoint, NoInfo only from the watch page, Vevo only when
        /// deciphered, and Sphere is a spherical video.
        /// </summary>
        const string Sample = "tvxSample01", Vevo = "tvxVevo0002", Sphere = "tvxSphere03", NoInfo = "tvxNoInfo04";
        static readonly HttpClient http = new HttpClient();

        public VideoInfoLoaderTests() => TestHost.Start();

        static Task<YouTubeInfo> load(string id, bool watchPage = false, bool decipher = false) => new VideoInfoLoader().LoadInfo(id, watchPage, decipher);

        /// <summary>
        /// A given range is sent as a Range header, whose first and last bytes are inclusive under
        /// HTTP; ResponseHeadersRead returns once the headers arrive, so the status can be checked
        /// without reading the body.
        /// </summary>
        static async Task<HttpResponseMessage> get(URLConstructor url, UrlRange? range = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url.ToUri());
            if (range != null)
            {
                request.Headers.Range = new RangeHeaderValue((long)range.Value.Start, (long)range.Value.End);
            }
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        [Fact]
        public async Task InfoEndpointGivesDetailsCaptionsAndStreams()
        {
            var loader = new VideoInfoLoader();
            var info = await loader.LoadInfo(Sample, false, false);
            // A plain LoadInfo with both flags false leaves WatchPage and Decipher false on the
            // loader.
            Assert.False(loader.WatchPage || loader.Decipher);
            Assert.Equal(("Harbour at dawn", "Telvimex Samples", 212.0), (info.Title, info.AuthorDisplayName, info.Duration.TotalSeconds));
            // 21540 s is 5 h 59 min.
            Assert.Equal(TimeSpan.FromSeconds(21540), info.ExpiresIn);
            Assert.Equal(VideoProjection.Normal, info.Projection);
            Assert.Equal(new[] { "en", "de" }, info.Captions.Select(c => c.LanguageCode));
            // Fetches the second caption track, the "de" one, and checks its text.
            Assert.Contains("Deutsch", await http.GetStringAsync(info.Captions[1].Url));
            Assert.Equal(8, info.Streams.Count);
            Assert.Equal("https://www.youtube.com/vi/tvxSample01/maxresdefault.jpg", info.Thumbnails[ThumbnailQuality.Max].ToString());
        }

        [Fact]
        public async Task WatchPageLoadsWhatTheInfoEndpointRefuses()
        {
            // With default flags LoadInfo throws for NoInfo; the params overload with the watch
            // page on loads it and sets WatchPage on the loader.
            await Assert.ThrowsAnyAsync<Exception>(() => load(NoInfo));
            var loader = new VideoInfoLoader();
            var info = await loader.LoadInfo(NoInfo, new VideoInfoLoaderParams(true, false));
            Assert.True(loader.WatchPage);
            Assert.Equal(("Members lecture", YouTubeQuality.Q720p), (info.Title, info.HighestQuality(YouTubeQuality.Auto)));
            Assert.Equal(VideoProjection.Spherical, (await load(Sphere, true)).Projection);
        }

        [Fact]
        public async Task CipheredStreamsLoadOnlyDecipheredAndNeedTheirSignature()
        {
            // Vevo fails through the watch page without deciphering, but loads from the info
            // endpoint with deciphering on.
            await Assert.ThrowsAnyAsync<Exception>(() => load(Vevo, true, false));
            var url = (await load(Vevo, false, true)).GetLink(YouTubeQuality.Q720p);
            Assert.Equal(200, (int)(await get(url)).StatusCode);
            // Blanking sig on the same URL turns the 200 into a 403.
            url["sig"] = "";
            Assert.Equal(403, (int)(await get(url)).StatusCode);
        }

        [Fact]
        public async Task AllMethodsFallThroughToTheOneThatWorks()
        {
            var loader = new VideoInfoLoader();
            // Tried in this order: watch page, then the plain info endpoint, then watch page with
            // deciphering; only the last loads Vevo, and the loader's flags show that method.
            var order = new[] { new VideoInfoLoaderParams(true, false), new VideoInfoLoaderParams(false, false), new VideoInfoLoaderParams(true, true) };
            var info = await loader.LoadInfoAllMethods(Vevo, order);
            Assert.Equal("NightDriveVEVO", info.AuthorDisplayName);
            Assert.True(loader.WatchPage && loader.Decipher);
            // When no method works, the exception that comes out carries the 404.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => loader.LoadInfoAllMethods("tvxUnknown9", order));
            Assert.Contains("404", e.Message);
        }

        [Fact]
        public async Task QualityDowngradesAndLinkTypesChooseTheStream()
        {
            var info = await load(Sample);
            // Auto gives 1080p; 720p60 falls to 720p while 60 fps is off; 240p, below every stream
            // offered, comes up to 360p.
            Assert.Equal(YouTubeQuality.Q1080p, info.HighestQuality(YouTubeQuality.Auto));
            Assert.Equal(YouTubeQuality.Q720p, info.HighestQuality(YouTubeQuality.Q720p60fps));
            Assert.Equal(YouTubeQuality.Q360p, info.HighestQuality(YouTubeQuality.Q240p));
            Assert.False(info.HasQuality(YouTubeQuality.Q1080p60fps));
            info.Allow60FPS = true;
            // With 60 fps allowed, even a 4320p request settles on 1080p60, the best stream
            // offered.
            Assert.Equal(YouTubeQuality.Q1080p60fps, info.HighestQuality(YouTubeQuality.Q4320p));
            Assert.Equal(299, info.GetVideoUrlInfo(YouTubeQuality.Auto).Itag);
            Assert.Equal(22, info.GetVideoUrlInfo(YouTubeQuality.Q720p60fps).Itag);
            // The link type changes the stream picked for the same quality; an Audio request and a
            // DashAudio request get the same itag.
            Assert.Equal(136, info.GetVideoUrlInfo(YouTubeQuality.Q720p, MediaLinkType.Adaptive).Itag);
            Assert.Equal(140, info.GetVideoUrlInfo(YouTubeQuality.Q720p, MediaLinkType.DashAudio).Itag);
            Assert.Equal(140, info.GetVideoUrlInfo(YouTubeQuality.Audio).Itag);
            // The 1080p stream needs a separate audio stream; the 720p one does not.
            Assert.True(info.QualityNeedsAudio(info.GetVideoUrlInfo(YouTubeQuality.Q1080p)));
            Assert.False(info.QualityNeedsAudio(info.GetVideoUrlInfo(YouTubeQuality.Q720p)));
        }

        [Fact]
        public async Task EncodingsRulesAndAdaptiveOffNarrowTheChoice()
        {
            var info = await load(Sample);
            info.SetVideoEncoding(new[] { MediaEncoding.WebM });
            // With WebM only, a 360p request gets the 1080p stream, itag 248, and HighestQuality
            // reports 1080p.
            Assert.Equal((248, YouTubeQuality.Q1080p), (info.GetVideoUrlInfo(YouTubeQuality.Q360p).Itag, info.HighestQuality(YouTubeQuality.Q360p)));
            info.SetVideoEncoding(new[] { MediaEncoding.MP4 });
            Assert.Equal(137, info.GetVideoUrlInfo(YouTubeQuality.Q1080p).Itag);
            // With adaptive video off, 1080p falls back to 720p and 480p is no longer offered.
            info.AllowAdaptiveVideo = false;
            Assert.Equal(YouTubeQuality.Q720p, info.HighestQuality(YouTubeQuality.Q1080p));
            Assert.False(info.HasQuality(YouTubeQuality.Q480p));
            info.AllowAdaptiveVideo = true;
            // The rule, keyed "360", rejects adaptive audio; with it gone, neither Audio nor
            // 1080p, which needs separate audio, is offered.
            info.AddEncodingPreferenceRule("360", a => !(a.Type == MediaType.Audio && ItagMap.IsAdaptive(a.Itag)));
            Assert.False(info.HasQuality(YouTubeQuality.Audio) || info.HasQuality(YouTubeQuality.Q1080p));
        }

        [Fact]
        public async Task AdaptiveStreamIsServedInRangesWithItsSidx()
        {
            var video = (await load(Sample)).GetVideoUrlInfo(YouTubeQuality.Q1080p, MediaLinkType.Adaptive);
            var index = video.IndexRange.Value;
            // Requests just the index bytes of the 1080p adaptive stream.
            var response = await get(video.Url, index);
            var box = await response.Content.ReadAsByteArrayAsync();
            Assert.Equal(206, (int)response.StatusCode);
            Assert.Equal(index.Length, box.Length);
            // A 206 whose body is exactly the range, starting with the box's big-endian 32-bit
            // size and then the type "sidx".
            Assert.Equal(((uint)index.Length, "sidx"), (BinaryPrimitives.ReadUInt32BigEndian(box), System.Text.Encoding.ASCII.GetString(box, 4, 4)));
            // 212 s in 5 s segments: 43 references, each of bitrate / 8 * 5 bytes but the last.
            Assert.Equal((43, video.Bitrate / 8 * 5), (BinaryPrimitives.ReadUInt16BigEndian(box.AsSpan(30)), BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(32))));
        }
    }
}
