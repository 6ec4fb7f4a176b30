/*
 * Plays a video entry through two MediaElements: one shows the picture and the other plays a
 * separate audio stream when the chosen video has none. It can also cast the video to devices that
 * a device watcher finds. An open records the requested entry and quality and loads stream info
 * through the loader. It then either builds one adaptive source that carries both streams or sets
 * plain URI sources on both elements. Any failure goes to tryNext, which reopens with different
 * loader flags. Video state changes drive the audio element, AudioTimer_Tick adjusts the video's
 * playback rate until the two positions match, and the task returned by OpenVideoOverride is
 * completed in VideoElement_MediaOpened or faulted after repeated failures.
 */
using Telvimex;
using Telvimex.Devices;
using Telvimex.Extensions;
using Telvimex.Helpers;
using TelvimexTube;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml;
using Windows.Foundation;
using Windows.Web.Http.Headers;
using Windows.Web.Http;
using Windows.Media.Casting;
using myTube.Playback.Helpers;
using Windows.Media.Playback;
using Windows.UI.Xaml.Media;
using Windows.System;
using Windows.Security.Cryptography;
using System.Xml.Schema;
using Windows.Storage.Streams;
using Windows.Media.Core;
using Windows.Devices.Enumeration;
using Windows.Web;
using Windows.Media;
using Windows.Storage;
using Windows.Networking.Connectivity;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Streaming.Adaptive;

namespace myTube.Playback.Handlers
{
    public partial class MediaElementHandler : IVideoHandler
    {
        public override bool IsSupported { get; } = true;

        /// <summary>
        /// Builds the adaptive source used when a quality needs separate audio; open calls
        /// RegisterAdaptiveMediaSource on it with null when the stream carries its own audio.
        /// </summary>
        DashManifestProvider provider;
        private const string Tag = "MediaElementHandler";
        /// <summary>
        /// Count of failed opens for the current video; tryNext gives up at 15, and the count
        /// resets to 0 on each new open and when tryNext gives up.
        /// </summary>
        private int tries = 0;
        /// <summary>
        /// Task handed out by OpenVideoOverride; VideoElement_MediaOpened completes it with the
        /// quality, and tryNext faults it after the 15th failure.
        /// </summary>
        private TaskCompletionSource<YouTubeQuality> tcs = new TaskCompletionSource<YouTubeQuality>();
        VideoInfoLoader loader = new VideoInfoLoader();
        /// <summary>
        /// Entry and quality of the latest open, kept so that tryNext can repeat that open with
        /// other loader flags.
        /// </summary>
        private YouTubeEntry attemptedEntry;
        /// <summary>
        /// Info loaded by the latest open; it is copied into currentInfo only once the video has
        /// opened, so currentInfo keeps describing the playing stream while a new one loads.
        /// </summary>
        private YouTubeInfo attemptedInfo;
        private YouTubeInfo currentInfo;
        private YouTubeQuality attemptedQuality = YouTubeQuality.Q144p;
        /// <summary>
        /// Position to restore when the next video opens; VideoElement_MediaOpened applies it and
        /// resets it to zero, so zero means no pending seek.
        /// </summary>
        private TimeSpan seekTo = TimeSpan.Zero;
        /// <summary>
        /// open sets this to the info's HighestQuality for the request, then
        /// VideoElement_MediaOpened overwrites it with attemptedQuality.
        /// </summary>
        private YouTubeQuality quality = YouTubeQuality.Q144p;

        /// <summary>
        /// AudioElement has media only when the video stream lacks audio and no adaptive source was
        /// built; otherwise its source is null.
        /// </summary>
        private MediaElement VideoElement;
        private MediaElement AudioElement;
        private DeviceWatcher watcher;
        private Grid containerGrid;
        /// <summary>
        /// Device that the live castingConnection was made for; the parameterless
        /// castingConnectionAlreadyCreated compares against it.
        /// </summary>
        private CastingDevice currentCastingDevice;
        private CastingConnection castingConnection;

