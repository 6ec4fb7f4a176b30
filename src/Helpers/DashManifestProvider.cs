using Telvimex;
using Telvimex.Extensions;
using Telvimex.Helpers;
using Telvimex.Media.Adaptive;
using Telvimex.Networking;
using TelvimexTube;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Media.Streaming.Adaptive;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Windows.Web.Http;
using Windows.Web.Http.Headers;

namespace myTube.Playback.Helpers
{
	public partial class DashManifestProvider : IDisposable
	{
		private const int Port = 47241;
		private AdaptiveMediaSource currentSource;
		private const string Tag = nameof(DashManifestProvider);
		private HttpClient client;
		private DashManifest currentManifest;

		public AdaptiveMediaSource CurrentSource => currentSource;

		public VideoHandlerSettings VideoHandlerSettings { get; } = new VideoHandlerSettings();

		public DashManifestProvider()
		{
			client = new HttpClient(YouTube.VideoInfoHttpFilter);
			client.DefaultRequestHeaders.UserAgent.TryParseAdd(YouTube.UserAgent);
		}

		public async Task StartServer()
		{
			if (listener == null)
			{
				listener = new System.Net.HttpListener();
				listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
				listener.Start();
				serve(listener);
			}
		}

		public async Task StopServer()
		{
			listener?.Close();
			listener = null;
		}

		public Task<AdaptiveMediaSource> GetAdaptiveMediaSource(YouTubeEntry entry, params VideoUrlInfo[] urls)
		{
			return GetAdaptiveMediaSource(entry, true, urls);
		}

		public async Task<AdaptiveMediaSource> GetAdaptiveMediaSource(YouTubeEntry entry, bool registerMediaSource, params VideoUrlInfo[] urls)
		{
			var manifestStream = await GetManifestStream(entry, urls);
			return await GetAdaptiveMediaSource(manifestStream, registerMediaSource);
		}

		public async Task<AdaptiveMediaSource> GetAdaptiveMediaSource(DashManifest manifest, bool registerMediaSource)
		{
			var manifestStream = await GetManifestStream(manifest);
			return await GetAdaptiveMediaSource(manifestStream, registerMediaSource);
		}

		public async Task<AdaptiveMediaSource> GetAdaptiveMediaSource(IInputStream manifestStream, bool registerMediaSource)
		{
			if (manifestStream == null)
			{
				return null;
			}

			// This method owns the stream and disposes it on every path, including success,
			// failure and a thrown exception.
			try
			{
				// This is a fallback base URI, used when no IPv4 address can be resolved.
				var baseUri = new Uri("http://player.example/adaptive");

				// Give a real URI if possible because this URI is used to resolve relative URLs used in the manifest.
				try
				{
					var ipaddress = Network.IpAddressPlusPort(Port, Windows.Networking.HostNameType.Ipv4);
					baseUri = new Uri($"http://{ipaddress}/manifest.xml");
				}
				catch
				{
					// ignored
				}

				AdaptiveMediaSourceCreationResult results = await AdaptiveMediaSource.CreateFromStreamAsync(
					manifestStream,
					baseUri,
					"application/dash+xml");

				Helper.Write(Tag, $"AdaptiveMediaSource.CreateFromStreamAsync result: {results.Status}");

				if (results.Status == AdaptiveMediaSourceCreationStatus.Success)
				{
					if (registerMediaSource)
					{
						RegisterAdaptiveMediaSource(results.MediaSource);
					}
					return results.MediaSource;
				}
				else
				{
					// A failed creation is turned into an exception, so callers get either a
					// source or a throw, and null only when the stream itself is null.
					throw new Exception($"Failed to create adaptive media source with status: {results.Status}", results.ExtendedError);
				}
			}
			catch (Exception e)
			{
				Helper.Write(Tag, $"Exception creating AdaptiveMediaSource: {e}");
				throw;
			}
			finally
			{
				manifestStream.Dispose();
			}
		}

