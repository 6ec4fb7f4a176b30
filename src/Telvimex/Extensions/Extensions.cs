/*
 * Small extension helpers grouped by area: stopping timers, checking for media and waiting for it
 * to open, steering the spherical-video view, implicit composition animations, collection and
 * header conveniences, a watcher start that awaits its first enumeration, and file-to-URI
 * conversion. The spherical methods share a yaw-pitch-roll vector in degrees passed by ref, which
 * the manipulation and gyrometer updates adjust and then hand to SetSphericalViewWithYawPitchRoll
 * to normalize in place and turn into a quaternion. The wait helpers subscribe before checking or
 * starting so a quick event is not missed, and they finish through a TaskCompletionSource whose
 * continuations do not run inside the event handler.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.UI.Composition;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Hosting;
using Windows.UI.Xaml.Media;
using Windows.Web.Http.Headers;

namespace Telvimex.Extensions
{
    public static class Foundation
    {
        /// <summary>
        /// Infinite due time and period disarm the timer without disposing it, and a null timer is
        /// ignored.
        /// </summary>
        public static void Stop(this Timer timer) => timer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public static class Media
    {
        /// <summary>
        /// A player counts as having media once it has a session that has left the None state.
        /// </summary>
        public static bool HasMedia(this MediaPlayer player) => player?.PlaybackSession != null && player.PlaybackSession.PlaybackState != MediaPlaybackState.None;

        public static bool HasMedia(this MediaElement element) => element != null && element.CurrentState != MediaElementState.Closed;

        /// <summary>Completes once an opening source has opened or failed; at once when nothing is opening.</summary>
        public static async Task WaitForOpened(this MediaPlayer player)
        {
            // The result value is not returned to the caller, so a failed open completes the wait
            // just as an opened one does, without an exception.
            var t = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TypedEventHandler<MediaPlayer, object> opened = (s, a) => t.TrySetResult(true);
            TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> failed = (s, a) => t.TrySetResult(false);
            player.MediaOpened += opened;
            player.MediaFailed += failed;
            // The state is checked after subscribing, so an open that finishes between the check
            // and the subscription still completes the task; when nothing is opening the wait ends
            // at once.
            if (player.PlaybackSession.PlaybackState != MediaPlaybackState.Opening)
            {
                t.TrySetResult(true);
            }
            await t.Task;
            // The handlers are removed only after the task completes, so a wait for an open that
            // never ends keeps them attached.
            player.MediaOpened -= opened;
            player.MediaFailed -= failed;
        }

        public static async Task WaitForOpened(this MediaElement element)
        {
            var t = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RoutedEventHandler opened = (s, a) => t.TrySetResult(true);
            ExceptionRoutedEventHandler failed = (s, a) => t.TrySetResult(false);
            element.MediaOpened += opened;
            element.MediaFailed += failed;
            if (element.CurrentState != MediaElementState.Opening)
            {
                t.TrySetResult(true);
            }
            await t.Task;
            element.MediaOpened -= opened;
            element.MediaFailed -= failed;
        }

        /// <summary>Points the spherical view at yaw, pitch and roll in degrees (yaw wrapped, pitch kept within ±90).</summary>
        public static void SetSphericalViewWithYawPitchRoll(this MediaPlayer player, ref Vector3 yawPitchRoll)
        {
            // The remainder keeps the sign of the input, e.g. 725 becomes 5 and -370 becomes -10,
            // and the wrapped value is written back to the caller's vector.
            yawPitchRoll.X %= 360;
            yawPitchRoll.Y = Math.Clamp(yawPitchRoll.Y, -90, 90);
            // All three components are converted from degrees to radians, so roll is also taken in
            // degrees but is neither wrapped nor clamped.
            var r = yawPitchRoll * (MathF.PI / 180);
            player.PlaybackSession.SphericalVideoProjection.ViewOrientation = Quaternion.CreateFromYawPitchRoll(r.X, r.Y, r.Z);
        }

        /// <summary>Turns the view by a drag of delta pixels over an element: its width spans the field of view.</summary>
        public static void UpdateSphericalViewWithManipulation(this MediaPlayer player, ref Vector3 yawPitchRoll, Vector2 delta, Size elementSize)
        {
            // A zero or negative width would make the degrees-per-pixel factor below divide by
            // zero or turn negative, so such a drag is ignored.
            if (elementSize.Width <= 0)
            {
                return;
            }
            // k is degrees per pixel, e.g. a 90° field of view over a 900-pixel element gives 0.1,
            // so dragging 100 pixels right turns the yaw by -10°.
            var k = (float)(player.PlaybackSession.SphericalVideoProjection.HorizontalFieldOfViewInDegrees / elementSize.Width);
            yawPitchRoll.X -= delta.X * k;
            yawPitchRoll.Y += delta.Y * k;
            player.SetSphericalViewWithYawPitchRoll(ref yawPitchRoll);
        }

        /// <summary>Turns the view by a gyrometer reading in degrees about the device's X (pitch), Y (yaw) and Z (roll) axes.</summary>
        public static void UpdateSphericalViewWithGyrometer(this MediaPlayer player, ref Vector3 yawPitchRoll, Vector3 reading)
        {
            // The reading's components are reordered into yaw, pitch and roll order before being
            // added to the running angles.
            yawPitchRoll += new Vector3(reading.Y, reading.X, reading.Z);
            player.SetSphericalViewWithYawPitchRoll(ref yawPitchRoll);
        }
    }

    public static class UI
    {
        public static Compositor GetCompositor(this Window window) => window.Compositor;

        public static void ApplyImplicitAnimation(string property, CompositionAnimation animation, UIElement[] elements)
        {
            foreach (var e in elements)
            {
                ElementCompositionPreview.GetElementVisual(e).ApplyImplicitAnimation(property, animation);
            }
        }

        /// <summary>Animates every change of property on visual with animation.</summary>
        public static void ApplyImplicitAnimation(this Visual visual, string property, CompositionAnimation animation)
        {
            // The collection is created on first use and kept on the visual, so later calls add to
            // it, and a second animation for the same property replaces the first.
            var c = visual.ImplicitAnimations ?? (visual.ImplicitAnimations = visual.Compositor.CreateImplicitAnimationCollection());
            c[property] = animation;
        }

        public static void Add(this UIElementCollection collection, UIElement[] elements)
        {
            foreach (var e in elements)
            {
                collection.Add(e);
            }
        }
    }

    public static class Collections
    {
        public static T AddAndReturn<T>(this ICollection<T> collection, T item)
        {
            collection.Add(item);
            return item;
        }
    }

    public static class Web
    {
        public static void AddOrUpdate(this HttpRequestHeaderCollection headers, string name, string value)
        {
            // Removing first leaves the header with only the new value instead of appending a
            // second one.
            headers.Remove(name);
            headers.Add(name, value);
        }
    }

    public static class Devices
    {
        /// <summary>Starts the watcher; completes when its first enumeration has completed.</summary>
        public static Task StartAsync(this DeviceWatcher watcher)
        {
            var t = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            TypedEventHandler<DeviceWatcher, object> done = null;
            // The handler removes itself, so the task completes on the first EnumerationCompleted
            // only.
            done = (s, a) =>
            {
                watcher.EnumerationCompleted -= done;
                t.TrySetResult(true);
            };
            // Subscribing before Start ensures a quick first enumeration is not missed.
            watcher.EnumerationCompleted += done;
            watcher.Start();
            return t.Task;
        }
    }

    public static class Storage
    {
        /// <summary>Gives the file's URI when it has a local path.</summary>
        public static bool ToLocalFilePath(this StorageFile file, ref Uri uri)
        {
            // A null file or one with no path returns false and leaves uri as it was.
            if (string.IsNullOrEmpty(file?.Path))
            {
                return false;
            }
            uri = new Uri(file.Path);
            return true;
        }
    }
}
