/*
 * Tears down the container's content by unhooking the size and thumbnail image events, emptying
 * the host panel, removing its composition child visual and dropping the references to the
 * picture's elements and visuals.
 */
using Windows.UI.Xaml.Hosting;

namespace myTube.Playback.Handlers
{
    public partial class myTubeHandlerContainer
    {
        /// <summary>
        /// Tears down what createContent built, detaching the handler's element, so the next
        /// Register builds it again.
        /// </summary>
        private void destroyContent()
        {
            // content serves as the marker that content exists, so a second call does nothing.
            if (content != null)
            {
                content.SizeChanged -= Content_SizeChanged;
                bitmap.ImageOpened -= Bitmap_ImageOpened;
                bitmap.ImageFailed -= Bitmap_ImageFailed;
                contentContainer.Children.Clear();
                // Children.Clear does not reach a visual attached through composition, so the
                // panel's child visual is detached separately.
                ElementCompositionPreview.SetElementChildVisual(contentContainer, null);
                base.Content = null;
                content = contentContainer = null;
                thumbnail = null;
                bitmap = null;
                mediaPlayerSprite = null;
                contentVisual = null;
                compositor = null;
            }
        }
    }
}
