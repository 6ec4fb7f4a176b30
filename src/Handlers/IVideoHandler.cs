using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telvimex.Helpers;
using TelvimexTube;
using Windows.Foundation;
using Windows.Media;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;

namespace myTube.Playback.Handlers
{
    /// <summary>
    /// The base of every playback handler: opens entries of a playlist, reports state, quality and
    /// thumbnails, preloads, casts, and drives the system transport controls.
    /// </summary>
    public abstract class IVideoHandler
    {
        private VideoHandlerState state = VideoHandlerState.Closed;
        private double volume = 1;
        private double playbackRate = 1;
        private IList<YouTubeEntry> playlist;
        private SystemMediaTransportControls transportControls;
        private readonly Dictionary<string, VideoInfoPreload> preloads = new Dictionary<string, VideoInfoPreload>();
        private readonly List<VideoCastingDevice> castingDevices = new List<VideoCastingDevice>();

        protected IVideoHandler()
        {
            Tag = GetType().Name;
        }

        public event TypedEventHandler<IVideoHandler, MediaOpenedEventArgs> MediaOpened;
        public event TypedEventHandler<IVideoHandler, MediaFailedEventArgs> MediaFailed;
        public event TypedEventHandler<IVideoHandler, MediaEndedArgs> MediaEnded;
        public event TypedEventHandler<IVideoHandler, QualityChangedEventArgs> QualityChanged;
        public event TypedEventHandler<IVideoHandler, VideoHandlerState> StateChanged;
        public event TypedEventHandler<IVideoHandler, AvailableQualitiesChangedEventArgs> AvailableQualitiesChanged;
        public event TypedEventHandler<IVideoHandler, PlaylistButtonsEventArgs> PlaylistButtonsSet;
        public event TypedEventHandler<IVideoHandler, MediaThumbnailChanged> ThumbnailChanged;

        /// <summary>Whether this handler can run on this system.</summary>
        public abstract bool IsSupported { get; }
        public bool SupportsSavedVideos { get; protected set; }
        public bool RequiresUIThreadPlayback { get; protected set; } = true;
        public bool SupportsVariablePlaybackRate { get; protected set; }
        public bool SupportsVolume { get; protected set; }
        public bool SupportsCaptions { get; protected set; }
        public bool SupportsFrameByFrameControl { get; protected set; }
        public bool SupportsAspectRatioMode { get; protected set; }
        public bool SupportsLiveVideos { get; protected set; }
        public bool SupportsCasting { get; protected set; }
        /// <summary>The kind of device this handler casts to, e.g. "DLNA".</summary>
        public string CastingDeviceTypeName { get; protected set; }
        /// <summary>Whether the base drives the system transport controls while media runs.</summary>
        public bool HandlesTransportControls { get; protected set; }
        public virtual bool SupportsBackgroundAudio { get; protected set; }

        /// <summary>The name this handler logs under.</summary>
        protected string Tag { get; set; }
        /// <summary>The UI dispatcher of the container that hosts this handler.</summary>
        protected CoreDispatcher Dispatcher { get; private set; }

        /// <summary>The entry now open.</summary>
        public YouTubeEntry CurrentEntry { get; private set; }
        /// <summary>The entry of the latest open, whether it succeeded or not.</summary>
        public YouTubeEntry AttemptedEntry { get; private set; }
        /// <summary>The quality the user asked for.</summary>
        public YouTubeQuality RequestedQuality { get; private set; }
        /// <summary>The quality now playing.</summary>
        public YouTubeQuality CurrentQuality { get; private set; }
        /// <summary>The qualities the open media offers; null until known.</summary>
        public YouTubeQuality[] AvailableQualities { get; private set; }
        /// <summary>Whether the playlist has an entry after and before the current one.</summary>
        public PlaylistButtonsEventArgs PlaylistButtons { get; private set; } = new PlaylistButtonsEventArgs(false, false);
        /// <summary>Frames per second of the open media, for frame steps.</summary>
        public double Framerate { get; protected set; } = 30;
        public VideoProjection Projection { get; protected set; }
        /// <summary>Whether the media is stopped when it ends.</summary>
        public bool StopOnMediaEnded { get; set; }
        /// <summary>Whether the transport controls stay enabled after media stops running.</summary>
        public bool TransportControlsLingerAfterPlayback { get; set; }
        public AspectRatioMode AspectRatioMode { get; private set; }
        /// <summary>The playback rates this handler offers; null leaves it to the caller.</summary>
        public float[] SupportedPlaybackRates { get; protected set; }
        /// <summary>True while the state is Opening, Loading, Playing or Paused.</summary>
        public bool MediaRunning { get; private set; }

