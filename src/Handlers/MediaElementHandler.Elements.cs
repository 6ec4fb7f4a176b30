/*
 * Builds the handler's video and audio MediaElements inside a Grid on the first application and
 * reuses them on later ones. Each application rewires the elements' events and the audio timer's
 * tick to this handler, and deregistration unwires them, clears both sources and releases the
 * adaptive source and the casting connection. setElementEvents adds or removes one fixed set of
 * handlers, so callers remove before adding to keep a single subscription each. The containerGrid
 * field marks whether the elements exist, and deregistration checks it before touching them.
 */
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using myTube.Playback.Helpers;

namespace myTube.Playback.Handlers
{
    public partial class MediaElementHandler
    {
        protected override async Task<ApplyMediaElementsResult> ApplyMediaElementsOverride(VideoHandlerRegistration registration)
        {
            // containerGrid doubles as the first-time marker, so the elements, the timer interval
            // and the manifest provider are created once and survive deregistration.
            if (containerGrid == null)
            {
                VideoElement = new MediaElement();
                AudioElement = new MediaElement();
                containerGrid = new Grid();
                containerGrid.Children.Add(VideoElement);
                containerGrid.Children.Add(AudioElement);
                audioTimer.Interval = AudioCheckInterval;
                provider = new DashManifestProvider();
            }
            // Removing first makes a repeated application leave one subscription per event rather
            // than two, since removing a handler that was never added does nothing.
            setElementEvents(false);
            setElementEvents(true);

            // The Grid holding both elements is what the container shows for this handler.
            return new ApplyMediaElementsResult() { ContainerContent = containerGrid };
        }

        /// <summary>
        /// Unwires and closes the elements, stops the audio timer and releases the adaptive source and
        /// any casting connection. The elements stay for callbacks still under way and a later registration.
        /// </summary>
        protected override async Task DeregisterOverride()
        {
            audioTimer.Stop();
            destroyCastingConnection();
            if (containerGrid != null)
            {
                // Guarded by containerGrid because setElementEvents dereferences both elements,
                // which do not exist before the first application.
                setElementEvents(false);
                VideoElement.Source = AudioElement.Source = null;
                // Passing null unhooks the provider's events from its current adaptive source and
                // leaves it with none.
                provider.RegisterAdaptiveMediaSource(null);
            }
        }

        private void setElementEvents(bool add)
        {
            if (add)
            {
                VideoElement.MediaOpened += VideoElement_MediaOpened;
                VideoElement.MediaFailed += VideoElement_MediaFailed;
                VideoElement.MediaEnded += VideoElement_MediaEnded;
                VideoElement.CurrentStateChanged += VideoElement_CurrentStateChanged;
                VideoElement.SeekCompleted += VideoElement_SeekCompleted;
                AudioElement.MediaOpened += AudioElement_MediaOpened;
                AudioElement.MediaFailed += AudioElement_MediaFailed;
                AudioElement.CurrentStateChanged += AudioElement_CurrentStateChanged;
                audioTimer.Tick += AudioTimer_Tick;
            }
            else
            {
                VideoElement.MediaOpened -= VideoElement_MediaOpened;
                VideoElement.MediaFailed -= VideoElement_MediaFailed;
                VideoElement.MediaEnded -= VideoElement_MediaEnded;
                VideoElement.CurrentStateChanged -= VideoElement_CurrentStateChanged;
                VideoElement.SeekCompleted -= VideoElement_SeekCompleted;
                AudioElement.MediaOpened -= AudioElement_MediaOpened;
                AudioElement.MediaFailed -= AudioElement_MediaFailed;
                AudioElement.CurrentStateChanged -= AudioElement_CurrentStateChanged;
                audioTimer.Tick -= AudioTimer_Tick;
            }
        }

        private void destroyCastingConnection()
        {
            if (castingConnection != null)
            {
                // The events are unhooked before disposal so a state change or error raised while
                // disposing does not reach this handler.
                castingConnection.StateChanged -= CastingConnection_StateChanged;
                castingConnection.ErrorOccurred -= CastingConnection_ErrorOccurred;
                // Exceptions from Dispose are swallowed so teardown carries on to clear the fields
                // below.
                try
                {
                    castingConnection.Dispose();
                }
                catch { }
            }
            // Both fields are cleared even when there was no connection, so the handler afterwards
            // holds no casting device.
            castingConnection = null;
            currentCastingDevice = null;
        }
    }
}