        protected override void SetPlaybackRate(float rate)
        {
            // Only VideoElement is checked; AudioElement is expected to exist whenever
            // VideoElement does. The base stores the rate, which the sync timer corrects the
            // video toward.
            if (VideoElement != null)
            {
                VideoElement.PlaybackRate = rate;
                AudioElement.PlaybackRate = rate;
            }
            base.SetPlaybackRate(rate);
        }

        public override TimeSpan Duration
        {
            get
            {
                // Zero when there is no video element, or while its natural duration has no time
                // span yet, for example during opening.
                if (VideoElement != null)
                {
                    if (VideoElement.NaturalDuration.HasTimeSpan)
                        return VideoElement.NaturalDuration.TimeSpan;
                }
                return TimeSpan.Zero;
            }
            protected set
            {
                throw new NotImplementedException();
            }
        }

        protected override TimeSpan PositionOverride
        {
            get
            {
                if (VideoElement != null)
                    return VideoElement.Position;

                return TimeSpan.Zero;
            }
            set
            {
                // Only the video moves here; VideoElement_SeekCompleted then copies the new
                // position to the audio element.
                VideoElement.Position = value;
            }
        }

        public override bool SupportsBackgroundAudio
        {
            get
            {
                // True only from the Anniversary Update on, and there only outside the Mobile
                // device family.
                return ApiInformationHelper.IsAnniversaryUpdate() ? DeviceInfo.GetForCurrentDevice().DeviceFamily != Telvimex.Devices.DeviceFamily.Mobile : false;
            }
            protected set
            {
                throw new NotImplementedException();
            }
        }

        public MediaElementHandler()
        {
            SupportsSavedVideos = true;
            // Transport controls are handled by this handler only where background audio is
            // supported.
            HandlesTransportControls = SupportsBackgroundAudio;
            SupportsVolume = true;
            SupportsVariablePlaybackRate = true;

            // A failure to create the watcher is swallowed and leaves watcher null, which
            // FindCastingDevicesOverride checks, so device discovery then does nothing.
            try
            {
                watcher = DeviceInformation.CreateWatcher(CastingDevice.GetDeviceSelector(CastingPlaybackTypes.Video));
                watcher.Added += Watcher_Added;
                watcher.Removed += Watcher_Removed;
            }
            catch { }

            SupportsCasting = true;
            CastingDeviceTypeName = "DLNA";
            SupportsCaptions = true;
        }

        protected override bool ShouldRegisterCastingDevice(VideoCastingDevice device)
        {
            // Only devices that wrap a Windows CastingDevice are accepted, because open and the
            // connection code cast UnderlyingCastingObject to that type.
            if (device.UnderlyingCastingObject is CastingDevice)
            {
                return true;
            }

            return false;
        }

        private void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
        }