        public VideoHandlerState State
        {
            get => state;
            protected set
            {
                if (state == value)
                    return;
                state = value;
                var running = value >= VideoHandlerState.Opening && value <= VideoHandlerState.Paused;
                if (running != MediaRunning)
                {
                    MediaRunning = running;
                    OnMediaRunningChanged(running);
                }
                else if (transportControls != null)
                {
                    transportControls.PlaybackStatus = getPlaybackStatus();
                }
                StateChanged?.Invoke(this, value);
            }
        }

        public TimeSpan Position
        {
            get => PositionOverride;
            set => PositionOverride = value;
        }
        protected abstract TimeSpan PositionOverride { get; set; }

        public virtual TimeSpan Duration { get; protected set; }

        /// <summary>Volume from 0 to 1.</summary>
        public double Volume
        {
            get => volume;
            set
            {
                volume = value;
                VolumeChanged(value);
            }
        }

        public double PlaybackRate
        {
            get => playbackRate;
            set => SetPlaybackRate((float)value);
        }

        /// <summary>The casting device media plays on; null when playing here.</summary>
        public VideoCastingDevice VideoCastingDevice { get; private set; }

        /// <summary>The casting devices found so far.</summary>
        public IReadOnlyList<VideoCastingDevice> CastingDevices
        {
            get
            {
                lock (castingDevices)
                    return castingDevices.ToArray();
            }
        }

        /// <summary>Opens an entry at a quality and position; the playlist (may be null) becomes the current one.</summary>
        public Task<YouTubeQuality> OpenVideo(YouTubeEntry entry, YouTubeQuality quality, TimeSpan position, IList<YouTubeEntry> playlist = null)
        {
            this.playlist = playlist;
            return OpenVideoFromCurrentPlaylist(entry, quality, position);
        }

        /// <summary>Opens an entry, keeping the current playlist. Raises MediaOpened, or MediaFailed and rethrows.</summary>
        public async Task<YouTubeQuality> OpenVideoFromCurrentPlaylist(YouTubeEntry entry, YouTubeQuality quality, TimeSpan position)
        {
            AttemptedEntry = entry;
            RequestedQuality = quality;
            Helper.Write(Tag, $"Opening {entry.ID} at {quality}, {position}");
            YouTubeQuality final;
            try
            {
                final = await OpenVideoOverride(entry, quality, position);
            }
            catch (Exception ex)
            {
                Helper.Write(Tag, $"Opening {entry.ID} failed: {ex.Message}");
                MediaFailed?.Invoke(this, new MediaFailedEventArgs(ex));
                throw;
            }
            CurrentEntry = entry;
            CurrentQuality = final;
            var i = indexInPlaylist(entry);
            PlaylistButtons = new PlaylistButtonsEventArgs(i >= 0 && i < playlist.Count - 1, i > 0);
            setTransportButtons();
            PlaylistButtonsSet?.Invoke(this, PlaylistButtons);
            MediaOpened?.Invoke(this, new MediaOpenedEventArgs(final));
            return final;
        }

        /// <summary>Opens the entry after the current one in the playlist, if any.</summary>
        public Task Next() => openNeighbour(1);

        /// <summary>Opens the entry before the current one in the playlist, if any.</summary>
        public Task Prev() => openNeighbour(-1);

        private async Task openNeighbour(int offset)
        {
            var i = indexInPlaylist(CurrentEntry);
            if (i < 0 || i + offset < 0 || i + offset >= playlist.Count)
                return;
            try
            {
                await OpenVideoFromCurrentPlaylist(playlist[i + offset], RequestedQuality, TimeSpan.Zero);
            }
            catch { } // Reported through MediaFailed
        }

