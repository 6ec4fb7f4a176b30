// Stand-in for the Windows media APIs: Windows.Media.Playback.MediaPlayer with its session and surface, and MediaPlayerElement.
using System;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.UI.Composition;

namespace Windows.Media.MediaProperties
{
    public enum SphericalVideoFrameFormat { Equirectangular }
}

namespace Windows.Media.Playback
{
    public enum MediaPlayerState { Closed, Opening, Buffering, Playing, Paused, Stopped }
    public enum MediaPlaybackState { None, Opening, Buffering, Playing, Paused }
    public enum MediaPlayerAudioCategory { Movie, Media }
    /// <summary>
    /// Only two error values exist in this stub; Windows also defines Unknown, Aborted and
    /// DecodingError, which this stub never reports.
    /// </summary>
    public enum MediaPlayerError { NetworkError, SourceNotSupported }
    public enum SphericalVideoProjectionMode { Spherical }

    public class MediaPlayerFailedEventArgs
    {
        internal MediaPlayerFailedEventArgs(Exception e)
        {
            ExtendedErrorCode = e;
            Error = e is HttpRequestException || e is OperationCanceledException ? MediaPlayerError.NetworkError : MediaPlayerError.SourceNotSupported;
        }

        public MediaPlayerError Error { get; }
        public Exception ExtendedErrorCode { get; }
    }

    public class MediaPlaybackSphericalVideoProjection
    {
        public bool IsEnabled { get; set; }
        public SphericalVideoFrameFormat FrameFormat { get; set; }
        public SphericalVideoProjectionMode ProjectionMode { get; set; }
        public double HorizontalFieldOfViewInDegrees { get; set; }
        public Quaternion ViewOrientation { get; set; } = Quaternion.Identity;
    }

    public class MediaPlaybackSession
    {
        readonly MediaEngine engine;
        internal MediaPlaybackSession(MediaEngine engine) { this.engine = engine; }

        /// <summary>Setting it seeks and raises the player's SeekCompleted.</summary>
        public TimeSpan Position { get => engine.Position; set => engine.Position = value; }
        public TimeSpan NaturalDuration => engine.Duration;
        public double PlaybackRate { get => engine.Rate; set => engine.Rate = value; }
        public MediaPlaybackState PlaybackState => (MediaPlaybackState)Math.Min((int)engine.State, (int)MediaPlaybackState.Paused);
        public uint NaturalVideoWidth => engine.Width;
        public uint NaturalVideoHeight => engine.Height;
        public MediaPlaybackSphericalVideoProjection SphericalVideoProjection { get; } = new();
    }

    public class MediaPlayerSurface : IDisposable
    {
        internal MediaPlayerSurface(MediaPlayer player) { MediaPlayer = player; }
        public ICompositionSurface CompositionSurface { get; private set; } = new Surface();
        public MediaPlayer MediaPlayer { get; private set; }

        public void Dispose()
        {
            CompositionSurface = null;
            MediaPlayer = null;
        }

        sealed class Surface : ICompositionSurface { }
    }

    /// <summary>Raises its events on the thread pool, one after another in the order they happened.</summary>
    public class MediaPlayer : IDisposable
    {
        readonly MediaEngine engine;
        Task events = Task.CompletedTask;

        public MediaPlayer()
        {
            engine = new MediaEngine(Post, Notify);
            PlaybackSession = new MediaPlaybackSession(engine);
            SystemMediaTransportControls = new SystemMediaTransportControls(this);
        }

        void Post(Action a)
        {
            lock (engine)
                events = events.ContinueWith(_ =>
                {
                    try { a(); }
                    catch (Exception e) { Console.Error.WriteLine("Unhandled exception in a MediaPlayer event handler: " + e); }
                }, TaskScheduler.Default);
        }

        void Notify(MediaEvent e, Exception x)
        {
            if (e == MediaEvent.Failed)
                MediaFailed?.Invoke(this, new MediaPlayerFailedEventArgs(x));
            else
                (e == MediaEvent.Opened ? MediaOpened : e == MediaEvent.Ended ? MediaEnded : e == MediaEvent.StateChanged ? CurrentStateChanged : SeekCompleted)?.Invoke(this, null);
        }

        /// <summary>
        /// AutoPlay can only be set in this stub; Windows also lets it be read.
        /// </summary>
        public bool AutoPlay { set => engine.AutoPlay = value; }
        public MediaPlayerAudioCategory AudioCategory { get; set; }
        public double Volume { get; set; } = 1;
        public TimeSpan Position { get => engine.Position; set => engine.Position = value; }
        public MediaPlayerState CurrentState => engine.State;
        public MediaPlaybackSession PlaybackSession { get; }
        public SystemMediaTransportControls SystemMediaTransportControls { get; }
        public MediaPlaybackCommandManager CommandManager { get; } = new();

        /// <summary>Setting it opens the source off the caller's thread; null closes.</summary>
        public IMediaPlaybackSource Source { set => engine.Open(value); }

        public void SetUriSource(Uri uri) => Source = uri == null ? null : MediaSource.CreateFromUri(uri);
        public void SetFileSource(StorageFile file) => Source = MediaSource.CreateFromStorageFile(file);
        public void Play() => engine.Play();
        public void Pause() => engine.Pause();
        public void StepForwardOneFrame() => Step(1);
        public void StepBackwardOneFrame() => Step(-1);

        void Step(int frames)
        {
            engine.Pause();
            engine.Position += TimeSpan.FromSeconds(frames / (engine.FrameRate > 0 ? engine.FrameRate : 30));
        }

        /// <summary>
        /// The compositor is ignored and the surface shows nothing in this stub, unlike Windows,
        /// which renders the video into it.
        /// </summary>
        public MediaPlayerSurface GetSurface(Compositor compositor) => new MediaPlayerSurface(this);

        /// <summary>
        /// The size is ignored in this stub; in Windows it sets the size of the surface the video
        /// is drawn on.
        /// </summary>
        public void SetSurfaceSize(Size size) { }

        public void Dispose() => Source = null;

        public event TypedEventHandler<MediaPlayer, object> MediaOpened;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> MediaFailed;
        public event TypedEventHandler<MediaPlayer, object> MediaEnded;
        public event TypedEventHandler<MediaPlayer, object> CurrentStateChanged;
        public event TypedEventHandler<MediaPlayer, object> SeekCompleted;
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class MediaPlayerElement : Control
    {
        public Windows.Media.Playback.MediaPlayer MediaPlayer { get; private set; }
        public Windows.UI.Xaml.Media.Stretch Stretch { get; set; }
        public void SetMediaPlayer(Windows.Media.Playback.MediaPlayer mediaPlayer) => MediaPlayer = mediaPlayer;
    }
}
