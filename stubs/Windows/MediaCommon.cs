// Stand-in for the Windows media APIs: the player engine shared by MediaPlayer and MediaElement, media sources,
// playback items, the system transport controls and the command manager.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Windows.Storage;
using Windows.Storage.Streams;
using static Windows.Media.Playback.MediaPlayerState;
using B = Windows.Media.SystemMediaTransportControlsButton;
using HostMap = Windows.Web.Http.HostMap;

namespace Windows.Media
{
    public enum MediaPlaybackType { Music }
    public enum MediaPlaybackStatus { Closed, Changing, Stopped, Playing, Paused }
    public enum SystemMediaTransportControlsButton { Play, Pause, Stop, FastForward, Rewind, Next, Previous }

    public class MusicDisplayProperties
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string AlbumArtist { get; set; }
    }

    public class SystemMediaTransportControlsButtonPressedEventArgs
    {
        public SystemMediaTransportControlsButton Button { get; internal set; }
    }

    public class SystemMediaTransportControls
    {
        static readonly SystemMediaTransportControls view = new(null);
        readonly MediaPlayer player;
        internal SystemMediaTransportControls(MediaPlayer player) { this.player = player; }
        public static SystemMediaTransportControls GetForCurrentView() => view;
        public bool IsEnabled { get; set; } = true;
        public bool IsPlayEnabled { get; set; }
        public bool IsPauseEnabled { get; set; }
        public bool IsStopEnabled { get; set; }
        public bool IsNextEnabled { get; set; }
        public bool IsPreviousEnabled { get; set; }
        public MediaPlaybackStatus PlaybackStatus { get; set; }
        public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs> ButtonPressed;

        /// <summary>Host: a press of a system media button. A player's enabled command manager gets it first (its rules
        /// replace the Is*Enabled flags); unless handled there it raises ButtonPressed, then Play/Pause act on the player.</summary>
        public void PressButton(B button)
        {
            var m = player?.CommandManager;
            if (!IsEnabled || (m != null && m.IsEnabled ? m.Raise(button) : !(button switch
            {
                B.Play => IsPlayEnabled, B.Pause => IsPauseEnabled, B.Stop => IsStopEnabled, B.Next => IsNextEnabled, B.Previous => IsPreviousEnabled, _ => false,
            })))
                return;
            ButtonPressed?.Invoke(this, new SystemMediaTransportControlsButtonPressedEventArgs { Button = button });
            if (button == B.Play)
                player?.Play();
            else if (button == B.Pause)
                player?.Pause();
        }
    }

    internal enum MediaEvent { Opened, Failed, Ended, StateChanged, SeekCompleted }

    /// <summary>The playback engine behind MediaPlayer and MediaElement: opening, state and a Stopwatch clock.</summary>
    internal sealed class MediaEngine
    {
        readonly object gate = new();
        readonly Action<Action> post;
        readonly Action<MediaEvent, Exception> notify;
        readonly Stopwatch clock = new();
        Timer endTimer;
        int version;
        bool playAfterOpen;
        TimeSpan basePos;
        double rate = 1;

        public MediaEngine(Action<Action> post, Action<MediaEvent, Exception> notify) { this.post = post; this.notify = notify; }

        public MediaPlayerState State { get; private set; }
        public TimeSpan Duration { get; private set; }
        public uint Width { get; private set; }
        public uint Height { get; private set; }
        /// <summary>Frames per second of what plays; 0 when the source does not tell.</summary>
        public double FrameRate { get; private set; }
        public bool AutoPlay { get; set; }

        public TimeSpan Position
        {
            // Position is a Stopwatch clock scaled by the rate in this stub, not the point reached
            // in decoded media as in Windows.
            get { lock (gate) return Clamp(basePos + (State == Playing ? clock.Elapsed * rate : TimeSpan.Zero)); }
            set
            {
                lock (gate)
                {
                    if (State == Closed || State == Opening)
                        return;
                    basePos = Clamp(value);
                    clock.Restart();
                    ScheduleEnd();
                    Raise(MediaEvent.SeekCompleted);
                }
            }
        }

        public double Rate
        {
            get => rate;
            set { lock (gate) { Rebase(); rate = value; ScheduleEnd(); } }
        }

        TimeSpan Clamp(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : Duration > TimeSpan.Zero && t > Duration ? Duration : t;

        void Rebase()
        {
            basePos = Position;
            clock.Restart();
        }

        void Raise(MediaEvent e, Exception x = null) => post(() => notify(e, x));

        void SetState(MediaPlayerState s)
        {
            if (State != s)
            {
                State = s;
                Raise(MediaEvent.StateChanged);
            }
        }

        public void Play()
        {
            lock (gate)
            {
                if (State == Opening)
                    playAfterOpen = true;
                if (State == Closed || State == Opening || State == Playing)
                    return;
                if (Duration > TimeSpan.Zero && basePos >= Duration)
                    basePos = TimeSpan.Zero;
                clock.Restart();
                SetState(Playing);
                ScheduleEnd();
            }
        }

        public void Pause() => Halt(Paused, null);

        public void Stop() => Halt(Stopped, TimeSpan.Zero);

        void Halt(MediaPlayerState s, TimeSpan? to)
        {
            lock (gate)
            {
                playAfterOpen = false;
                if (State == Closed || State == Opening)
                    return;
                Rebase();
                basePos = to ?? basePos;
                SetState(s);
                ScheduleEnd();
            }
        }

        // At a known duration the position stops there, the state becomes Paused and MediaEnded follows (both players).
        void ScheduleEnd()
        {
            endTimer?.Dispose();
            endTimer = null;
            if (State == Playing && Duration > TimeSpan.Zero && rate > 0)
                endTimer = new Timer(_ =>
                {
                    lock (gate)
                    {
                        if (State != Playing)
                            return;
                        if (Position < Duration)
                        {
                            ScheduleEnd();
                            return;
                        }
                        basePos = Duration;
                        SetState(Paused);
                        ScheduleEnd();
                        Raise(MediaEvent.Ended);
                    }
                }, null, (Duration - basePos) / rate, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Opens a Uri, StorageFile, AdaptiveMediaSource, MediaSource or MediaPlaybackItem off the caller's thread; null closes.</summary>
        public void Open(object source)
        {
            int v;
            lock (gate)
            {
                v = ++version;
                playAfterOpen = AutoPlay;
                basePos = TimeSpan.Zero;
                Duration = TimeSpan.Zero;
                Width = Height = 0;
                SetState(source == null ? Closed : Opening);
                ScheduleEnd();
            }
            if (source != null)
                Task.Run(async () =>
                {
                    Exception error = null;
                    (TimeSpan, uint, uint, double) r = default;
                    try { r = await OpenAsync(source); }
                    catch (Exception e) { error = e; }
                    lock (gate)
                    {
                        if (v != version)
                            return;
                        if (error != null)
                        {
                            SetState(Closed);
                            Raise(MediaEvent.Failed, error);
                            return;
                        }
                        (Duration, Width, Height, FrameRate) = r;
                        clock.Restart();
                        SetState(playAfterOpen ? Playing : Paused);
                        ScheduleEnd();
                        Raise(MediaEvent.Opened);
                    }
                });
        }

        static async Task<(TimeSpan, uint, uint, double)> OpenAsync(object source)
        {
            switch (source)
            {
                case MediaPlaybackItem item:
                    return await OpenAsync(item.Source);
                case MediaSource ms:
                    return await OpenAsync(ms.Inner);
                case AdaptiveMediaSource ams:
                    return await ams.OpenAsync();
                case StorageFile file:
                    return await OpenAsync(new Uri(Path.GetFullPath(file.Path)));
                case Uri uri when uri.IsFile:
                    if (!File.Exists(uri.LocalPath))
                        throw new FileNotFoundException("The system cannot find the file specified.", uri.LocalPath);
                    // The duration comes only from a "dur" query value in seconds (for example
                    // ?dur=90 gives 90 s), and width, height and frame rate stay 0 in this stub,
                    // unlike Windows, which reads them from the media itself; a Uri without dur
                    // gets an unknown duration, so playback never ends.
                    return (Dur(uri), 0, 0, 0);
                case Uri uri when uri.Scheme == "http" || uri.Scheme == "https":
                    // Only a one-byte range is fetched to see that the server answers; no media is
                    // read or decoded in this stub, unlike Windows.
                    await Fetch(uri, 0, 1);
                    return (Dur(uri), 0, 0, 0);
                default:
                    throw new NotSupportedException("Unsupported media source: " + source);
            }
        }

        static TimeSpan Dur(Uri u) => double.TryParse(HttpUtility.ParseQueryString(u.Query)["dur"], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? TimeSpan.FromSeconds(s) : TimeSpan.Zero;

        /// <summary>GETs a byte range through the host map; a non-success status or no answer in 15 s throws.</summary>
        internal static async Task<byte[]> Fetch(Uri uri, ulong offset, ulong length)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, HostMap.Resolve(uri)))
            {
                req.Headers.Range = new RangeHeaderValue((long)offset, (long)(offset + length - 1));
                using (var res = await HostMap.Client.SendAsync(req, cts.Token))
                {
                    if (!res.IsSuccessStatusCode)
                        throw new HttpRequestException($"{(int)res.StatusCode} {res.ReasonPhrase} for {uri}", null, res.StatusCode);
                    return await res.Content.ReadAsByteArrayAsync(cts.Token);
                }
            }
        }
    }
}