        private int indexInPlaylist(YouTubeEntry entry)
        {
            if (playlist == null || entry == null)
                return -1;
            var i = playlist.IndexOf(entry);
            return i >= 0 ? i : playlist.ToList().FindIndex(e => e?.ID == entry.ID);
        }

        /// <summary>Loads the entry and starts it; the result is the quality that opened.</summary>
        protected abstract Task<YouTubeQuality> OpenVideoOverride(YouTubeEntry entry, YouTubeQuality quality, TimeSpan seekToOnOpen);

        /// <summary>Changes the quality of the open media (with setAsRequested, also RequestedQuality); null when nothing
        /// changed, and then the current quality is reported again so a menu shows what plays.</summary>
        public async Task<YouTubeQuality?> ChangeQuality(YouTubeQuality quality, bool setAsRequested)
        {
            var result = await ChangeQualityOverride(quality);
            if (result != null)
            {
                if (setAsRequested)
                    RequestedQuality = quality;
                await ReportNewQuality(result.Value);
            }
            else
                await ReportNewQuality(CurrentQuality);
            return result;
        }

        /// <summary>Changes the quality; returns the new one, or null when nothing changed.</summary>
        protected abstract Task<YouTubeQuality?> ChangeQualityOverride(YouTubeQuality quality);

        protected async Task ReportNewQuality(YouTubeQuality quality)
        {
            CurrentQuality = quality;
            QualityChanged?.Invoke(this, new QualityChangedEventArgs(quality));
        }

        protected void SetAvailableQualities(IEnumerable<YouTubeQuality> qualities)
        {
            AvailableQualities = qualities?.ToArray();
            AvailableQualitiesChanged?.Invoke(this, new AvailableQualitiesChangedEventArgs(AvailableQualities));
        }

        public Task Play() => PlayOverride();
        public Task Pause() => PauseOverride();
        public Task Stop() => StopOverride();
        protected abstract Task PlayOverride();
        protected abstract Task PauseOverride();
        protected abstract Task StopOverride();

        /// <summary>Reads the position, waiting for the player where it answers asynchronously.</summary>
        public virtual Task<TimeSpan> GetPosition() => Task.FromResult(Position);

        /// <summary>Moves the given number of frames (negative: back) at Framerate.</summary>
        public virtual Task NextFrame(int frames)
        {
            if (frames != 0 && Framerate > 0)
                seekWithin(Position + TimeSpan.FromSeconds(frames / Framerate));
            return Task.CompletedTask;
        }

        public void RequestStepForwardBackward(VideoStepDirection direction)
        {
            seekWithin(Position + TimeSpan.FromSeconds(direction == VideoStepDirection.FastForward ? 10 : -10));
        }

        private void seekWithin(TimeSpan position)
        {
            var duration = Duration;
            if (duration > TimeSpan.Zero && position > duration)
                position = duration;
            Position = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        }

        protected virtual void VolumeChanged(double volume)
        {
        }

        /// <summary>Applies a playback rate; the base stores it as PlaybackRate.</summary>
        protected virtual void SetPlaybackRate(float rate)
        {
            playbackRate = rate;
        }

        public virtual void SetAspectRatioMode(AspectRatioMode mode)
        {
            AspectRatioMode = mode;
        }

        /// <summary>Tells the handler the size of its picture in raw pixels.</summary>
        public void SetSize(Size size) => SetSizeOverride(size);

        protected virtual void SetSizeOverride(Size size)
        {
        }

        protected async Task ReportMediaEnded()
        {
            Helper.Write(Tag, "Media ended");
            MediaEnded?.Invoke(this, new MediaEndedArgs());
            if (StopOnMediaEnded)
                await Stop();
        }

        public async Task<ApplyMediaElementsResult> ApplyMediaElements(VideoHandlerRegistration registration)
        {
            Dispatcher = registration.Dispatcher;
            return await ApplyMediaElementsOverride(registration);
        }

        protected abstract Task<ApplyMediaElementsResult> ApplyMediaElementsOverride(VideoHandlerRegistration registration);

        public async Task Deregister()
        {
            State = VideoHandlerState.Closed;
            if (transportControls != null)
                transportControls.ButtonPressed -= TransportControls_ButtonPressed;
            transportControls = null;
            await DeregisterOverride();
        }

