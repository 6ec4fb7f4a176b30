using System;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace myTube.Playback.Handlers
{
    /// <summary>
    /// Simplifies the implementation of <see cref="IVideoHandler"/> for Players that use the <see cref="MediaPlaybackCommandManager"/>.
    /// </summary>
    public abstract class CommandManagerHandlerBase : IVideoHandler
    {

        #region Private fields

        private MediaPlaybackCommandManager commandManager = null;

        #endregion

        #region MediaPlaybackCommandManager

        /// <summary>
        /// Returns an instance of the class used to control playback with the <see cref="SystemMediaTransportControls"/> or <see cref="MediaPlaybackCommandManager"/> classes.
        /// </summary>
        /// <returns>Returns an instance of the class used to control playback with the <see cref="SystemMediaTransportControls"/> or <see cref="MediaPlaybackCommandManager"/> classes.</returns>
        protected abstract MediaPlaybackCommandManager GetCommandManager();

        /// <summary>
        /// Indicates whether the <see cref="SystemMediaTransportControls"/> or <see cref="MediaPlaybackCommandManager"/> classes will be used for playback control.
        /// </summary>
        /// <remarks>
        /// It is highly discouraged to use the <see cref="SystemMediaTransportControls"/> and <see cref="MediaPlaybackCommandManager"/> simulateously.
        /// $Default <see cref="Boolean">true</see>.
        /// </remarks>
        public bool UseCommandManager { get; set; } = true;

        protected CommandManagerHandlerBase()
        {
            PlaylistButtonsSet += CommandManagerHandlerBase_PlaylistButtonsSet;
        }

        /// <summary>
        /// Called when the <see cref="IVideoHandler.PlaylistButtonsSet"/> event has been raised.
        /// </summary>
        /// <remarks>
        /// This implementation sets the correct state for the <see cref="MediaPlaybackCommandManager.NextBehavior"/>.
        /// </remarks>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="args">The event data.</param>
        private void CommandManagerHandlerBase_PlaylistButtonsSet(IVideoHandler sender, PlaylistButtonsEventArgs args)
        {
            setPlaylistButtons();
        }

        private void setPlaylistButtons()
        {
            // Next cannot be configured before the first start creates the manager, or when the
            // transport controls are used instead.
            if (UseCommandManager && commandManager != null)
            {
                if (PlaylistButtons.NextButton)
                    commandManager.NextBehavior.EnablingRule = MediaCommandEnablingRule.Always;
                else
                    commandManager.NextBehavior.EnablingRule = MediaCommandEnablingRule.Never;
            }
        }

        /// <summary>
        /// Returns null if <see cref="UseCommandManager"/> is set. Use <see cref="GetCommandManager"/> instead.
        /// </summary>
        /// <returns>Returns null if <see cref="UseCommandManager"/> is set. Use <see cref="GetCommandManager"/> instead.</returns>
        protected override SystemMediaTransportControls GetSystemMediaTransportControls()
        {
            // Returning null keeps the transport controls and the command manager from both
            // driving playback at once.
            if (UseCommandManager)
                return null;
            else
                return base.GetSystemMediaTransportControls();
        }

        /// <summary>
        /// Enables or disables <see cref="MediaPlaybackCommandManager"/> for playback control.
        /// </summary>
        /// <remarks>
        /// This method is called when the <see cref="MediaRunning"/> property has been changed. If <see cref="UseCommandManager"/> is set, this method
        /// will call <see cref="GetCommandManager()"/> once. the <see cref="MediaPlaybackCommandManager.IsEnabled"/> property is enabled and disabled
        /// based on the <see cref="MediaRunning"/> state. The buttons and corresponding behaviors will also be set to their default value.
        /// </remarks>
        protected override void OnMediaRunningChanged(bool mediaRunning)
        {
            // Starting playback creates the command manager lazily and wires it up; stopping only
            // disables it. The manager is never released, so the handlers stay attached for the
            // lifetime of this object.
            if (mediaRunning)
            {
                if (UseCommandManager)
                {
                    // The manager is fetched and subscribed only once. Repeated start/stop cycles
                    // reuse it, so the six handlers are not attached again on each start.
                    if (commandManager == null)
                    {
                        commandManager = GetCommandManager();
                        commandManager.PlayReceived += CommandManager_PlayReceived;
                        commandManager.PauseReceived += CommandManager_PauseReceived;
                        commandManager.NextReceived += CommandManager_NextReceived;
                        commandManager.PreviousReceived += CommandManager_PreviousReceived;
                        commandManager.FastForwardReceived += CommandManager_FastForwardReceived;
                        commandManager.RewindReceived += CommandManager_RewindReceived;
                    }
                    // The enabling rules are reapplied on every start, not only at creation, so
                    // each new playback session begins with the default button state.
                    commandManager.IsEnabled = true;
                    commandManager.PlayBehavior.EnablingRule = MediaCommandEnablingRule.Auto;
                    commandManager.PauseBehavior.EnablingRule = MediaCommandEnablingRule.Auto;
                    commandManager.RewindBehavior.EnablingRule = MediaCommandEnablingRule.Auto;
                    commandManager.FastForwardBehavior.EnablingRule = MediaCommandEnablingRule.Auto;
                    // Previous is always enabled, even on the first entry, because a press past
                    // the first three seconds restarts the current video rather than moving back.
                    commandManager.PreviousBehavior.EnablingRule = MediaCommandEnablingRule.Always;
                    // Next depends on the playlist. It is re-evaluated here because
                    // PlaylistButtonsSet can fire while the manager is still null, and that
                    // earlier call does nothing.
                    setPlaylistButtons();
                }
            }
            else
            {
                if (commandManager != null)
                {
                    // The manager stays enabled after playback ends only when the transport
                    // controls should linger and the command manager is still in use.
                    if ((!TransportControlsLingerAfterPlayback) || (!UseCommandManager))
                        commandManager.IsEnabled = false;
                }
            }
            // The base runs after the manager's state is settled, so its own handling sees the
            // final IsEnabled value.
            base.OnMediaRunningChanged(mediaRunning);
        }

        #endregion

        #region MediaPlaybackCommandManager event handler implementations

        private void CommandManager_RewindReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerRewindReceivedEventArgs args)
        {
            RequestStepForwardBackward(VideoStepDirection.Rewind);
        }

        private void CommandManager_FastForwardReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerFastForwardReceivedEventArgs args)
        {
            RequestStepForwardBackward(VideoStepDirection.FastForward);
        }
        private async void CommandManager_PreviousReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerPreviousReceivedEventArgs args)
        {
            // Handled is set before the first await. A value set after the handler yields would
            // arrive too late for the command manager to read.
            args.Handled = true;
            // Over three seconds in, Previous seeks to the start. Examples: at 00:05 it jumps to
            // 00:00; at 00:02 it opens the previous entry.
            if (Position > TimeSpan.FromSeconds(3.0))
                Position = TimeSpan.FromSeconds(0);
            else
                await Prev();
        }

        private async void CommandManager_NextReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerNextReceivedEventArgs args)
        {
            args.Handled = true;
            await Next();
        }

        private async void CommandManager_PauseReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerPauseReceivedEventArgs args)
        {
            args.Handled = true;
            await Pause();
        }
        private async void CommandManager_PlayReceived(MediaPlaybackCommandManager sender, MediaPlaybackCommandManagerPlayReceivedEventArgs args)
        {
            args.Handled = true;
            // When nothing is running, Play reopens the current playlist entry from zero instead
            // of resuming. If there is no current entry, Play does nothing.
            if (MediaRunning)
                await Play();
            else if (CurrentEntry != null)
                await OpenVideoFromCurrentPlaylist(CurrentEntry, RequestedQuality, TimeSpan.Zero);
        }

        #endregion

    }
}