        private async void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            if (args != null)
            {
                try
                {
                    // Resolves the casting device from the watcher's id; a null result skips the
                    // device, and any error is swallowed.
                    var d = await CastingDevice.FromIdAsync(args.Id);
                    if (d != null)
                    {
                        // Uses the device's friendly name unless it is blank, in which case the
                        // watcher's name for the device is shown instead.
                        VideoCastingDevice device = new VideoCastingDevice(d, string.IsNullOrWhiteSpace(d.FriendlyName) ? args.Name : d.FriendlyName, d.Id, this);

                        AddCastingDevice(device);
                    }
                }
                catch { }
            }
        }

        private void VideoElement_SeekCompleted(object sender, RoutedEventArgs e)
        {
            // Seeks only move the video, so the audio is brought to the same position afterwards;
            // this is skipped when the audio element has no media.
            if(AudioElement.HasMedia())
            AudioElement.Position = VideoElement.Position;
        }

        private DispatcherTimer audioTimer = new DispatcherTimer();

        private readonly TimeSpan AudioCheckInterval = TimeSpan.FromSeconds(0.05);
        /// <summary>
        /// Largest gap, in seconds, between the video and audio positions that AudioTimer_Tick
        /// allows before it changes the video's rate.
        /// </summary>
        private readonly double MaxAudioDistance = 0.05;

        private void AudioTimer_Tick(object sender, object e)
        {
            // With no audio left to sync, the timer stops itself; the two state-change handlers
            // start it again.
            if (!AudioElement.HasMedia())
            {
                audioTimer.Stop();
                return;
            }
            if (!VideoElement.HasMedia()) return;
            // Formula: resulting = current state + rounded(absolute value of difference of seconds * 2) * PlaybackRate * inverse of difference

            var diff = (VideoElement.Position - AudioElement.Position).TotalSeconds;
            // diff is positive when the video is ahead. Example: diff 0.3 gives 0.6, rounded with
            // step 0.25 to 0.5, so mul is 1.5. Because the video leads, mul becomes 1/1.5 ≈ 0.667,
            // and at PlaybackRate 1 the video slows until the audio catches up. A diff of -0.3
            // keeps mul at 1.5 and speeds the video up.
            if (Math.Abs(diff) > MaxAudioDistance)
            {
                double mul = 1 + MyMath.Round(Math.Abs(diff * 2), .25);
                if (diff > 0)
                {
                    mul = 1 / mul;
                }
                mul = mul * PlaybackRate;
                // Assigns only when the value differs, so an unchanged correction causes no rate
                // write on each tick.
                if (VideoElement.PlaybackRate != mul)
                {
                    VideoElement.PlaybackRate = mul;
                }
            }
            
            else if (VideoElement.PlaybackRate != PlaybackRate)
            {
                // Inside the tolerance, the video goes back to the user's rate.
                VideoElement.PlaybackRate = PlaybackRate;
            }
        }

        private async void VideoElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            ReportMediaEnded();
        }

        private void AudioElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // The sync check runs while the audio plays or buffers, and stops when the audio
            // closes, reopens or stops; Paused falls to default and leaves the timer as it is.
            switch (AudioElement.CurrentState)
            {
                case Windows.UI.Xaml.Media.MediaElementState.Buffering:
                case Windows.UI.Xaml.Media.MediaElementState.Playing:
                    if (!audioTimer.IsEnabled)
                        audioTimer.Start();
                    break;
                case Windows.UI.Xaml.Media.MediaElementState.Closed:
                case Windows.UI.Xaml.Media.MediaElementState.Opening:
                case Windows.UI.Xaml.Media.MediaElementState.Stopped:
                    if (audioTimer.IsEnabled)
                    {
                        audioTimer.Stop();
                    }
                    break;
                default:
                    break;
            }
        }

        protected override void GetStatusOverride(StringBuilder builder)
        {
            // The offset is audio minus video, rounded with step 1/1000, so a positive value means
            // the audio is ahead.
            builder
                .Append($"Audio player position: {(AudioElement != null ? AudioElement.Position.ToString() : "None")}\r\n")
                .Append($"Video player position: {(VideoElement != null ? VideoElement.Position.ToString() : "None")}\r\n")
                .Append($"Audio-video sync offset: {(AudioElement.HasMedia() && AudioElement != null && VideoElement != null ? $"{MyMath.Round((AudioElement.Position - VideoElement.Position).TotalSeconds, 1.0 / 1000.0)} seconds" : "No synching")}\r\n")
                .Append($"Audio player state: {(AudioElement != null ? AudioElement.CurrentState.ToString() : "None")}\r\n")
                .Append($"Video player state: {(VideoElement != null ? VideoElement.CurrentState.ToString() : "None")}\r\n")
                .Append($"Last audio exception (from MediaElement.MediaFailed): {lastAudioException}\r\n");
        }

        private void AudioElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Kept only for the status text; unlike a video failure, an audio failure does not
            // start a retry.
            lastAudioException = e.ErrorMessage;
        }

        private void AudioElement_MediaOpened(object sender, RoutedEventArgs e)
        {

        }

        private void VideoElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // Mirrors the video element's state into the handler's State and makes the audio
            // element follow, so playing, buffering, pausing and stopping the video also apply to
            // the audio.
            switch (VideoElement.CurrentState)
            {
                case MediaElementState.Playing:
                    State = VideoHandlerState.Playing;
                    if (AudioElement.HasMedia())
                    {
                        // Restarts the sync check in case it stopped itself while the audio had no
                        // media.
                        if(!audioTimer.IsEnabled)
                            audioTimer.Start();
                        AudioElement.Play();
                    }
                    break;
                case MediaElementState.Buffering:
                    State = VideoHandlerState.Loading;
                    // The audio pauses while the video buffers so that it does not run ahead.
                    if (AudioElement.HasMedia())
                    {
                        AudioElement.Pause();
                    }
                    break;
                case MediaElementState.Opening:
                    State = VideoHandlerState.Opening;
                    break;
                case MediaElementState.Paused:
                    State = VideoHandlerState.Paused;
                    if (AudioElement.HasMedia())
                    {
                        AudioElement.Pause();
                    }
                    break;
                case MediaElementState.Closed:
                    State = VideoHandlerState.Closed;
                    break;
                case MediaElementState.Stopped:
                    State = VideoHandlerState.Ended;
                    if (AudioElement.HasMedia())
                    {
                        AudioElement.Stop();
                    }
                    break;
                default:
                    break;
            }
        }

        private void VideoElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Each video failure counts as one try; a fresh Exception is passed, so if the retries
            // run out, the open's task faults with it rather than with the media error.
            tryNext(new Exception());
        }

        private string lastAudioException = "None";

        private async void VideoElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            // A pending seek from OpenVideoOverride or ChangeQualityOverride is applied once and
            // then cleared.
            if (seekTo != TimeSpan.Zero) { 
                VideoElement.Position = seekTo;
                seekTo = TimeSpan.Zero;
            }

            // The audio is awaited so that its position can be aligned before it plays.
            await AudioElement.WaitForOpened();

            if (AudioElement.HasMedia())
            {
                AudioElement.Position = VideoElement.Position; // the seek above does not reach an audio element still opening
                AudioElement.Play();
            }

            // TrySetResult has no effect on a task that is already completed, as when a quality
            // change reopens with the same tcs.
            if (tcs != null)
                tcs.TrySetResult(quality);

            // AutoPlay was turned off in OpenVideoOverride, so playback starts only here, with the
            // handler's volume and rate.
            AudioElement.Volume = VideoElement.Volume = Volume;
            VideoElement.PlaybackRate = PlaybackRate;
            VideoElement.Play();
            // The new info replaces currentInfo only now, so the available qualities below come
            // from the stream that actually opened.
            currentInfo = attemptedInfo; // Atomic
            quality = attemptedQuality; // Atomic
            var availableQualities =  Enum.GetValues(typeof(YouTubeQuality)).Cast<YouTubeQuality>().Where(q => currentInfo.HasQuality(q));
            SetAvailableQualities(availableQualities);

            // With a casting device selected, casting starts if a connection exists without a
            // source, and a failed start cancels casting; if there is no connection, or it already
            // has a source, only the thumbnail is shown.
            if (VideoCastingDevice != null)
            {
                if (castingConnectionAlreadyCreated() && !castingConnectionHasSource())
                {
                    var result = await setCastingConnectionSource();
                    Helper.Write(Tag, $"Casting connection status: {result}");
                    if(result == CastingConnectionErrorStatus.Succeeded)
                        UpdateThumbnail(ThumbnailQuality.High);
                    else
                        await CancelCasting();
                }
                else
                {
                    UpdateThumbnail(ThumbnailQuality.High);
                }
            }
            else
            {
                // For the Audio case, the thumbnail set in open is kept instead of
                // being removed.
                if (quality != YouTubeQuality.Audio)
                {
                    RemoveThumbnail();
                }
            }
        }

        protected override async Task<YouTubeQuality?> ChangeQualityOverride(YouTubeQuality quality)
        {
            // Builds below 14000 refuse Audio, and returning null signals that nothing
            // changed.
            if (Helper.OSVersion().Build < 14000)
            {
                if (quality == YouTubeQuality.Audio)
                    return null;
            }
            if (VideoElement != null)
            {
                // Keeps the current position so that VideoElement_MediaOpened resumes the new
                // quality at the same point.
                seekTo = VideoElement.Position;
                // Reopens with the loader's last flags and keeps the current tcs, so the caller's
                // open task is not replaced.
                if (CurrentEntry != null)
                {
                    await open(CurrentEntry, quality, loader.WatchPage, loader.Decipher); // VideoElement_MediaOpened will take care of the rest of this section (like thumbnails)
                }
            }

            // The requested quality is returned even when there is no video element to reopen.
            return quality;
        }

        protected override Task<YouTubeQuality> OpenVideoOverride(YouTubeEntry entry, YouTubeQuality quality, TimeSpan seekToOnOpen)
        {
            // AutoPlay is off on both elements so that neither starts before
            // VideoElement_MediaOpened has aligned them.
            if (VideoElement != null && AudioElement != null)
            {
                AudioElement.AutoPlay = VideoElement.AutoPlay = false;
            }

            State = VideoHandlerState.Opening;

            // Each new video starts with a fresh retry count.
            tries = 0;
            bool watch = false;
            bool decipher = false;

            // Entries whose author display name contains "vevo", in any case, start with the watch
            // page and decipher flags on; all others start with both off.
            if (entry.AuthorDisplayName.ToLower().Contains("vevo"))
            {
                watch = decipher = true;
            }
            seekTo = seekToOnOpen;
            // A fresh completion source is made for each open, the earlier one cancelled if still
            // pending; reopens for a quality change reuse the current one.
            tcs.TrySetCanceled();
            tcs = new TaskCompletionSource<YouTubeQuality>();
            
            // Not awaited; the caller waits on tcs.Task instead, which VideoElement_MediaOpened
            // completes and tryNext faults.
            open(entry, quality, watch, decipher);

            return tcs.Task;
        }

        private async Task open(YouTubeEntry entry, YouTubeQuality quality, bool watchPage, bool decipher)
        {
            State = VideoHandlerState.Opening;

            try
            {
                // Recorded before anything can throw, so that tryNext retries this same entry and
                // quality.
                this.attemptedQuality = quality;
                this.attemptedEntry = entry;

                CastingDevice device = null;
                // Null when no casting device is selected.
                if (this.VideoCastingDevice != null)
                {
                    device = this.VideoCastingDevice.UnderlyingCastingObject as CastingDevice;
                }
                else
                {
                    device = null;
                }

                // A connection is made only when none exists for this device. With a null device,
                // the call on it throws inside createCastingConnection, which leaves
                // castingConnection null after tearing down any earlier connection.
                if (!castingConnectionAlreadyCreated(device))
                {
                    createCastingConnection(device);
                }

                var info = await loader.LoadInfo(entry.ID, watchPage, decipher);

                // Both the video and the audio streams are limited to MP4.
                info.SetVideoEncoding(new[] { MediaEncoding.MP4 });
                info.SetAudioEncoding(new[] { MediaEncoding.MP4 });

                // Adaptive video is allowed only when no casting connection exists for the device.
                if (castingConnectionAlreadyCreated(device))
                {
                    info.AllowAdaptiveVideo = false;
                }
                else
                {
                    info.AllowAdaptiveVideo = true;
                }

                attemptedInfo = info;
                info.Allow60FPS = true;

                // The field gets the best quality the info offers for the request, while the URL
                // below still uses the requested quality.
                this.quality = info.HighestQuality(quality);

                var urlInfo = info.GetVideoUrlInfo(quality);

                // Checks that each key listed in sparams is present in the URL; the result is only
                // logged and never stops the open.
                if (urlInfo.Url.ContainsKey("sparams")) { 
                    var requiredSparams = YouTube.Split(urlInfo.Url["sparams"], ",");
                    var verified = true;
                    foreach (var param in requiredSparams)
                    {
                        if (!urlInfo.Url.ContainsKey(param))
                        {
                            Helper.Write(Tag, $"Video URL is missing key {param}");
                            verified = false;
                        }
                    }
                    if (!verified)
                    {
                        Helper.Write(Tag, "Video url is unverified");
                    }
                    else
                    {
                        Helper.Write(Tag, "Video url is verified");
                    }
                }

                // Only logged; the presence of axtags changes nothing else.
                if (urlInfo.Url.ContainsKey("axtags"))
                {
                    Helper.Write(Tag, "Contains axtags");
                }
                else
                {
                    Helper.Write(Tag, "Does not contain axtags");
                }

                MediaSource source = null;
                var createUriSource = false;

                // When the chosen stream has no audio, the code tries to combine both streams into
                // one adaptive source; if that fails, createUriSource stays true and the audio
                // plays from its own URI in AudioElement.
                if (info.QualityNeedsAudio(urlInfo))
                {
                    Helper.Write(Tag, "Video requires audio stream. Will attempt to create dash manifest.");
                    createUriSource = true;
                    // The adaptive path needs the setting on (the default), a video-only MP4 stream and an
                    // index range longer than one byte.
                    if(Settings.UseAdaptiveMediaSource.GetValueOrDefault(true)  && urlInfo.Encoding == MediaEncoding.Video0TrackMP4 && urlInfo.IndexRange != null && urlInfo.IndexRange.Value.Length > 1)
                    {
                        try
                        {
                            Helper.Write(Tag, "Creating adaptive media source");
                            // Passes the video link info together with the DashAudio link for the
                            // same quality.
                            var adaptive = await provider.GetAdaptiveMediaSource(info, urlInfo, info.GetVideoUrlInfo(quality, MediaLinkType.DashAudio));
                            if (adaptive != null)
                            {
                                createUriSource = false;
                                Helper.Write(Tag, "Adaptive media source created.");
                                source = MediaSource.CreateFromAdaptiveMediaSource(adaptive);
                            }
                            else
                            {
                                Helper.Write(Tag, "Adaptive media source not created. Null result returned.");
                            }
                        }
                        catch
                        {
                            Helper.Write(Tag, "Failed to create adaptive media source");
                            createUriSource = true;
                        }
                    }
                    else
                    {
                        Helper.Write(Tag, $"Did not create adaptive media source as the media either isn't MP4, the index range is too small/nonexistent, or adaptive playback is disabled");
                    }
                    
                }
                else
                {
                    // A stream that carries its own audio clears any adaptive source registered
                    // earlier.
                    provider.RegisterAdaptiveMediaSource(null);
                }

                // Fallback whenever no adaptive source was made, which includes every stream that
                // carries its own audio.
                if(source == null)
                {
                    Helper.Write(Tag, "No media source has been created. Creating fallback media source from Uri.");
                    source = MediaSource.CreateFromUri(urlInfo.Url.ToUri(UriKind.Absolute));
                }
                VideoElement.SetPlaybackSource(source);

                if (createUriSource)
                {
                    Helper.Write(Tag, "Setting audio player Uri");
                    // AudioElement gets the Audio link only in the URI fallback for a video-only
                    // stream; in every other case its source is cleared, so the sync code skips
                    // it.
                    AudioElement.Source = info.GetLink(YouTubeQuality.Audio).ToUri(UriKind.Absolute);
                }
                else
                {
                    Helper.Write(Tag, "Removing audio player Uri");
                    AudioElement.Source = null;
                }
                if (quality == YouTubeQuality.Audio)
                { 
                    // Audio-only playback shows the entry's high-quality thumbnail filling the
                    // view; every other quality clears the thumbnail.
                    UpdateThumbnail(entry.Thumbnails[ThumbnailQuality.High], Stretch.UniformToFill);
                }
                else
                {
                    UpdateThumbnail(null);
                }

                device = null;
                info = null;
                urlInfo = null;
                source = null;
            }
            catch (Exception ex)
            {
                // Any failure while loading info or building sources counts as one try.
                tryNext(ex);
            }
        }

        private async void tryNext(Exception ex)
        {
            // Each call counts one failed try; on the 15th, the open's task faults with this
            // exception and the handler closes.
            tries++;
            if (tries >= 15)
            {
                tries = 0;
                if (tcs != null)
                    tcs.TrySetException(ex);
                State = VideoHandlerState.Closed;

                return;
            }

            // The next flags come from the loader's WatchPage and Decipher: off/off and off/on go
            // to on/on, on/on goes to on/off, and on/off goes to off/off. A non-vevo entry
            // therefore cycles off/off, on/on, on/off, off/off, and so on, until it opens or the
            // tries run out.
            if (!loader.WatchPage && !loader.Decipher)
            {
                await open(attemptedEntry, attemptedQuality, true, true);
                return;
            }
            if (!loader.WatchPage && loader.Decipher)
            {
                await open(attemptedEntry, attemptedQuality, true, true);
                return;
            }
            if (loader.WatchPage && loader.Decipher)
            {
                await open(attemptedEntry, attemptedQuality, true, false);
                return;
            }
            if (loader.WatchPage && !loader.Decipher)
            {
                await open(attemptedEntry, attemptedQuality, false, false);
                return;
            }
            await open(attemptedEntry, attemptedQuality, true, false);
        }

        private bool castingConnectionAlreadyCreated()
        {
            return castingConnectionAlreadyCreated(currentCastingDevice);
        }

        private bool castingConnectionAlreadyCreated(CastingDevice device)
        {
            // True only when a connection exists and was made for this exact device; a null device
            // never matches.
            if (castingConnection != null && device != null && castingConnection.Device == device)
            {
                return true;
            }

            return false;
        }

        private bool castingConnectionHasSource()
        {
            // Reading Source can throw, and any error counts as having no source.
            try
            {
                if (castingConnection != null)
                {
                    return castingConnection.Source != null;
                }
            }
            catch { }

            return false;
        }

        private async Task<CastingConnectionErrorStatus> setCastingConnectionSource()
        {
            try
            {
                if (castingConnection != null)
                {
                    // Starts casting the video element's content over the connection; an exception
                    // gives DeviceError, and a missing connection gives Unknown.
                    return await castingConnection.RequestStartCastingAsync(VideoElement.GetAsCastingSource());
                }
            }
            catch
            {
                return CastingConnectionErrorStatus.DeviceError;
            }

            return CastingConnectionErrorStatus.Unknown;
        }

        private void createCastingConnection(CastingDevice device)
        {
            if (castingConnectionAlreadyCreated(device))
            {
                return;
            }

            // A connection to a different device is torn down before the new one is made.
            if (castingConnection != null)
            {
                destroyCastingConnection();
            }

            try
            {
                // currentCastingDevice and the event handlers are set only once creation succeeds;
                // a failure, including a null device, leaves castingConnection null.
                castingConnection = device.CreateCastingConnection();
                currentCastingDevice = device;
                castingConnection.StateChanged += CastingConnection_StateChanged;
                castingConnection.ErrorOccurred += CastingConnection_ErrorOccurred;
            }
            catch
            {
                castingConnection = null;
            }
        }

        private void CastingConnection_ErrorOccurred(CastingConnection sender, CastingConnectionErrorOccurredEventArgs args)
        {
            Helper.Write(Tag, $"Error occured with casting connection: {args.ErrorStatus}, {args.Message}");
            // Any error on the connection cancels casting.
            CancelCasting();
        }

        private void CastingConnection_StateChanged(CastingConnection sender, object args)
        {
            Helper.Write(Tag, $"Casting connection state changed: {sender.State}");
        }

        protected override async Task PlayOverride()
        {
            // Each element is driven only if it exists; with no separate audio source, the audio
            // element has nothing to play.
            if (VideoElement != null)
                VideoElement.Play();
            if (AudioElement != null)
                AudioElement.Play();
        }

        protected override async Task PauseOverride()
        {
            if (VideoElement != null)
                VideoElement.Pause();
            if (AudioElement != null)
                AudioElement.Pause();
        }

        protected override async Task StopOverride()
        {
            if (VideoElement != null)
                VideoElement.Stop();
            if (AudioElement != null)
                AudioElement.Stop();
        }

        protected override async Task DeregisterCastingDeviceOverride(VideoCastingDevice device)
        {
            // There is only one connection, so deregistering any device drops it.
            destroyCastingConnection();
        }

        protected override async Task FindCastingDevicesOverride()
        {
            try
            {
                // Starts the watcher only when it is neither started nor stopping, and stops it as
                // soon as StartAsync completes; devices found in between arrive through
                // Watcher_Added.
                if (watcher != null && !(watcher.Status == DeviceWatcherStatus.Started || watcher.Status == DeviceWatcherStatus.Stopping))
                {
                    await watcher.StartAsync();
                    watcher.Stop();
                }
            }
            catch { }
        }

        protected override void VolumeChanged(double volume)
        {
            // The volume goes to both elements so that the separate audio track follows the user's
            // setting.
            if (VideoElement != null)
                VideoElement.Volume = volume;
            if (AudioElement != null)
                AudioElement.Volume = volume;
        }
    }

}