        protected abstract Task DeregisterOverride();

        /// <summary>The composition surface the container draws, or null when the handler shows an element.</summary>
        public object GetMediaPlayerBrush() => GetMediaPlayerBrushOverride();

        protected virtual object GetMediaPlayerBrushOverride() => null;

        /// <summary>Releases the composition surface.</summary>
        public void DestroyMediaPlayerBrush() => DestroyMediaPlayerBrushOverride();

        protected virtual void DestroyMediaPlayerBrushOverride()
        {
        }

        protected void UpdateThumbnail(Uri uri, Stretch stretch = Stretch.Uniform) =>
            ThumbnailChanged?.Invoke(this, new MediaThumbnailChanged { Uri = uri, StretchMode = stretch });

        protected void UpdateThumbnail(StorageFile file, Stretch stretch) =>
            ThumbnailChanged?.Invoke(this, new MediaThumbnailChanged { File = file, StretchMode = stretch });

        /// <summary>Shows the thumbnail of the latest opened entry at the given quality.</summary>
        protected void UpdateThumbnail(ThumbnailQuality quality) =>
            UpdateThumbnail(AttemptedEntry?.Thumbnails?[quality], Stretch.UniformToFill);

        protected void RemoveThumbnail() => UpdateThumbnail((Uri)null);

        /// <summary>Called when MediaRunning flips; the base enables or disables the system transport controls.</summary>
        protected virtual void OnMediaRunningChanged(bool mediaRunning)
        {
            if (!HandlesTransportControls)
                return;
            var controls = GetSystemMediaTransportControls();
            if (controls == null)
                return;
            if (mediaRunning)
            {
                if (transportControls != controls)
                {
                    if (transportControls != null)
                        transportControls.ButtonPressed -= TransportControls_ButtonPressed;
                    transportControls = controls;
                    controls.ButtonPressed += TransportControls_ButtonPressed;
                }
                controls.IsEnabled = controls.IsPlayEnabled = controls.IsPauseEnabled = controls.IsStopEnabled = true;
                setTransportButtons();
            }
            else if (!TransportControlsLingerAfterPlayback)
            {
                controls.IsEnabled = false;
            }
            controls.PlaybackStatus = getPlaybackStatus();
        }

        /// <summary>The transport controls the base drives; null for none.</summary>
        protected virtual SystemMediaTransportControls GetSystemMediaTransportControls()
        {
            return SystemMediaTransportControls.GetForCurrentView();
        }

        private void setTransportButtons()
        {
            if (transportControls != null)
            {
                transportControls.IsNextEnabled = PlaylistButtons.NextButton;
                transportControls.IsPreviousEnabled = PlaylistButtons.PreviousButton;
            }
        }

        private MediaPlaybackStatus getPlaybackStatus()
        {
            switch (State)
            {
                case VideoHandlerState.Opening:
                case VideoHandlerState.Loading:
                    return MediaPlaybackStatus.Changing;
                case VideoHandlerState.Playing:
                    return MediaPlaybackStatus.Playing;
                case VideoHandlerState.Paused:
                    return MediaPlaybackStatus.Paused;
                case VideoHandlerState.Ended:
                    return MediaPlaybackStatus.Stopped;
            }
            return MediaPlaybackStatus.Closed;
        }

        /// <summary>Presses arrive off the UI thread, so the command runs on the dispatcher.</summary>
        private void TransportControls_ButtonPressed(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
        {
            Func<Task> command = null;
            switch (args.Button)
            {
                case SystemMediaTransportControlsButton.Play: command = Play; break;
                case SystemMediaTransportControlsButton.Pause: command = Pause; break;
                case SystemMediaTransportControlsButton.Stop: command = Stop; break;
                case SystemMediaTransportControlsButton.Next: command = Next; break;
                case SystemMediaTransportControlsButton.Previous: command = Prev; break;
            }
            if (command == null)
                return;
            if (Dispatcher != null)
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => command());
            else
                command();
        }

        /// <summary>Preloads what the handler needs to open a video quickly.</summary>
        public async Task PreloadVideo(string videoId)
        {
            store(videoId, await PreloadRequested(videoId));
        }