		public async Task<IInputStream> GetManifestStream(DashManifest manifest)
		{
			if(manifest == null)
			{
				return null;
			}

			// A manifest with no periods is rejected here, before any stream is built, rather than
			// handed to AdaptiveMediaSource.
			if (manifest.Periods.Count == 0)
			{
				Helper.Write(Tag, "This DASH manifest contains 0 periods. It will not be converted to a stream.");
				throw new InvalidOperationException("This DASH manifest contains 0 periods. It will not be converted to a stream.");
			}

			var xml = manifest.ToXml().ToString();
			var manifestStream = new InMemoryRandomAccessStream();
			var xmlBuffer = CryptographicBuffer.ConvertStringToBinary(xml, BinaryStringEncoding.Utf8);
			await manifestStream.WriteAsync(xmlBuffer);
			// The write leaves the position at the end, so the stream is rewound for the reader.
			manifestStream.Seek(0);
			return manifestStream;
		}

		public async Task<IInputStream> GetManifestStream(YouTubeEntry entry, params VideoUrlInfo[] urls)
		{
			var manifest = await GetManifest(entry, urls);
			return await GetManifestStream(manifest);
		}

		public async Task<DashManifest> GetManifest(YouTubeEntry entry, params VideoUrlInfo[] urls)
		{
			var duration = entry.Duration;

			const string durKey = "dur";
			// The "dur" value of the first url, when it parses as seconds, replaces the entry's
			// duration, because it describes the stream itself.
			if (urls.Length > 0 && urls[0].Url.ContainsKey(durKey) && double.TryParse(urls[0].Url[durKey], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
			{
				duration = TimeSpan.FromSeconds(d);
			}

			var manifest = new DashManifest
			{
				MediaPresentationDuration = duration,
				MinBufferTime = TimeSpan.FromSeconds(5),
				Profile = DashProfile.ISOONDEMAND2011,
				ID = entry.ID,
			};

			var period = manifest.Periods.AddAndReturn(new DashPeriod());

			var representationTasks = new List<Task>();
			foreach (var urlInfo in urls)
			{
				// Streams without both an init range and an index range cannot be described as a
				// segment list, so they are left out of the manifest entirely.
				if (!urlInfo.InitRange.HasValue || urlInfo.InitRange.Value.Length == 0
				|| !urlInfo.IndexRange.HasValue || urlInfo.IndexRange.Value.Length == 0)
				{
				    continue;
				}

				var encoding = ItagMap.GetEncoding(urlInfo);
				// Video-only and audio streams get a representation here, so the picture and its
				// sound play together. Other encodings (muxed streams) add nothing.
				if (encoding == MediaEncoding.Video0TrackMP4 || encoding == MediaEncoding.Audio)
				{
					// Streams with the same MIME type share one adaptation set, so the
					// player can switch between their bitrates.
					var adaptationSet = period.AdaptationSets.FirstOrDefault(a => a.MimeType == urlInfo.Mime) ??
					    period.AdaptationSets.AddAndReturn(new DashAdaptationSet() { MimeType = urlInfo.Mime });

					var representation = adaptationSet.Representations.AddAndReturn(new DashRepresentation
					{
						BaseUrl = urlInfo.Url.ToString(),
						Bandwidth = urlInfo.Bitrate,
						ID = urlInfo.Itag.ToString(),
						Codecs = urlInfo.Codecs,
					});

					{
						if (urlInfo.FPS.HasValue)
						{
							representation.FrameRate = $"{urlInfo.FPS.Value}";
						}

						if (urlInfo.Size.HasValue)
						{
							representation.Width = urlInfo.Size.Value.Width;
							representation.Height = urlInfo.Size.Value.Height;
						}
					}

					// Index downloads run concurrently and are awaited together below. The
					// representation is already in the manifest, so if its request fails it stays
					// without a segment list.
					representationTasks.Add(getDashRepresentation());

					async Task getDashRepresentation()
					{
						var initRange = urlInfo.InitRange.Value;
						var indexRange = urlInfo.IndexRange.Value;

						using (var request = new HttpRequestMessage(HttpMethod.Get, urlInfo.Url.ToUri(UriKind.Absolute)))
						{
							if (YouTube.Settings.SetAccessTokenInVideoInfoLoader)
							{
								foreach (var c in YouTube.PrivateAPICookies)
								{
									request.Headers.Cookie.Add(c);
								}
							}

							// Only the index range is fetched. The init range is written into the
							// manifest and read later by the player.
							request.Headers.AddOrUpdate("Range", $"bytes={indexRange.Start}-{indexRange.End}");

							using (var response = await client.SendRequestAsync(request))
							{
								// A 302 is also read as the index body. Any other non-success
								// status leaves this representation without segments instead of
								// failing the whole manifest.
								if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Found)
								{
									return;
								}

								var buffer = await response.Content.ReadAsBufferAsync();
								var segmentBufferArray = buffer.ToArray();

								representation.SegmentList = new DashSegmentList()
								{
									Initialization = new DashInitialization()
									{
										SourceUrl = urlInfo.Url.ToString(),
										Range = new ByteRange(initRange.Start, initRange.End),
									},
								};

								var segmentTimeline = representation.SegmentList.SegmentTimeline.AddAndReturn(new DashSegmentTimeline());

								if (encoding == MediaEncoding.Video0TrackMP4 || encoding == MediaEncoding.Audio)
								{
									var reader = new MediaBoxReader(segmentBufferArray);
									var sidx = reader.ReadSIDX();
									var offsets = sidx.Offsets();
									// A sidx reference offset counts from the first byte after the
									// index box, so each range is shifted by IndexRange.End + 1.
									// Example: index ends at 999 and a reference has offset 0 and
									// size 5000, so its range is bytes 1000-5999.
									var offset = indexRange.End + 1; // The segments start after IndexRange.

									representation.SegmentList.Timescale = (int)sidx.TimeScale;

									for (var i = 0; i < offsets.Count; i++)
									{
										var segmentUrl = new DashSegmentUrl()
										{
											MediaRange = new ByteRange((ulong)offsets[i].ByteOffset + offset, (ulong)offsets[i].ByteOffset + offsets[i].Segment.ReferencedSize + offset - 1)
										};

										representation.SegmentList.SegmentURLs.Add(segmentUrl);
										// Durations are in sidx ticks, read against the Timescale
										// set above, so a 48000 timescale with a duration of
										// 240000 is five seconds.
										segmentTimeline.S.Add(new DashS { Duration = (int)offsets[i].Segment.SubsegmentDuration });
									}
								}
							}
						}
					}
				}
			}

			await Task.WhenAll(representationTasks);

			Helper.Write(Tag, "Created dash manifest for " + entry.ID);
			currentManifest = manifest;
			return manifest;
		}

		private void Diagnostics_DiagnosticAvailable(AdaptiveMediaSourceDiagnostics sender, AdaptiveMediaSourceDiagnosticAvailableEventArgs args)
		{

		}

		private async void CurrentSource_DownloadRequested(AdaptiveMediaSource sender, AdaptiveMediaSourceDownloadRequestedEventArgs args)
		{
			// When the setting is unset it counts as true, so requests are loaded here unless the
			// setting is explicitly false.
			if (!(VideoHandlerSettings.ManuallyLoadAdaptiveMedia ?? true))
			{
				return;
			}

			// This allows the app to take a deferral if it is performing some async action
			// to detemine what to do with a particular download request.
			// We'll fire off an Http request. We just need to let the MediaSource know
			// we may take some time to determine what to do.
			var deferral = args.GetDeferral();

			try
			{
				using (var request = new HttpRequestMessage(HttpMethod.Get, args.ResourceUri))
				{
					if (YouTube.Settings.SetAccessTokenInVideoInfoLoader)
					{
						foreach (var c in YouTube.PrivateAPICookies)
						{
							request.Headers.Cookie.Add(c);
						}
					}

					if(args.ResourceByteRangeOffset.HasValue && args.ResourceByteRangeLength.HasValue)
					{
						// HTTP ranges are inclusive, so the end is offset + length - 1. For
						// example, offset 100 and length 50 give bytes=100-149.
						request.Headers.Add("Range", $"bytes={args.ResourceByteRangeOffset}-{args.ResourceByteRangeLength + args.ResourceByteRangeOffset - 1}");
					}

					try
					{
						// Only the headers are awaited, so the body can stream to the media source
						// instead of being buffered first. It is not disposed here: that would close the
						// stream the media source reads after this handler returns.
						var response = await client.SendRequestAsync(request, HttpCompletionOption.ResponseHeadersRead);
						{
							// On failure or exception the result is left unset, which leaves the
							// download to the media source itself.
							if (response.IsSuccessStatusCode)
							{
								// When we have the result stream, we need to set
								// some variables on the Result object.
								// Again, this is part of the Asynchronous nature of the AdaptiveMediaSource.
								// So we need to set these values
								// *after* our request has gotten a response from the server.
								var result = args.Result;

								var stream = await response.Content.ReadAsInputStreamAsync();

								result.InputStream = stream;

								// In order to instruct AdaptiveMediaSource to resend requests with exactly
								// the same range, sometimes its necessary to set the range on the
								// IAdaptiveMediaSourceDownloadResult object.  Most often, this is used
								// If you are getting a 404 but the backing CDN requires exactly the same range
								args.Result.ResourceByteRangeLength = args.ResourceByteRangeLength;
								args.Result.ResourceByteRangeOffset = args.ResourceByteRangeOffset;

								// If you have a more specific content type than what manifest declares
								// you can declare a more specific type here
								args.Result.ContentType = response.Content.Headers.ContentType.MediaType;

								// You may want to set the result URI to a new updated value
								// If your request was resolved
								// For example, if you got redirected from relative to absolute or http to https
								args.Result.ResourceUri = args.ResourceUri;
							}
						}
					}
					catch (Exception e)
					{
						Helper.Write(Tag, $"Exception loading segment: {e}");
					}
				}
			}
			finally
			{
				// The deferral must be completed on every path, or the media source waits on this
				// request indefinitely.
				deferral.Complete();
			}
		}

		private void CurrentSource_DownloadCompleted(AdaptiveMediaSource sender, AdaptiveMediaSourceDownloadCompletedEventArgs args)
		{

		}

		private void CurrentSource_DownloadFailed(AdaptiveMediaSource sender, AdaptiveMediaSourceDownloadFailedEventArgs args)
		{

		}

		public void AddToVideoHandlerLog(StringBuilder builder)
		{
			if (CurrentSource != null)
			{
				builder.AppendLine("Media file bitrate: " + convertBitsToDownloadRate(CurrentSource.CurrentPlaybackBitrate));
				builder.AppendLine("Media download rate: " + convertBitsToDownloadRate(CurrentSource.InboundBitsPerSecond));
			}
		}

		private string convertBitsToDownloadRate(double inbound)
		{
			// The input is in bits per second. Dividing by 8 gives bytes, so the units shown are
			// bytes.
			inbound /= 8;

			var str = "b/s";

			// The units are decimal. For example, 16,000,000 bits/s becomes 2,000,000 B/s, which
			// is shown as 2 MB/s.
			if (inbound > 1000000)
			{
				inbound /= 1000000;
				str = "MB/s";
			}
			else if (inbound > 1000)
			{
				inbound /= 1000;
				str = "KB/s";
			}

			return $"{MyMath.Round(inbound, 0.01)} {str}";
		}

		public void Dispose()
		{
			// Passing null unregisters the current source before the shared client is disposed.
			RegisterAdaptiveMediaSource(null);
			client.Dispose();
		}
	}
}
