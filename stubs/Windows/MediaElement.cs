// Stand-in for the Windows media APIs: the XAML MediaElement on the shared player engine, and the Duration it reports.
using System;
using Windows.Media;
using Windows.Media.Casting;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public bool HasTimeSpan { get; }
        public TimeSpan TimeSpan { get; }
    }
}

namespace Windows.UI.Xaml.Media
{
    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped }
}

namespace Windows.UI.Xaml.Controls
{
    /// <summary>Raises its events on the window's dispatcher.</summary>
    public class MediaElement : FrameworkElement
    {
        readonly MediaEngine engine;
        Uri source;

        public MediaElement()
        {
            engine = new MediaEngine(a => Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => a()), Notify) { AutoPlay = true };
        }

        void Notify(MediaEvent e, Exception x)
        {
            if (e == MediaEvent.Failed)
                MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(x.Message));
            else
                (e == MediaEvent.Opened ? MediaOpened : e == MediaEvent.Ended ? MediaEnded : e == MediaEvent.StateChanged ? CurrentStateChanged : SeekCompleted)
                    ?.Invoke(this, new RoutedEventArgs());
        }

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                engine.Open(value == null ? null : MediaSource.CreateFromUri(value));
            }
        }

        public void SetPlaybackSource(IMediaPlaybackSource source) => engine.Open(source);
        /// <summary>
        /// AutoPlay can only be set in this stub; Windows also lets it be read.
        /// </summary>
        public bool AutoPlay { set => engine.AutoPlay = value; }
        public TimeSpan Position { get => engine.Position; set => engine.Position = value; }
        public Duration NaturalDuration => engine.Duration > TimeSpan.Zero ? new Duration(engine.Duration) : default;
        public double PlaybackRate { get => engine.Rate; set => engine.Rate = value; }
        public double Volume { get; set; } = 0.5;
        public MediaElementState CurrentState => (MediaElementState)engine.State;
        public void Play() => engine.Play();
        public void Pause() => engine.Pause();
        public void Stop() => engine.Stop();
        /// <summary>
        /// The casting source returned is a new empty object not tied to this element, unlike
        /// Windows.
        /// </summary>
        public CastingSource GetAsCastingSource() => new CastingSource();

        public event RoutedEventHandler MediaOpened;
        public event ExceptionRoutedEventHandler MediaFailed;
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler CurrentStateChanged;
        public event RoutedEventHandler SeekCompleted;
    }
}