        /// <summary>Keeps an object already loaded for a video (e.g. its info) as its preload.</summary>
        public void PreloadVideo(string videoId, object preloadObject)
        {
            store(videoId, PreloadRequestedWithObject(videoId, preloadObject));
        }

        private void store(string videoId, VideoInfoPreload preload)
        {
            if (preload != null)
                lock (preloads)
                    preloads[videoId] = preload;
        }

        /// <summary>Starts preloading a video; null when there is nothing to preload.</summary>
        protected virtual Task<VideoInfoPreload> PreloadRequested(string videoID) => Task.FromResult<VideoInfoPreload>(null);

        /// <summary>Makes a preload of an object given for a video; null when the handler has no use for it.</summary>
        protected virtual VideoInfoPreload PreloadRequestedWithObject(string videoId, object preloadObject) => null;

        /// <summary>A preload living for lifetime, whose object the loader computes (and may change ExpiresAt).</summary>
        protected VideoInfoPreload CreatePreloadInfo<T>(string videoId, TimeSpan lifetime, Func<VideoInfoPreload, Task<T>> loader)
        {
            var preload = new VideoInfoPreload(lifetime);
            preload.Info = box(loader(preload));
            return preload;
        }

        private static async Task<object> box<T>(Task<T> task) => await task;

        /// <summary>A preload of an object already loaded, living for lifetime.</summary>
        protected VideoInfoPreload CreatePreloadInfo(string videoId, TimeSpan lifetime, object preloadObject)
        {
            return new VideoInfoPreload(lifetime) { Info = Task.FromResult(preloadObject) };
        }

        /// <summary>The preloaded object of a video; null when unknown, expired, failed or of another type.</summary>
        protected async Task<T> GetPreloadedInfo<T>(string videoId) where T : class
        {
            VideoInfoPreload preload;
            lock (preloads)
                preloads.TryGetValue(videoId, out preload);
            if (preload == null || preload.IsExpired)
                return null;
            try
            {
                // The loader may set a shorter expiry once it finishes.
                var result = await preload.Info as T;
                return preload.IsExpired ? null : result;
            }
            catch (Exception ex)
            {
                Helper.Write(Tag, $"Preload of {videoId} failed: {ex.Message}");
                lock (preloads)
                    if (preloads.TryGetValue(videoId, out var p) && p == preload)
                        preloads.Remove(videoId);
                return null;
            }
        }

        public void ClearExpiredPreloadedVideos()
        {
            lock (preloads)
                foreach (var id in preloads.Where(p => p.Value.IsExpired).Select(p => p.Key).ToList())
                    preloads.Remove(id);
        }

        /// <summary>The open info of a video, if the handler holds it.</summary>
        protected virtual YouTubeInfo GetCurrentYouTubeInfo(string videoID) => null;

        /// <summary>The captions of the current entry.</summary>
        public Task<ICaptionsDeclaration[]> LoadCaptions() => LoadCaptionsOverride();

        /// <summary>The captions of the open info, else of the preloaded info (preloading it when needed).</summary>
        protected virtual async Task<ICaptionsDeclaration[]> LoadCaptionsOverride()
        {
            var id = CurrentEntry?.ID;
            if (id == null)
                return new ICaptionsDeclaration[0];
            var info = GetCurrentYouTubeInfo(id) ?? await GetPreloadedInfo<YouTubeInfo>(id);
            if (info == null)
            {
                await PreloadVideo(id);
                info = await GetPreloadedInfo<YouTubeInfo>(id);
            }
            return info?.Captions ?? new ICaptionsDeclaration[0];
        }

        /// <summary>A readable report of the handler's state, one item a line.</summary>
        public string GetStatus()
        {
            var builder = new StringBuilder()
                .Append($"Handler: {Tag}\r\n")
                .Append($"State: {State}\r\n")
                .Append($"Entry: {(CurrentEntry != null ? $"{CurrentEntry.ID} ({CurrentEntry.Title})" : "None")}\r\n")
                .Append($"Quality: {CurrentQuality} (requested {RequestedQuality})\r\n")
                .Append($"Position: {Position} / {Duration}\r\n")
                .Append($"Playback rate: {PlaybackRate}\r\n")
                .Append($"Volume: {Volume}\r\n");
            if (VideoCastingDevice != null)
                builder.Append($"Casting to: {VideoCastingDevice.Name}\r\n");
            GetStatusOverride(builder);
            return builder.ToString();
        }

