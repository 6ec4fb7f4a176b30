/*
 * Abstract base for a content control that hosts media, where each public command forwards
 * straight to a protected override and Position and Duration read and write through overrides as
 * well. Volume and playback rate are cached in fields and pushed to the derived class on every
 * set, while CurrentState raises CurrentStateChanged only when the value actually changes. Derived
 * classes report opened, ended and failed media through the Report methods and move work onto the
 * dispatcher's thread with RunOnUIThread, which completes only when that work has.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace Telvimex.Media.Core
{
    public enum MediaHandlerState
    {
        Closed,
        Opening,
        Loading,
        Playing,
        Paused
    }

    /// <summary>A control a media control drives: it hosts the picture and forwards the commands to its overrides.</summary>
    public abstract class MediaHandlerBase : ContentControl
    {
        private MediaHandlerState currentState;
        /// <summary>
        /// Volume and playback rate start at 1 and hold the last value set, which the getters
        /// return without asking the derived class.
        /// </summary>
        private double volume = 1;
        private double playbackRate = 1;

        public event TypedEventHandler<MediaHandlerBase, MediaHandlerState> CurrentStateChanged;
        public event TypedEventHandler<MediaHandlerBase, object> MediaOpened;
        public event TypedEventHandler<MediaHandlerBase, object> MediaEnded;
        public event TypedEventHandler<MediaHandlerBase, Exception> MediaFailed;

        /// <summary>The menus the media control shows.</summary>
        public List<MediaHandlerMenu> Menus { get; } = new List<MediaHandlerMenu>();
        public bool SupportsPlaybackRateControl { get; protected set; }
        public double[] SupportedPlaybackRates { get; protected set; }
        public bool PlaylistControlsEnabled { get; protected set; }
        public bool SupportsVolumeControl { get; protected set; }
        public bool SupportsFrameByFrame { get; protected set; }

        /// <summary>Set on the UI thread; a change raises CurrentStateChanged.</summary>
        public MediaHandlerState CurrentState
        {
            get => currentState;
            protected set
            {
                // Setting the same state again raises no event, so subscribers see only real
                // transitions.
                if (currentState != value)
                {
                    currentState = value;
                    CurrentStateChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Position is not cached, so each read and write goes to the derived class.
        /// </summary>
        public TimeSpan Position
        {
            get => PositionOverride;
            set => PositionOverride = value;
        }
        public TimeSpan Duration => DurationOverride;

        public double Volume
        {
            get => volume;
            set
            {
                // The value is stored before SetVolume runs, and SetVolume is called even when the
                // value has not changed.
                volume = value;
                SetVolume(value);
            }
        }

        public double PlaybackRate
        {
            get => playbackRate;
            set
            {
                playbackRate = value;
                SetPlaybackRate(value);
            }
        }

        protected abstract TimeSpan PositionOverride { get; set; }
        protected abstract TimeSpan DurationOverride { get; }

        /// <summary>
        /// Each public command passes the override's task straight back, so exceptions and
        /// completion come from the derived class.
        /// </summary>
        public Task Register() => RegisterOverride();
        public Task Deregister() => DeregisterOverride();
        public Task Play() => PlayOverride();
        public Task Pause() => PauseOverride();
        public Task Stop() => StopOverride();
        public Task Next() => NextOverride();
        public Task Previous() => PreviousOverride();
        public Task FrameByFrame(int frames) => FrameByFrameOverride(frames);
        /// <summary>The menu item the media control focuses first, or null.</summary>
        public abstract MediaHandlerMenuItem GetFocusMenuItem();

        protected abstract Task RegisterOverride();
        protected abstract Task DeregisterOverride();
        protected abstract Task PlayOverride();
        protected abstract Task PauseOverride();
        protected abstract Task StopOverride();
        protected abstract Task NextOverride();
        protected abstract Task PreviousOverride();
        protected abstract Task FrameByFrameOverride(int frames);
        protected abstract void SetVolume(double volume);
        protected abstract void SetPlaybackRate(double playbackRate);

        protected void ReportMediaOpened() => MediaOpened?.Invoke(this, null);
        protected void ReportMediaEnded() => MediaEnded?.Invoke(this, null);
        protected void ReportMediaFailed(Exception exception) => MediaFailed?.Invoke(this, exception);

        protected Task RunOnUIThread(Action action)
        {
            // The action is wrapped as a function that completes at once, so both overloads share
            // the same dispatch path.
            return RunOnUIThread(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Runs inline on the UI thread (or without a dispatcher), else through the dispatcher, and
        /// completes when the function's task does.
        /// </summary>
        protected async Task RunOnUIThread(Func<Task> function)
        {
            var dispatcher = Dispatcher;
            // Without a dispatcher, or when already on its thread, the function runs inline and
            // its exceptions reach the caller directly.
            if (dispatcher == null || dispatcher.HasThreadAccess)
            {
                await function();
                return;
            }
            // The dispatcher's RunAsync completes when the delegate returns, which for an async
            // lambda is at its first await, so this source carries the function's real completion
            // and exception back.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    await function();
                    done.TrySetResult(true);
                }
                catch (Exception e)
                {
                    // A failure inside the dispatched function is stored here and rethrown by the
                    // await below, rather than being lost on the dispatcher's thread.
                    done.TrySetException(e);
                }
            });
            await done.Task;
        }
    }
}