namespace Windows.Media.Core
{
    public class MediaSourceStateChangedEventArgs { }

    public class MediaSource : IMediaPlaybackSource, IDisposable
    {
        internal readonly object Inner;
        MediaSource(object inner) { Inner = inner; }
        public static MediaSource CreateFromUri(Uri uri) => new MediaSource(uri);
        public static MediaSource CreateFromStorageFile(StorageFile file) => new MediaSource(file);
        public static MediaSource CreateFromAdaptiveMediaSource(AdaptiveMediaSource source) => new MediaSource(source);
        /// <summary>
        /// Dispose does nothing in this stub, unlike Windows, where it releases the source.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Playback
{
    public interface IMediaPlaybackSource { }

    public enum MediaCommandEnablingRule { Auto, Always, Never }

    public class MediaItemDisplayProperties
    {
        public MediaPlaybackType Type { get; set; }
        public MusicDisplayProperties MusicProperties { get; } = new();
        public RandomAccessStreamReference Thumbnail { get; set; }
    }

    public class MediaPlaybackItem : IMediaPlaybackSource
    {
        MediaItemDisplayProperties props = new MediaItemDisplayProperties();
        public MediaPlaybackItem(MediaSource source) { Source = source; }
        public MediaSource Source { get; }
        public MediaItemDisplayProperties GetDisplayProperties() => props;
        public void ApplyDisplayProperties(MediaItemDisplayProperties value) => props = value;
    }

    public class MediaPlaybackCommandManagerCommandBehavior
    {
        public MediaCommandEnablingRule EnablingRule { get; set; }
    }

    public class MediaPlaybackCommandManagerReceivedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class MediaPlaybackCommandManagerPlayReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }
    public class MediaPlaybackCommandManagerPauseReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }
    public class MediaPlaybackCommandManagerNextReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }
    public class MediaPlaybackCommandManagerPreviousReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }
    public class MediaPlaybackCommandManagerFastForwardReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }
    public class MediaPlaybackCommandManagerRewindReceivedEventArgs : MediaPlaybackCommandManagerReceivedEventArgs { }

    public class MediaPlaybackCommandManager
    {
        public bool IsEnabled { get; set; } = true;
        public MediaPlaybackCommandManagerCommandBehavior PlayBehavior { get; } = new();
        public MediaPlaybackCommandManagerCommandBehavior PauseBehavior { get; } = new();
        public MediaPlaybackCommandManagerCommandBehavior NextBehavior { get; } = new();
        public MediaPlaybackCommandManagerCommandBehavior PreviousBehavior { get; } = new();
        public MediaPlaybackCommandManagerCommandBehavior FastForwardBehavior { get; } = new();
        public MediaPlaybackCommandManagerCommandBehavior RewindBehavior { get; } = new();
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerPlayReceivedEventArgs> PlayReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerPauseReceivedEventArgs> PauseReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerNextReceivedEventArgs> NextReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerPreviousReceivedEventArgs> PreviousReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerFastForwardReceivedEventArgs> FastForwardReceived;
        public event TypedEventHandler<MediaPlaybackCommandManager, MediaPlaybackCommandManagerRewindReceivedEventArgs> RewindReceived;

        /// <summary>Raises the command's event; true when it was handled or its rule is Never (the press is dropped).</summary>
        internal bool Raise(B b) => b switch
        {
            B.Play => Raise(PlayBehavior, PlayReceived),
            B.Pause => Raise(PauseBehavior, PauseReceived),
            B.Next => Raise(NextBehavior, NextReceived),
            B.Previous => Raise(PreviousBehavior, PreviousReceived),
            B.FastForward => Raise(FastForwardBehavior, FastForwardReceived),
            B.Rewind => Raise(RewindBehavior, RewindReceived),
            _ => false,
        };

        bool Raise<T>(MediaPlaybackCommandManagerCommandBehavior behavior, TypedEventHandler<MediaPlaybackCommandManager, T> handler)
            where T : MediaPlaybackCommandManagerReceivedEventArgs, new()
        {
            var args = new T();
            if (behavior.EnablingRule == MediaCommandEnablingRule.Never)
                return true;
            handler?.Invoke(this, args);
            return args.Handled;
        }
    }
}
