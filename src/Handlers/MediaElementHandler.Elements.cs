using System;
using System.Threading.Tasks;
using Windows.Media.Casting;
using Windows.UI.Xaml.Controls;
using myTube.Playback.Helpers;

namespace myTube.Playback.Handlers
{
    public partial class MediaElementHandler
    {
        /// <summary>
        /// Creates the video and audio elements in one grid, wires their events and the audio
        /// timer, and creates the manifest provider.
        /// </summary>
        protected override async Task<ApplyMediaElementsResult> ApplyMediaElementsOverride(VideoHandlerRegistration registration)
        {
            if (containerGrid == null)
            {
                VideoElement = new MediaElement();
                AudioElement = new MediaElement();
                VideoElement.MediaOpened += VideoElement_MediaOpened;
                VideoElement.MediaFailed += VideoElement_MediaFailed;
                VideoElement.MediaEnded += VideoElement_MediaEnded;
                VideoElement.CurrentStateChanged += VideoElement_CurrentStateChanged;
                VideoElement.SeekCompleted += VideoElement_SeekCompleted;
                AudioElement.MediaOpened += AudioElement_MediaOpened;
                AudioElement.MediaFailed += AudioElement_MediaFailed;
                AudioElement.CurrentStateChanged += AudioElement_CurrentStateChanged;
                containerGrid = new Grid();
                containerGrid.Children.Add(VideoElement);
                containerGrid.Children.Add(AudioElement);
                audioTimer.Interval = AudioCheckInterval;
                audioTimer.Tick += AudioTimer_Tick;
                provider = new DashManifestProvider();
            }

            return new ApplyMediaElementsResult() { ContainerContent = containerGrid };
        }

        /// <summary>
        /// Stops playback and releases the elements, the timer, the provider and any casting connection.
        /// </summary>
        protected override async Task DeregisterOverride()
        {
            audioTimer.Stop();
            audioTimer.Tick -= AudioTimer_Tick;
            destroyCastingConnection();
            if (containerGrid != null)
            {
                VideoElement.MediaOpened -= VideoElement_MediaOpened;
                VideoElement.MediaFailed -= VideoElement_MediaFailed;
                VideoElement.MediaEnded -= VideoElement_MediaEnded;
                VideoElement.CurrentStateChanged -= VideoElement_CurrentStateChanged;
                VideoElement.SeekCompleted -= VideoElement_SeekCompleted;
                AudioElement.MediaOpened -= AudioElement_MediaOpened;
                AudioElement.MediaFailed -= AudioElement_MediaFailed;
                AudioElement.CurrentStateChanged -= AudioElement_CurrentStateChanged;
                VideoElement.Source = AudioElement.Source = null;
                containerGrid.Children.Clear();
                provider.Dispose();
            }
            VideoElement = AudioElement = null;
            containerGrid = null;
            provider = null;
        }

        /// <summary>
        /// Unsubscribes, closes and forgets the casting connection and its device.
        /// </summary>
        private void destroyCastingConnection()
        {
            if (castingConnection != null)
            {
                castingConnection.StateChanged -= CastingConnection_StateChanged;
                castingConnection.ErrorOccurred -= CastingConnection_ErrorOccurred;
                try
                {
                    castingConnection.Dispose();
                }
                catch { }
            }
            castingConnection = null;
            currentCastingDevice = null;
        }
    }
}
