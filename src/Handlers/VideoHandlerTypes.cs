using System;
using System.Threading.Tasks;
using TelvimexTube;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace myTube.Playback.Handlers
{
    /// <summary>The state of a handler's media. Opening, Loading, Playing and Paused count as running.</summary>
    public enum VideoHandlerState { Closed, NotPrepared, Opening, Loading, Playing, Paused, Ended }

    public enum AspectRatioMode { Default, AlwaysFill }

    public enum VideoStepDirection { FastForward, Rewind }

    /// <summary>What the container hands a handler when it hosts it.</summary>
    public class VideoHandlerRegistration
    {
        public CoreDispatcher Dispatcher { get; set; }
    }

    /// <summary>The handler's XAML element for the container to show; null when it draws through a surface.</summary>
    public class ApplyMediaElementsResult
    {
        public UIElement ContainerContent { get; set; }
    }

    /// <summary>Whether the playlist has an entry after and before the current one.</summary>
    public class PlaylistButtonsEventArgs
    {
        public bool NextButton { get; }
        public bool PreviousButton { get; }

        public PlaylistButtonsEventArgs(bool nextButton, bool previousButton)
        {
            NextButton = nextButton;
            PreviousButton = previousButton;
        }
    }

    public class MediaOpenedEventArgs
    {
        /// <summary>The quality that opened, which may be lower than the one asked for.</summary>
        public YouTubeQuality FinalQuality { get; }

        public MediaOpenedEventArgs(YouTubeQuality finalQuality)
        {
            FinalQuality = finalQuality;
        }
    }

    public class MediaFailedEventArgs
    {
        public Exception Exception { get; }

        public MediaFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }

    public class MediaEndedArgs
    {
    }

    public class QualityChangedEventArgs
    {
        public YouTubeQuality NewQuality { get; }

        public QualityChangedEventArgs(YouTubeQuality newQuality)
        {
            NewQuality = newQuality;
        }
    }

    public class AvailableQualitiesChangedEventArgs
    {
        public YouTubeQuality[] AvailableQualities { get; }

        public AvailableQualitiesChangedEventArgs(YouTubeQuality[] availableQualities)
        {
            AvailableQualities = availableQualities;
        }
    }

    /// <summary>The thumbnail to show over the player: a file, a stream or a URI, or none of them to hide it.</summary>
    public class MediaThumbnailChanged
    {
        public Uri Uri { get; set; }
        public StorageFile File { get; set; }
        public IRandomAccessStream Stream { get; set; }
        public Stretch StretchMode { get; set; }
    }

    /// <summary>A device a handler can cast to, found by that handler.</summary>
    public class VideoCastingDevice
    {
        /// <summary>The platform's device object, e.g. a CastingDevice.</summary>
        public object UnderlyingCastingObject { get; }
        public string Name { get; }
        public string Id { get; }
        /// <summary>The handler that found the device.</summary>
        public IVideoHandler Handler { get; }

        public VideoCastingDevice(object underlyingCastingObject, string name, string id, IVideoHandler handler)
        {
            UnderlyingCastingObject = underlyingCastingObject;
            Name = name;
            Id = id;
            Handler = handler;
        }
    }

    /// <summary>A preloaded object of one video, kept until ExpiresAt.</summary>
    public class VideoInfoPreload
    {
        /// <summary>When the preload stops being used; a loader may change it once it knows better.</summary>
        public DateTimeOffset ExpiresAt { get; set; }
        /// <summary>The loaded object, or the task still loading it.</summary>
        public Task<object> Info { get; internal set; }
        public bool IsExpired => ExpiresAt <= DateTimeOffset.Now;

        internal VideoInfoPreload(TimeSpan lifetime)
        {
            ExpiresAt = DateTimeOffset.Now + lifetime;
        }
    }

    /// <summary>
    /// A failure that is not the handler's fault (e.g. the video is gone or not embeddable), so
    /// another handler would fail as well.
    /// </summary>
    public class NonCriticalVideoHandlerException : Exception
    {
        public NonCriticalVideoHandlerException(string message) : base(message)
        {
        }
    }
}