        protected virtual void GetStatusOverride(StringBuilder builder)
        {
        }

        /// <summary>Searches for casting devices and returns all found so far.</summary>
        public async Task<IReadOnlyList<VideoCastingDevice>> FindCastingDevices()
        {
            await FindCastingDevicesOverride();
            return CastingDevices;
        }

        protected virtual Task FindCastingDevicesOverride() => Task.CompletedTask;

        protected void AddCastingDevice(VideoCastingDevice device)
        {
            lock (castingDevices)
                if (!castingDevices.Any(d => d.Id == device.Id))
                    castingDevices.Add(device);
        }

        /// <summary>Casts to a device the handler accepts, reopening the current entry at its position there.</summary>
        public async Task<bool> CastToDevice(VideoCastingDevice device)
        {
            if (device == null || !ShouldRegisterCastingDevice(device))
                return false;
            var old = VideoCastingDevice;
            VideoCastingDevice = device;
            if (old != null && old != device)
                await DeregisterCastingDeviceOverride(old);
            await reopen();
            return true;
        }

        /// <summary>Stops casting and reopens the current entry here at its position.</summary>
        public async Task CancelCasting()
        {
            var device = VideoCastingDevice;
            if (device == null)
                return;
            Helper.Write(Tag, $"Cancelling casting to {device.Name}");
            VideoCastingDevice = null;
            await DeregisterCastingDeviceOverride(device);
            // A casting connection reports its errors off the UI thread; the elements are reopened on it.
            if (Dispatcher != null && !Dispatcher.HasThreadAccess)
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => reopen());
            else
                await reopen();
        }

        private async Task reopen()
        {
            if (CurrentEntry == null)
                return;
            try
            {
                await OpenVideoFromCurrentPlaylist(CurrentEntry, RequestedQuality, Position);
            }
            catch { } // Reported through MediaFailed
        }

        /// <summary>Whether this handler can cast to the device.</summary>
        protected virtual bool ShouldRegisterCastingDevice(VideoCastingDevice device) => SupportsCasting && device.Handler == this;

        /// <summary>Releases what casting to the device holds.</summary>
        protected virtual Task DeregisterCastingDeviceOverride(VideoCastingDevice device) => Task.CompletedTask;

        /// <summary>Turns a 360° view by a manipulation (drag) over an element of the given size.</summary>
        public void UpdateSphericalOrientationWithManipulation(float manipulationX, float manipulationY, Size elementSize) =>
            UpdateSphericalOrientationWithManipulationOverride(manipulationX, manipulationY, elementSize);

        /// <summary>Turns a 360° view by a gyrometer reading.</summary>
        public void UpdateSphericalOrientationFromGyroscope(float readingX, float readingY, float readingZ) =>
            UpdateSphericalOrientationFromGyroscopeOverride(readingX, readingY, readingZ);

        /// <summary>Sets the given axes of a 360° view; null keeps an axis.</summary>
        public void ResetSphericalOrientation(float? rotationX, float? rotationY, float? rotationZ) =>
            ResetSphericalOrientationOverride(rotationX, rotationY, rotationZ);

        /// <summary>Adds to the given axes of a 360° view; null keeps an axis.</summary>
        public void UpdateSphericalOrientation(float? rotationX, float? rotationY, float? rotationZ) =>
            UpdateSphericalOrientationOverride(rotationX, rotationY, rotationZ);

        protected virtual void UpdateSphericalOrientationWithManipulationOverride(float manipulationX, float manipulationY, Size elementSize)
        {
        }

        protected virtual void UpdateSphericalOrientationFromGyroscopeOverride(float readingX, float readingY, float readingZ)
        {
        }

        protected virtual void ResetSphericalOrientationOverride(float? rotationX, float? rotationY, float? rotationZ)
        {
        }

        protected virtual void UpdateSphericalOrientationOverride(float? rotationX, float? rotationY, float? rotationZ)
        {
        }
    }
}
