using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Telvimex.Extensions;
using Telvimex.Helpers;
using TelvimexTube;

namespace myTube.Playback.Handlers
{
    public class MediaPlayerHandler : CommandManagerHandlerBase
    {
        #region Properties
        /// <summary>
        /// To see if this handler is supported on a system.
        /// </summary>
        public override bool IsSupported => Telvimex.Helpers.ApiInformationHelper.IsAnniversaryUpdate();

        /// <summary>
        /// Read only by ApplyMediaElementsOverride, and only while no MediaPlayerElement exists
        /// yet. When it is set, the element shows the video, GetMediaPlayerBrushOverride returns
        /// null and SetSizeOverride does nothing, because all three check mpe.
        /// </summary>
        public bool UseMediaPlayerElement { get; set; }

        /// <summary>
        /// Before ApplyMediaElementsOverride has created the video player this reports zero; after
        /// that it is the natural duration of whatever source the video player holds.
        /// </summary>
        public override TimeSpan Duration
        {
            get
            {
                if (videoPlayer != null)
                {
                    return videoPlayer.PlaybackSession.NaturalDuration;
                }

                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Only the video player is read, since it is the clock the audio is kept in step with. The
        /// setter moves both players so a separate audio stream lands near the new spot, and the
        /// sync timers remove any drift that is left.
        /// </summary>
        protected override TimeSpan PositionOverride
        {
            get
            {
                if (videoPlayer != null && videoPlayer.PlaybackSession != null)
                {
                    return videoPlayer.PlaybackSession.Position;
                }

                return TimeSpan.Zero;
            }
            set
            {
                if (videoPlayer != null && videoPlayer.PlaybackSession != null)
                {
                    videoPlayer.PlaybackSession.Position = value;
                }

                if (audioPlayer != null && audioPlayer.PlaybackSession != null)
                {
                    audioPlayer.PlaybackSession.Position = value;
                }
            }
        }

        /// <summary>
        /// True on the Anniversary Update or later unless the device is an Xbox with
        /// XboxMultiProcessBackgroundAudio turned on. ChangeQualityOverride uses it to turn down
        /// requests for the Audio quality.
        /// </summary>
        public override bool SupportsBackgroundAudio =>
            Telvimex.Helpers.ApiInformationHelper.IsAnniversaryUpdate()
            && (Telvimex.Devices.DeviceInfo.GetForCurrentDevice().DeviceFamily != Telvimex.Devices.DeviceFamily.Xbox
                || !SharedSettings.XboxMultiProcessBackgroundAudio);
        #endregion

        #region Constructor
        /// <summary>
        /// Capability flags for the base class: rate, volume, captions, frame stepping, aspect
        /// ratio and saved videos are handled here, and UseCommandManager is turned off.
        /// </summary>
        public MediaPlayerHandler()
        {
            Tag = "MediaPlayerHandler";
            SupportsSavedVideos = true;
            RequiresUIThreadPlayback = false;
            SupportsVariablePlaybackRate = true;
            SupportsVolume = true;
            SupportsCaptions = true;
            SupportsFrameByFrameControl = true;
            SupportsAspectRatioMode = true;
            UseCommandManager = false;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Only a MediaPlayerElement can be stretched here. Default maps to Uniform, which fits the
        /// whole frame, and AlwaysFill maps to UniformToFill, which fills the area and crops. Any
        /// other mode leaves Stretch as it was, and the base is told in every case.
        /// </summary>
        public override void SetAspectRatioMode(AspectRatioMode mode)
        {
            if (mpe != null)
            {
                switch (mode)
                {
                    case AspectRatioMode.Default:
                        {
                            mpe.Stretch = Stretch.Uniform;
                        }
                        break;
                    case AspectRatioMode.AlwaysFill:
                        {
                            mpe.Stretch = Stretch.UniformToFill;
                        }
                        break;
                }
            }

            base.SetAspectRatioMode(mode);
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// The one-second drift check runs only while media is running and a separate audio stream
        /// is in use; in any other case it is stopped, so a video with built-in sound never starts
        /// it.
        /// </summary>
        protected override void OnMediaRunningChanged(bool mediaRunning)
        {
            if (mediaRunning && audio)
            {
                syncEnforcerTimer.Change(AudioSynchEnforcementInterval, AudioSynchEnforcementInterval);
            }
            else
            {
                syncEnforcerTimer.Stop();
            }

            base.OnMediaRunningChanged(mediaRunning);
        }

        /// <summary>
        /// Both players get the same rate so a separate audio stream keeps pace. audioTimerTick
        /// later multiplies its correction factor by this same PlaybackRate, so a user rate of 1.5
        /// with a 1.25 catch-up factor plays the video at 1.875.
        /// </summary>
        protected override void SetPlaybackRate(float rate)
        {
            if (videoPlayer != null && videoPlayer.PlaybackSession != null)
            {
                videoPlayer.PlaybackSession.PlaybackRate = rate;
            }

            if (audioPlayer != null && audioPlayer.PlaybackSession != null)
            {
                audioPlayer.PlaybackSession.PlaybackRate = rate;
            }

            base.SetPlaybackRate(rate);
        }

        /// <summary>
        /// Gets the command manager.
        /// </summary>
        /// <returns></returns>
        protected override MediaPlaybackCommandManager GetCommandManager()
        {
            // The video player's command manager is the only one returned, since createAudioPlayer
            // disables the audio player's. This reads videoPlayer directly, so
            // ApplyMediaElementsOverride must have run first.
            return videoPlayer.CommandManager;
        }

        /// <summary>
        /// The currently-opened YouTubeInfo ONLY if it matches the requested video info
        /// </summary>
        /// <param name="videoID"></param>
        /// <returns></returns>
        protected override YouTubeInfo GetCurrentYouTubeInfo(string videoID)
        {
            // currentInfo is set only in videoPlayer_MediaOpened, and a saved-file open leaves it
            // null, so a match here means the info of an online stream that did open.
            if (currentInfo != null && currentInfo.ID == videoID)
            {
                return currentInfo;
            }

            return base.GetCurrentYouTubeInfo(videoID);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Prepares the audio player if it is null
        /// </summary>
        void createAudioPlayer()
        {
            // The audio player is created once and reused for later opens. AutoPlay is off so
            // audio starts only when videoPlayer_MediaOpened, audioPlayer_MediaOpened or setState
            // calls Play. Its transport controls and command manager are switched off so only the
            // video player appears to the system's media controls.
            if (audioPlayer == null)
            {
                audioPlayer = new MediaPlayer();
                audioPlayer.AudioCategory = AudioCategory;
                audioPlayer.AutoPlay = false;
                
                audioPlayer.MediaOpened += audioPlayer_MediaOpened;
                audioPlayer.MediaFailed += audioPlayer_MediaFailed;
                audioPlayer.CurrentStateChanged += audioPlayer_CurrentStateChanged;
                audioPlayer.SystemMediaTransportControls.IsEnabled = false;
                audioPlayer.CommandManager.IsEnabled = false;
            }
        }

        /// <summary>
        /// Once the video player has finished seeking, update the audio player's position to the video player's position
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void videoPlayer_SeekCompleted(MediaPlayer sender, object e)
        {
            // After every video seek the audio player takes the video's volume and position.
            // setState is then queued at High priority on the Dispatcher; it plays or pauses the
            // audio to match the video's state and restarts the fast timer. The queued task is not
            // awaited.
            if (audio && audioPlayer != null && audioPlayer.PlaybackSession != null && videoPlayer.PlaybackSession != null)
            {
                audioPlayer.Volume = videoPlayer.Volume;
                audioPlayer.PlaybackSession.Position = videoPlayer.PlaybackSession.Position;
                base.Dispatcher.RunAsync(CoreDispatcherPriority.High, () => { setState(); });
            }
        }

        /// <summary>
        /// Timer callback to enforce audio sync
        /// </summary>
        /// <param name="o"></param>
        void audioSyncEnforcerTick(object o)
        {
            // Thread-pool callback for syncEnforcerTimer, which fires once per
            // AudioSynchEnforcementInterval (1 s). It does nothing until both players and their
            // sessions exist.
            if (audioPlayer == null || audioPlayer.PlaybackSession == null || videoPlayer.PlaybackSession == null)
            {
                return;
            }

            // With no separate audio stream, any correction audioTimerTick left on the video rate
            // is undone, and the fast timer is stopped.
            if (!audio)
            {
                timer.Stop();
                if (videoPlayer.PlaybackSession.PlaybackRate != PlaybackRate)
                {
                    videoPlayer.PlaybackSession.PlaybackRate = PlaybackRate;
                }
                return;
            }

            if (!videoPlayer.HasMedia())
            {
                return;
            }

            // Drift is checked only while the video is playing. A paused audio player is restarted
            // first and the drift is ignored until the next tick. Otherwise the distance decides
            // the step: 12 s apart jumps the audio straight to the video's position, 0.3 s apart
            // starts the fast timer, and 0.05 s apart does nothing. At the 2x cap, rate bending
            // closes only about 1 s per second of play, which would be slow for a gap of 10 s or
            // more.
            if (videoPlayer.PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
            {
                var diff = Math.Abs((videoPlayer.PlaybackSession.Position - audioPlayer.PlaybackSession.Position).TotalSeconds);

                if (audioPlayer.CurrentState == MediaPlayerState.Paused)
                {
                    audioPlayer.Play();
                }
                else if (diff > VeryOutOfSyncDistance) // 10 seconds
                {
                    audioPlayer.PlaybackSession.Position = videoPlayer.PlaybackSession.Position;
                }
                else if (diff > EnforceAudioDistance) // 0.1 seconds
                {
                    Helper.Write(Tag, "Enforcing audio sync timer tick");
                    // A due time of zero makes audioTimerTick run at once and then every 40 ms
                    // until it stops itself.
                    timer.Change(TimeSpan.Zero, AudioCheckInterval);
                }
            }
        }

        /// <summary>
        /// Timer callback that adjusts the video playback rate until the video catches up with the audio
        /// </summary>
        /// <param name="o"></param>
        void audioTimerTick(object o)
        {
            // Runs every AudioCheckInterval (40 ms) once started. It corrects drift by changing
            // only the video's rate, so the audio plays on unchanged, and it stops itself once the
            // gap is under MaxAudioDistance (0.05 s).
            if (audioPlayer == null || audioPlayer.PlaybackSession == null || videoPlayer.PlaybackSession == null)
            {
                return;
            }

            string syncTag = Tag + " sync enforcement";

            if (!audio)
            {
                Helper.Write(syncTag, "Ending sync enforcement as audio and video are not separated in this media");
                timer.Stop();
                if (videoPlayer.PlaybackSession.PlaybackRate != PlaybackRate)
                {
                    videoPlayer.PlaybackSession.PlaybackRate = PlaybackRate;
                }
                return;
            }

            if (!videoPlayer.HasMedia())
            {
                return;
            }

            // A positive offset means the video is ahead of the audio; a negative one means it is
            // behind.
            var offset = (videoPlayer.PlaybackSession.Position - audioPlayer.PlaybackSession.Position).TotalSeconds;

            if (Math.Abs(offset) > MaxAudioDistance)
            {
                // The factor is 1 plus 1.5 times the gap, rounded to a 0.25 step and capped at
                // MaxSyncEnforcementSpeedFactor. For a video 0.5 s ahead: 0.75, so 1.75, which is
                // inverted to about 0.571 to slow the video down and then multiplied by
                // PlaybackRate. For a video 1 s behind: 1.5, so 2.5, which is capped to 2, and the
                // video plays at twice the user rate.
                double rate = 1 + Telvimex.MyMath.Round(Math.Abs(offset * 1.5), 0.25, Telvimex.RoundDirection.Nearest);
                if (rate > MaxSyncEnforcementSpeedFactor)
                {
                    rate = MaxSyncEnforcementSpeedFactor;
                }

                if (offset > 0)
                {
                    rate = 1 / rate;
                }

                rate *= PlaybackRate;

                // The rate is written only when it changes, so the 40 ms ticks do not keep setting
                // the same value.
                if (videoPlayer.PlaybackSession.PlaybackRate != rate)
                {
                    Helper.Write(syncTag, $"Setting playback rate to {rate}. The video is {Math.Abs(offset)}s {(offset > 0 ? "ahead" : "behind")} of the audio.");
                    videoPlayer.PlaybackSession.PlaybackRate = rate;
                }
            }
            else
            {
                // Within 0.05 s, the user's rate is put back and the fast timer ends. The
                // one-second check starts it again if the streams drift apart later.
                if (videoPlayer.PlaybackSession.PlaybackRate != PlaybackRate)
                {
                    Helper.Write(syncTag, $"Setting playback rate to user-specified rate of {PlaybackRate}");
                    videoPlayer.PlaybackSession.PlaybackRate = PlaybackRate;
                }

                Helper.Write(syncTag, $"Ending sync enforcement as playback is synchrinized within {MaxAudioDistance} seconds");
                timer.Stop();
            }
        }

        /// <summary>
        /// Reports that the media has ended
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void videoPlayer_MediaEnded(MediaPlayer sender, object e)
        {
            // MediaEnded is raised off the UI thread, so ReportMediaEnded is queued on the
            // Dispatcher at High priority. With no Dispatcher the end is only logged and not
            // reported.
            Helper.Write(Tag, "Media ended");
            if (Dispatcher != null)
            {
                await Dispatcher.RunAsync(CoreDispatcherPriority.High, async () =>
                {
                    ReportMediaEnded();
                });
            }
            else
            {
                Helper.Write(Tag, "Video element is null, cannot use its dispatcher to call the end method");
            }
        }

        /// <summary>
        /// If needed, starts the timer to synch the two
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void audioPlayer_CurrentStateChanged(MediaPlayer sender, object e)
        {
            // Called by the audio player on every state change.
            setTimerBasedOnAudioPlayerState();
        }

        /// <summary>
        /// When the audio player starts playing, one drift check runs at once and the fast timer
        /// starts with no delay. If the streams are already in step, that timer stops itself on its
        /// first tick. Any other audio state stops the fast timer, so the video rate is not bent
        /// against an audio stream that is not moving.
        /// </summary>
        void setTimerBasedOnAudioPlayerState()
        {
            if (audioPlayer == null)
            {
                return;
            }

            switch (audioPlayer.CurrentState)
            {
                case MediaPlayerState.Playing:
                    {
                        audioSyncEnforcerTick(null);
                        timer.Change(TimeSpan.Zero, AudioCheckInterval);
                    }
                    break;
                case MediaPlayerState.Buffering:
                case MediaPlayerState.Closed:
                case MediaPlayerState.Opening:
                case MediaPlayerState.Paused:
                case MediaPlayerState.Stopped:
                    {
                        timer.Stop();
                    }
                    break;
            }
        }

        /// <summary>
        /// Handle retry
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void audioPlayer_MediaFailed(MediaPlayer sender, object e)
        {
            // The error text goes to lastAudioExceptionString for GetStatusOverride. When e is not
            // MediaPlayerFailedEventArgs, the cast gives null and the empty catch leaves the
            // earlier string in place.
            if (audioPlayer != null)
            {
                try
                {
                    lastAudioExceptionString = (e as MediaPlayerFailedEventArgs).ExtendedErrorCode.ToString();
                    lastAudioExceptionString = $"({(e as MediaPlayerFailedEventArgs).Error}) {lastAudioExceptionString}";
                }
                catch
                {
                }

                var mpfea = e as MediaPlayerFailedEventArgs;
                Exception ex = new Exception("Audio failed to open");
                if (mpfea != null)
                {
                    ex = mpfea.ExtendedErrorCode;
                }
                lastAudioException = ex;
                Helper.Write(Tag, $"Audio failed: {ex}");

                // A reopen is tried only when the failure came during playback: the current entry
                // matches the opened info, separate audio is in use, and the audio had passed 2 s.
                // A failure before that is only recorded.
                if (CurrentEntry != null
                    && currentInfo != null
                    && currentInfo.ID == CurrentEntry.ID
                    && audio
                    && audioPlayer.Position > TimeSpan.FromSeconds(2))
                {
                    try
                    {
                        Helper.Write(Tag, "Attempting to reopen audio player");
                        // The reopen loads the Audio link of the current info.
                        var linkConstructor = currentInfo.GetLink(YouTubeQuality.Audio);
                        if (linkConstructor != null)
                        {
                            audioPlayer.Source = MediaSource.CreateFromUri(linkConstructor.ToUri());
                        }
                    }
                    catch (Exception reopenException)
                    {
                        Helper.Write(Tag, $"Exception when trying to re-open failed audio: {reopenException}");
                    }
                }
            }
        }

        /// <summary>
        /// When the audio opens, start playback
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void audioPlayer_MediaOpened(MediaPlayer sender, object e)
        {
            // Transport controls and the command manager are turned off again on every open. Audio
            // starts here only if the video is already playing; otherwise setState starts it when
            // the video reaches Playing.
            audioPlayer.SystemMediaTransportControls.IsEnabled = false;
            audioPlayer.CommandManager.IsEnabled = false;

            if (audio && videoPlayer.CurrentState == MediaPlayerState.Playing)
            {
                audioPlayer.Play();
            }
        }

        /// <summary>
        /// When the video player's state changes, update the handler state accordingly
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void videoPlayer_CurrentStateChanged(MediaPlayer sender, object e)
        {
            // The event comes off the UI thread, so setState runs through the Dispatcher at Normal
            // priority. The State change and the audio calls therefore run on the dispatcher
            // thread.
            Helper.Write(Tag, $"MediaPlayer.CurrentStateChanged event: {sender.CurrentState}");
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(() =>
            {
                setState();
            }));
        }

        /// <summary>
        /// Maps the video player's state to the handler's State and makes the audio player follow
        /// it. Opening and Closed only set State. In every branch State is set before the
        /// audioPlayer null check, so a missing audio player still leaves State correct.
        /// </summary>
        void setState()
        {
            switch (videoPlayer.CurrentState)
            {
                case MediaPlayerState.Playing:
                    {
                        State = VideoHandlerState.Playing;
                        if (audio)
                        {
                            if (audioPlayer == null)
                            {
                                return;
                            }

                            // If the streams are more than 0.05 s apart when the video starts
                            // playing, the audio jumps to the video's position before it plays;
                            // the fast timer then trims what remains.
                            if (Math.Abs((audioPlayer.Position - videoPlayer.Position).TotalSeconds) > MaxAudioDistance)
                            {
                                audioPlayer.Position = videoPlayer.Position;
                            }

                            timer.Change(TimeSpan.Zero, AudioCheckInterval);

                            audioPlayer.Play();
                        }
                    }
                    break;
                case MediaPlayerState.Buffering:
                    {
                        State = VideoHandlerState.Loading;
                        if (audio)
                        {
                            if (audioPlayer == null)
                            {
                                return;
                            }

                            // While the video buffers, the audio is paused and pinned to the
                            // video's position, so both resume from the same point.
                            audioPlayer.Pause();
                            audioPlayer.Position = videoPlayer.Position;
                        }
                    }
                    break;
                case MediaPlayerState.Opening:
                    {
                        State = VideoHandlerState.Opening;
                    }
                    break;
                case MediaPlayerState.Paused:
                    {
                        State = VideoHandlerState.Paused;
                        if (audio)
                        {
                            if (audioPlayer == null)
                            {
                                return;
                            }

                            audioPlayer.Pause();
                        }
                    }
                    break;
                case MediaPlayerState.Closed:
                    {
                        State = VideoHandlerState.Closed;
                    }
                    break;
                case MediaPlayerState.Stopped:
                    {
                        State = VideoHandlerState.Ended;
                        if (audio)
                        {
                            if (audioPlayer == null)
                            {
                                return;
                            }

                            // A stopped video also clears the audio source, so no audio plays on
                            // by itself.
                            audioPlayer.SetUriSource(null);
                        }
                    }
                    break;

            }
        }

        /// <summary>
        /// The retry runs on the Dispatcher at High priority, and the returned task is discarded.
        /// When no event args are present, a generic exception stands in for the error.
        /// </summary>
        private void videoPlayer_MediaFailed(MediaPlayer sender, object e)
        {
            var mpfea = e as MediaPlayerFailedEventArgs;
            Exception ex = new Exception("Media failed to open");
            if (mpfea != null)
            {
                ex = mpfea.ExtendedErrorCode;
            }
            Helper.Write(Tag, $"Media failed: {ex}");
            var ignoreTask = Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                tryNext(ex);
            });
        }

        /// <summary>
        /// On opened, determine the frame rate, seek, start playback and report the available qualities.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private async void videoPlayer_MediaOpened(MediaPlayer sender, object e)
        {
            try
            {
                if (SharedSettings.SwitchTo24Hz)
                {
                    // Frame rate source: with SwitchTo24Hz on, the file details of attemptedInfo's
                    // 720p video link. Otherwise the adaptive URL info's FPS for the current
                    // quality, and failing that 60 or 30 from QualityIs60FPS. Any exception in
                    // these lookups sets it to 30.
                    var details = await MediaFileDetails.GetFromYouTubeInfo(attemptedInfo.GetLink(YouTubeQuality.Q720p, MediaLinkType.Video));
                    Framerate = details.FramesPerSecond;
                }
                else if (attemptedInfo != null && attemptedInfo.HasQuality(quality))
                {
                    var urlInfo = attemptedInfo.GetVideoUrlInfo(quality, MediaLinkType.Adaptive);
                    if (urlInfo != null && urlInfo.FPS.HasValue)
                    {
                        Framerate = urlInfo.FPS.Value;
                    }
                    else
                    {
                        Framerate = attemptedInfo.QualityIs60FPS(quality) ? 60 : 30;
                    }
                }
                else
                {
                    Framerate = attemptedInfo.QualityIs60FPS(quality) ? 60 : 30;
                }
            }
            catch (Exception frameRateException)
            {
                Helper.Write(Tag, $"Exception determining frame rate: {frameRateException}");
                Framerate = 30;
            }

            // A successful open resets the retry count, so a later failure gets the full number of
            // retries again.
            tries = 0;
            Helper.Write(Tag, "Media opened");

            // seekTo is used once and then cleared. It comes from OpenVideoOverride, from
            // ChangeQualityOverride (the position at the time of the change) or from tryNext (a
            // position of at least 10 s).
            if (seekTo != TimeSpan.Zero)
            {
                videoPlayer.PlaybackSession.Position = seekTo;
                seekTo = TimeSpan.Zero;
            }

            // With a separate audio stream, playback waits until the audio player has opened, so
            // the audio is not left behind, and the one-second drift check starts. Without one,
            // the fast timer is stopped.
            if (audio && audioPlayer != null)
            {
                await Telvimex.Extensions.Media.WaitForOpened(audioPlayer);
                audioPlayer.Play();
                syncEnforcerTimer.Change(AudioSynchEnforcementInterval, AudioSynchEnforcementInterval);
            }
            else
            {
                Telvimex.Extensions.Foundation.Stop(timer);
            }
            // The user's rate and volume are applied to each newly opened source, on both players,
            // before the video plays.
            videoPlayer.PlaybackSession.PlaybackRate = PlaybackRate;
            if (videoPlayer.Volume != Volume)
            {
                videoPlayer.Volume = Volume;
            }
            if (audioPlayer != null)
            {
                audioPlayer.PlaybackSession.PlaybackRate = PlaybackRate;
                if (audioPlayer.Volume != Volume)
                {
                    audioPlayer.Volume = Volume;
                }
            }
            videoPlayer.Play();

            // currentInfo changes only once a source has really opened. Both tasks get
            // this.quality, which may be lower than the quality asked for, and TrySetResult leaves
            // alone a task that is already complete.
            currentInfo = attemptedInfo;
            if (tcs != null)
            {
                tcs.TrySetResult(quality);
            }
            if (qualityTcs != null)
            {
                qualityTcs.TrySetResult(quality);
            }
            if (currentInfo != null)
            {
                // Available qualities are every YouTubeQuality value the opened info has. After a
                // saved-file open there is no info, so the list is just attemptedQuality, which
                // open set to Saved. Both updates are queued on the Dispatcher and not awaited.
                var allQuals = Enum.GetValues(typeof(YouTubeQuality)).Cast<YouTubeQuality>();
                var qualList = new List<YouTubeQuality>();
                foreach (YouTubeQuality qual in allQuals)
                {
                    if (currentInfo.HasQuality(qual))
                    {
                        qualList.Add(qual);
                    }
                }
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    SetAvailableQualities(qualList);
                });
            }
            else
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    SetAvailableQualities(new YouTubeQuality[] { attemptedQuality });
                });
            }

            // For a spherical entry on a system that supports spherical projection, the
            // equirectangular format is set and IsEnabled is read back. Projection mode, field of
            // view and a zero yaw-pitch-roll view are applied only if it is still true; if not,
            // Projection stays as it was.
            if (AttemptedEntry.Projection == VideoProjection.Spherical)
            {
                if (Telvimex.Helpers.ApiInformationHelper.SupportsSphericalVideoProjection)
                {
                    // see https://docs.microsoft.com/en-us/uwp/api/windows.media.playback.mediaplaybacksphericalvideoprojection
                    var smp = videoPlayer.PlaybackSession.SphericalVideoProjection;
                    smp.FrameFormat = Windows.Media.MediaProperties.SphericalVideoFrameFormat.Equirectangular;
                    smp.IsEnabled = true;
                    if (smp.IsEnabled)
                    {
                        smp.ProjectionMode = Windows.Media.Playback.SphericalVideoProjectionMode.Spherical;
                        smp.HorizontalFieldOfViewInDegrees = 75; // Quest goes up to 150; others (Zeiss) go up to 100. Regular lenses only go up to like... 60-75. 
                        Projection = VideoProjection.Spherical;
                        this.sphericalOrientation = Vector3.Zero;
                        var orientation = this.sphericalOrientation;
                        videoPlayer.SetSphericalViewWithYawPitchRoll(
                            ref orientation);
                    }
                }
                else
                {
                    Projection = VideoProjection.Normal;
                }
            }
            else
            {
                // The player is reused across opens, so projection is switched off for flat video
                // in case the last video was spherical.
                if (Telvimex.Helpers.ApiInformationHelper.SupportsSphericalVideoProjection)
                {
                    videoPlayer.PlaybackSession.SphericalVideoProjection.IsEnabled = false;
                }
                Projection = VideoProjection.Normal;
            }
        }
        #endregion

        /// <summary>
        /// Creates the video player, the sync timers and the manifest provider once and wires the
        /// player's events, and a MediaPlayerElement when UseMediaPlayerElement is set; otherwise
        /// the surface is drawn.
        /// </summary>
        protected override async Task<ApplyMediaElementsResult> ApplyMediaElementsOverride(VideoHandlerRegistration registration)
        {
            // The video player, both timers and the provider are made only on the first call. The
            // timers are created with Infinite due time and period, so they stay idle until Change
            // is called.
            if (videoPlayer == null)
            {
                videoPlayer = new MediaPlayer();
                videoPlayer.AutoPlay = false;
                videoPlayer.AudioCategory = AudioCategory;
                timer = new System.Threading.Timer(audioTimerTick, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                syncEnforcerTimer = new System.Threading.Timer(audioSyncEnforcerTick, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                provider = new myTube.Playback.Helpers.DashManifestProvider();
            }
            // Handlers are removed and then added, so repeated registrations leave each handler
            // attached once.
            setVideoPlayerEvents(false);
            setVideoPlayerEvents(true);

            // The element is made once and bound to the video player. ContainerContent is null
            // when no element is used.
            if (UseMediaPlayerElement && mpe == null)
            {
                mpe = new MediaPlayerElement();
                mpe.SetMediaPlayer(videoPlayer);
            }

            return new ApplyMediaElementsResult() { ContainerContent = mpe };
        }

        /// <summary>
        /// Unwires and closes the players, stops the timers and releases the adaptive source, the
        /// element and the surface. The players stay for callbacks still under way and a later registration.
        /// </summary>
        protected override async Task DeregisterOverride()
        {
            if (videoPlayer != null)
            {
                // Clearing both sources and setting audio to false means any timer tick still
                // under way takes its no-audio branch and stops.
                setVideoPlayerEvents(false);
                videoPlayer.SetUriSource(null);
                audioPlayer?.SetUriSource(null);
                audio = false;
                timer.Stop();
                syncEnforcerTimer.Stop();
                provider.RegisterAdaptiveMediaSource(null);
            }
            DestroyMediaPlayerBrush();
            mpe = null;
        }

        /// <summary>
        /// The add and remove lists name the same five handlers and have to be kept matching, or a
        /// handler would stay attached after deregistration.
        /// </summary>
        void setVideoPlayerEvents(bool add)
        {
            if (add)
            {
                videoPlayer.MediaOpened += videoPlayer_MediaOpened;
                videoPlayer.MediaFailed += videoPlayer_MediaFailed;
                videoPlayer.MediaEnded += videoPlayer_MediaEnded;
                videoPlayer.CurrentStateChanged += videoPlayer_CurrentStateChanged;
                videoPlayer.SeekCompleted += videoPlayer_SeekCompleted;
            }
            else
            {
                videoPlayer.MediaOpened -= videoPlayer_MediaOpened;
                videoPlayer.MediaFailed -= videoPlayer_MediaFailed;
                videoPlayer.MediaEnded -= videoPlayer_MediaEnded;
                videoPlayer.CurrentStateChanged -= videoPlayer_CurrentStateChanged;
                videoPlayer.SeekCompleted -= videoPlayer_SeekCompleted;
            }
        }

        /// <summary>
        /// The surface is disposed under surfaceLock, so GetMediaPlayerBrushOverride cannot hand it
        /// out halfway through; its next call makes a new one.
        /// </summary>
        protected override void DestroyMediaPlayerBrushOverride()
        {
            lock (surfaceLock)
            {
                if (surface != null)
                {
                    surface.Dispose();
                    surface = null;
                }
            }

            base.DestroyMediaPlayerBrushOverride();
        }

        /// <summary>
        /// A composition surface is only provided when no MediaPlayerElement is in use. It is
        /// recreated, and the old one disposed, whenever the video player instance has changed,
        /// under surfaceLock so DestroyMediaPlayerBrushOverride cannot dispose it in between.
        /// </summary>
        protected override object GetMediaPlayerBrushOverride()
        {
            lock (surfaceLock)
            {
                if (mpe == null)
                {
                    if (videoPlayer != null)
                    {
                        // Comparing surface.MediaPlayer with videoPlayer catches a surface left
                        // from an earlier player instance. The new surface is built with the
                        // current window's compositor.
                        if (surface == null || surface.MediaPlayer != videoPlayer)
                        {
                            surface?.Dispose();
                            surface = videoPlayer.GetSurface(Telvimex.Extensions.UI.GetCompositor(Window.Current));
                        }
                    }
                    if (surface != null)
                    {
                        return surface.CompositionSurface;
                    }
                }
                return null;
            }
        }

        #region Private properties
        /// <summary>
        /// Replaced by open on every call with the order it was given. tryNext and
        /// ChangeQualityOverride pass it back, so retries and quality changes keep the order chosen
        /// at the first open. It starts with the same values as defaultLoadOrder.
        /// </summary>
        TelvimexTube.VideoInfoLoaderParams[] currentLoadOrder = new TelvimexTube.VideoInfoLoaderParams[]
        {
            new TelvimexTube.VideoInfoLoaderParams(true, false),
            new TelvimexTube.VideoInfoLoaderParams(false, false),
            new TelvimexTube.VideoInfoLoaderParams(true, true)
        };

        /// <summary>
        /// Order used by OpenVideoOverride for most entries, and always used by PreloadRequested.
        /// </summary>
        readonly TelvimexTube.VideoInfoLoaderParams[] defaultLoadOrder = new TelvimexTube.VideoInfoLoaderParams[]
        {
            new TelvimexTube.VideoInfoLoaderParams(true, false),
            new TelvimexTube.VideoInfoLoaderParams(false, false),
            new TelvimexTube.VideoInfoLoaderParams(true, true)
        };

        /// <summary>
        /// Same entries as defaultLoadOrder with the first and last swapped. OpenVideoOverride
        /// picks it when the lowercased author display name contains the substring it checks for.
        /// </summary>
        readonly TelvimexTube.VideoInfoLoaderParams[] vevoLoadOrder = new TelvimexTube.VideoInfoLoaderParams[]
        {
            new TelvimexTube.VideoInfoLoaderParams(true, true),
            new TelvimexTube.VideoInfoLoaderParams(false, false),
            new TelvimexTube.VideoInfoLoaderParams(true, false)
        };
        #endregion

        #region Private Const values
        /// <summary>
        /// Audio check interval
        /// </summary>
        readonly TimeSpan AudioCheckInterval = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// Period of the coarse drift check run by audioSyncEnforcerTick.
        /// </summary>
        readonly TimeSpan AudioSynchEnforcementInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Gap in seconds under which the streams count as in step: audioTimerTick stops here, and
        /// setState realigns the audio beyond it.
        /// </summary>
        readonly double MaxAudioDistance = 0.05;
        /// <summary>
        /// open assigns AudioCategory.Media and then this value to the video player on every call.
        /// </summary>
        const MediaPlayerAudioCategory AudioCategory = MediaPlayerAudioCategory.Movie;
        const bool StartWithWatchPage = true;
        const bool StartWithDecipher = false;
        #endregion

        #region Private fields
        /// <summary>
        /// Non-null only if UseMediaPlayerElement was set at registration; deregistration clears
        /// it. While it exists, the surface path and SetSizeOverride are bypassed.
        /// </summary>
        Windows.UI.Xaml.Controls.MediaPlayerElement mpe;

        /// <summary>
        /// Keep track of the video projection so as to return data about it
        /// </summary>
        Vector3 sphericalOrientation = Vector3.Zero;

        /// <summary>
        /// Whether or not there is an audio stream loaded as well. Audio and video streams can be merged if
        /// the video codec and audio codec is supported, but otherwise need separation.
        /// </summary>
        bool audio;
        /// <summary>
        /// Task returned by OpenVideoOverride. It is completed in videoPlayer_MediaOpened, faulted
        /// by tryNext, and cancelled when a newer open replaces it.
        /// </summary>
        TaskCompletionSource<TelvimexTube.YouTubeQuality> tcs = new TaskCompletionSource<TelvimexTube.YouTubeQuality>();

        // Tcs for the next successfully opened URI
        TaskCompletionSource<TelvimexTube.YouTubeQuality> qualityTcs = new TaskCompletionSource<TelvimexTube.YouTubeQuality>();

        /// <summary>
        /// The media player for the source
        /// </summary>
        MediaPlayer videoPlayer;

        /// <summary>
        /// The media player for audio
        /// </summary>
        MediaPlayer audioPlayer;

        /// <summary>
        /// Loader for any info not immediately loaded
        /// </summary>
        TelvimexTube.VideoInfoLoader loader = new TelvimexTube.VideoInfoLoader();

        /// <summary>
        /// How many times the video has been attempted to open
        /// </summary>
        int tries = 0;

        /// <summary>
        /// The quality of video info which is attempted
        /// </summary>
        TelvimexTube.YouTubeQuality attemptedQuality = TelvimexTube.YouTubeQuality.Q360p;

        /// <summary>
        /// The entry of video info which is attempted
        /// </summary>
        TelvimexTube.YouTubeEntry attemptedEntry;

        /// <summary>
        /// The info which is attempted
        /// </summary>
        TelvimexTube.YouTubeInfo attemptedInfo;

        /// <summary>
        /// The video position to seek to after opening
        /// </summary>
        TimeSpan seekTo = TimeSpan.Zero;

        /// <summary>
        /// The current quality of the streams
        /// </summary>
        TelvimexTube.YouTubeQuality quality = TelvimexTube.YouTubeQuality.Q360p;

        /// <summary>
        /// Current video info
        /// </summary>
        TelvimexTube.YouTubeInfo currentInfo;

        /// <summary>
        /// The distance to go after before syncing
        /// </summary>
        const double VeryOutOfSyncDistance = 10;

        /// <summary>
        /// Distance at which we should check to enforce frame-by-frame audio sync.
        /// </summary>
        const double EnforceAudioDistance = 0.1;

        /// <summary>
        /// Caps the catch-up factor, so the video runs between 0.5 and 2 times the user rate while
        /// it is being resynced.
        /// </summary>
        const double MaxSyncEnforcementSpeedFactor = 2;

        /// <summary>
        /// If needed, this timer synchronizes audio and video
        /// </summary>
        System.Threading.Timer timer;

        /// <summary>
        /// Coarse one-second timer calling audioSyncEnforcerTick; it decides when the 40 ms timer
        /// is needed.
        /// </summary>
        System.Threading.Timer syncEnforcerTimer;

        /// <summary>
        /// Builds adaptive media sources and DASH manifests in open and PreloadRequested, and holds
        /// the adaptive source that open and DeregisterOverride clear.
        /// </summary>
        myTube.Playback.Helpers.DashManifestProvider provider;

        Exception lastAudioException = null;
        /// <summary>
        /// Shown by GetStatusOverride. It reads None until the audio player first fails with
        /// readable event args.
        /// </summary>
        string lastAudioExceptionString = "None";

        /// <summary>
        /// Guarded by surfaceLock in both brush methods.
        /// </summary>
        private MediaPlayerSurface surface;
        private readonly object surfaceLock = new object();
        #endregion

        private void Md_StateChanged(MediaSource sender, MediaSourceStateChangedEventArgs args)
        {
        }

        /// <summary>
        /// Returns null without reopening when Audio is asked for and background audio is
        /// unavailable, since Audio is the audio-only quality in this handler.
        /// </summary>
        protected override async Task<YouTubeQuality?> ChangeQualityOverride(YouTubeQuality quality)
        {
            // Audio-only playback is refused where background audio is not available, and null is
            // returned without touching the player.
            if (!SupportsBackgroundAudio && quality == YouTubeQuality.Audio)
            {
                return null;
            }

            // We basically rely on this override for all quality changes
            if (videoPlayer != null)
            {
                // The current position becomes seekTo, so the new quality resumes where the old
                // one was.
                seekTo = videoPlayer.Position;

                if (CurrentEntry != null)
                {
                    // A fresh task is created before open, so the await below waits for this
                    // change and not an earlier one. open catches its own errors, so awaiting it
                    // ends once a source is set, not once it has opened.
                    qualityTcs = new TaskCompletionSource<TelvimexTube.YouTubeQuality>();
                    await open(CurrentEntry, quality, currentLoadOrder, currentInfo);
                }
            }

            // With no video player or no current entry, this returns the existing qualityTcs task:
            // the quality of the last open if it completed, or a wait for whatever open is still
            // pending.
            return await qualityTcs.Task;
        }

        /// <summary>
        /// The returned task is completed with the opened quality in videoPlayer_MediaOpened or
        /// faulted in tryNext. A new source is made on every call, so an earlier caller's task is
        /// not completed by this open: if still pending, it is cancelled.
        /// </summary>
        protected override Task<TelvimexTube.YouTubeQuality> OpenVideoOverride(
            TelvimexTube.YouTubeEntry entry,
            TelvimexTube.YouTubeQuality quality,
            TimeSpan seekToOnOpen)
        {
            // AutoPlay is turned off so that videoPlayer_MediaOpened can seek and set the rate
            // before calling Play. Setting State and resetting tries here gives the new request
            // the full retry count.
            if (videoPlayer != null)
            {
                videoPlayer.AutoPlay = false;
            }
            if (audioPlayer != null)
            {
                audioPlayer.AutoPlay = false;
            }
            State = VideoHandlerState.Opening;
            tries = 0;

            var loadOrder = defaultLoadOrder;
            if (entry.AuthorDisplayName.ToLower().Contains("vevo"))
            {
                loadOrder = vevoLoadOrder;
            }

            this.seekTo = seekToOnOpen;
            tcs.TrySetCanceled();
            tcs = new TaskCompletionSource<YouTubeQuality>(); // <-- reset this regardless
            // open is not awaited. Its exceptions go to tryNext, so the returned task is the only
            // completion signal.
            open(entry, quality, loadOrder);
            return tcs.Task;
        }

        /// <summary>
        /// Try the next playback option (audio, video)
        /// </summary>
        /// <param name="ex">The exception that happened</param>
        /// <returns></returns>
        private async void tryNext(Exception ex)
        {
            // tries is reset to 0 by a successful open and by OpenVideoOverride. After
            // OpenVideoRetryCount failures (3 when unset), the pending open or quality change task
            // faults with the last exception.
            tries++;
            // Example with no setting: failures 1 and 2 reopen, and failure 3 faults the tasks and
            // closes the handler.
            Helper.Write(Tag, $"Playback exception, attempt {tries}: {ex}");
            if (tries >= (Settings.OpenVideoRetryCount ?? 3))
            {
                // tries goes back to 0 so the next request starts fresh. TrySetException has no
                // effect on a task that has already completed.
                tries = 0;
                if (tcs != null)
                {
                    tcs.TrySetException(ex);
                }
                qualityTcs?.TrySetException(ex);
                State = VideoHandlerState.Closed;

                return;
            }

            // Below 10 s, seekTo keeps what it holds: the requested start if the failed open never
            // reached MediaOpened, or zero if it had.
            if (videoPlayer.Position >= TimeSpan.FromSeconds(VeryOutOfSyncDistance))
            {
                seekTo = videoPlayer.Position;
            }

            // Just open it again
            await open(attemptedEntry, attemptedQuality, currentLoadOrder);
        }

        /// <summary>
        /// Preload an Uri
        /// </summary>
        /// <param name="videoID"></param>
        /// <returns>
        /// The task computes the preloaded object for optimization. Non-essential to be consumed for the intent of
        /// preloading.
        /// </returns>
        protected override async Task<VideoInfoPreload> PreloadRequested(string videoID)
        {
            // A video that is already downloaded is not preloaded, since open plays the saved file
            // instead.
            var transfer = TransferManager.Current;
            if (transfer != null && (await transfer.GetTransferState(videoID)) == TransferManager.State.Downloaded)
            {
                return null;
            }

            // The preload lives 15 minutes unless the factory sets ExpiresAt from the info's
            // ExpiresIn. The factory runs on the thread pool.
            return CreatePreloadInfo<YouTubeInfo>(videoID, TimeSpan.FromMinutes(15), (preload) =>
              {
                  return Task.Run(async () =>
                  {
                      var info = await loader.LoadInfoAllMethods(videoID, defaultLoadOrder);

                      if (info.ExpiresIn != null)
                      {
                          preload.ExpiresAt = DateTimeOffset.Now + info.ExpiresIn.Value;
                      }

                      info.Allow60FPS = true;

                      var allQuals = Enum.GetValues(typeof(YouTubeQuality)).Cast<YouTubeQuality>();
                      var urls = new List<VideoUrlInfo>();
                      foreach (YouTubeQuality qual in allQuals)
                      {
                          if (!info.HasQuality(qual))
                          {
                              continue;
                          }

                          // GetVideoUrlInfo can return the same entry for different quality
                          // values, and the Contains check keeps only one copy of each.
                          VideoUrlInfo u = info.GetVideoUrlInfo(qual, MediaLinkType.Adaptive);
                          if (u != null && !urls.Contains(u))
                          {
                              // MP4 video-only streams and the audio stream (quality Audio) go into the
                              // preloaded DASH manifest, so it has both picture and sound.
                              if (u.Encoding == MediaEncoding.Video0TrackMP4 || u.Encoding == MediaEncoding.Audio)
                              {
                                  urls.Add(u);
                              }
                          }
                      }

                      // The manifest is stored as a property of the info, where open looks for
                      // "PreloadedDashManifest" before it builds a source from URLs.
                      var manifest = await provider.GetManifest(info, urls.ToArray());
                      if (manifest != null)
                      {
                          info.SetProperty("PreloadedDashManifest", manifest);
                      }

                      return info;
                  });
              });
        }

        protected override VideoInfoPreload PreloadRequestedWithObject(string videoId, object preloadObject)
        {
            // An info loaded elsewhere, such as by open's PreloadVideo call, is stored with the
            // same 15-minute lifetime. Other object types go to the base.
            if (preloadObject is YouTubeInfo yti)
            {
                return CreatePreloadInfo(videoId, TimeSpan.FromMinutes(15), yti);
            }

            return base.PreloadRequestedWithObject(videoId, preloadObject);
        }

        #region Async methods

        /// <summary>
        /// Open without any locks, and loads video urls as well
        /// </summary>
        async Task open(YouTubeEntry entry, YouTubeQuality quality, VideoInfoLoaderParams[] loaderParamsOrder, YouTubeInfo preloadedInfo = null)
        {
            if (videoPlayer != null)
            {
                videoPlayer.AudioCategory = MediaPlayerAudioCategory.Media;
                videoPlayer.AudioCategory = AudioCategory;
            }

            // The order is kept so tryNext and ChangeQualityOverride reuse it.
            this.currentLoadOrder = loaderParamsOrder;
            Helper.Write(Tag, $"Opening video: Quality: {quality}");
            State = VideoHandlerState.Opening;
            Helper.Write(Tag, "Set state to opening");
            try
            {
                // The entry and quality are stored before anything can throw, so tryNext can
                // reopen the same request.
                attemptedEntry = entry;

                attemptedQuality = quality;

                var transfer = TransferManager.Current;
                Windows.Media.Core.MediaSource md = null;
                MediaPlaybackItem mpi;

                // Without a TransferManager the saved-file checks are skipped and the video is
                // always opened online.
                if (transfer != null)
                {
                    Helper.Write(Tag, "Checking saved status of video");

                    // Audio is treated as the audio-only request. It looks for a Background
                    // transfer instead of a Video transfer.
                    if (quality != YouTubeQuality.Audio)
                    {
                        // A video request clears any thumbnail left by an earlier audio-only open.
                        UpdateThumbnail((Uri)null);
                        var state = await transfer.GetTransferState(entry.ID, TransferType.Video);
                        if (state == TransferManager.State.Downloaded)
                        {
                            var info = transfer.GetTransferInfo(entry);

                            if (info != null)
                            {
                                Helper.Write(Tag, $"Video is saved, Adaptive: {info.IsAdaptive}");

                                var storageFile = await info.GetVideoStorageFile();

                                // An adaptive download keeps audio in its own file. That file goes
                                // to the audio player and is kept in step like an online stream.
                                if (info.IsAdaptive)
                                {
                                    audio = true;

                                    createAudioPlayer();

                                    var audioStorageFile = await info.GetAudioStorageFile();
                                    if (audioPlayer != null)
                                    {
                                        audioPlayer.SetFileSource(audioStorageFile);
                                    }
                                }
                                else
                                {
                                    if (audioPlayer != null)
                                    {
                                        audioPlayer.SetUriSource(null);
                                    }
                                    audio = false;
                                }

                                // Saved files have no known stream quality. attemptedInfo is
                                // cleared, so MediaOpened reports only Saved as available and
                                // reads frame rate from its fallbacks.
                                this.quality = attemptedQuality = YouTubeQuality.Saved;
                                attemptedInfo = null;
                                
                                // Returning here skips the online path; the MediaOpened or
                                // MediaFailed event carries things on from here.
                                videoPlayer.SetFileSource(storageFile);
                                return;
                            }
                            else
                            {
                                info = null;
                                // Just continue to the online version
                            }
                        }
                        else
                        {
                            Helper.Write(Tag, "Video is not downloaded");
                        }
                    }
                    else
                    {
                        // An audio-only request looks for a Background transfer, and the audio
                        // file plays through the video player itself, so no second player or sync
                        // is needed.
                        var state = await transfer.GetTransferState(entry.ID, TransferType.Background);
                        if (state == TransferManager.State.Downloaded)
                        {
                            var info = transfer.GetTransferInfo(entry);

                            if (info != null)
                            {
                                Helper.Write(Tag, $"Audio is saved, Adaptive: {info.IsAdaptive}");

                                var storageFile = await info.GetAudioStorageFile();

                                if (audioPlayer != null)
                                {
                                    audioPlayer.SetUriSource(null);
                                }
                                audio = false;
                                this.quality = attemptedQuality = YouTubeQuality.Saved;
                                attemptedInfo = null;

                                videoPlayer.SetFileSource(storageFile);

                                // The saved thumbnail is shown through a local file path Uri when
                                // one can be made, and through the file object otherwise.
                                var thumb = await transfer.GetThumbFile(entry.ID);
                                if (thumb != null)
                                {
                                    Uri pathUri = null;
                                    if (thumb.ToLocalFilePath(ref pathUri))
                                    {
                                        UpdateThumbnail(pathUri, Stretch.Uniform);
                                    }
                                    else
                                    {
                                        UpdateThumbnail(thumb, Stretch.Uniform);
                                    }
                                }
                                return;
                            }
                            else
                            {
                                info = null;
                                // Just continue to the online version
                            }
                        }
                    }
                }

                /* Continue online if the video is not saved */
                {
                    Helper.Write(Tag, "Checking for preloaded video info");
                    // A preload stored under the same ID is reused. A missing one, or one whose
                    // info has a different ID, is loaded again.
                    YouTubeInfo info = await GetPreloadedInfo<YouTubeInfo>(entry.ID);

                    if (info == null || info.ID != entry.ID)
                    {
                        Helper.Write(Tag, "Video info is not preloaded");
                        // Unless the setting is explicitly false (null counts as on), every loader
                        // method is tried in order. Otherwise one method is tried, picked by the
                        // retry count: tries 0, 1 and 2 use entries 0, 1 and 2, and tries 3 goes
                        // back to entry 0.
                        if (Settings.LoadInfoAllMethods != false)
                        {
                            info = await loader.LoadInfoAllMethods(entry.ID, loaderParamsOrder);
                        }
                        else
                        {
                            info = await loader.LoadInfo(entry.ID, loaderParamsOrder[tries % loaderParamsOrder.Length]);
                        }

                        PreloadVideo(entry.ID, info); // We might as well
                    }
                    else
                    {
                        Helper.Write(Tag, "Video info is preloaded");
                    }

                    // For spherical entries an encoding preference rule named "360" is added. It
                    // returns false for adaptive audio itags and true for everything else.
                    if (entry.Projection == VideoProjection.Spherical)
                    {
                        info.AddEncodingPreferenceRule(
                            "360",
                            (args) =>
                            {
                                if (args.Type == TelvimexTube.MediaType.Audio && TelvimexTube.ItagMap.IsAdaptive(args.Itag))
                                {
                                    return false;
                                }

                                return true;
                            });
                    }

                    this.attemptedInfo = info;
                    info.Allow60FPS = true;

                    // When the info lacks the audio-only quality, an Audio request becomes a
                    // normal 360p video open.
                    if (quality == YouTubeQuality.Audio && !info.HasQuality(YouTubeQuality.Audio))
                    {
                        Helper.Write(Tag, "Info does not have audio quality, setting to 360p");
                        quality = YouTubeQuality.Q360p;
                    }

                    /*
                     * The object quality is the quality that is *actually* used in the up-to-date
                     * object. Upon changing, we must decide whether we want to change that quality
                     * given what the info ACTUALLY HAS. If not, downgrade the quality.
                     */
                    this.quality = info.HighestQuality(quality);

                    // The downgraded quality, which the info has.
                    VideoUrlInfo video = info.GetVideoUrlInfo(this.quality);

                    // The throw lands in the catch at the end of open and counts as one failed
                    // attempt in tryNext.
                    if (video == null)
                    {
                        throw new NullReferenceException($"The {quality} link for the video could not be found");
                    }

                    // Verifying sparams
                    if (video.Url.ContainsKey("sparams"))
                    {
                        // sparams and axtags are only checked and logged; the open goes ahead
                        // either way.
                        Helper.Write(Tag, "Verifying sparams");
                        var sps = TelvimexTube.YouTube.Split(video.Url["sparams"], ",");
                        bool verified = true;
                        foreach (string s in sps)
                        {
                            if (!video.Url.ContainsKey(s))
                            {
                                Helper.Write(Tag, $"Video URL is missing key {s}");
                                verified = false;
                            }
                        }
                        if (!verified)
                        {
                            Helper.Write(Tag, "Video url is unverified. Some parameters missing.");
                        }
                        else
                        {
                            Helper.Write(Tag, "Video url is verified");
                        }
                    }
                    else
                    {
                        Helper.Write(Tag, "Video does not contain sparams");
                    }

                    if (video.Url.ContainsKey("axtags"))
                    {
                        Helper.Write(Tag, "Contains axtags");
                    }
                    else
                    {
                        Helper.Write(Tag, "Does not contain axtags");
                    }

                    Helper.Write(Tag, "Set video player URI");
                    md = null;
                    bool requiresAudio = false;
                    // When the stream has no sound, open first tries one adaptive source that
                    // carries both video and audio. Only if that fails does it fall back to a
                    // second audio player.
                    if (info.QualityNeedsAudio(video))
                    {
                        Helper.Write(Tag, "Video requires audio stream. Will attempt to create dash manifest.");
                        requiresAudio = true;
                        // The adaptive path needs the setting not to be explicitly false, an MP4
                        // video-only stream and an index range longer than 1. A preloaded adaptive
                        // source comes first, then a preloaded DASH manifest, then a source built
                        // from the video and audio URL infos.
                        try
                        {
                            // slows startup but prevents need for post-load adjustments
                            if (Settings.UseAdaptiveMediaSource != false
                                && video.Encoding == MediaEncoding.Video0TrackMP4
                                && video.IndexRange != null && video.IndexRange.Value.Length > 1)
                            {
                                // We can slam back the index range into the sidx box
                                // This is much faster than having to create a dash manifest and parse urls
                                AdaptiveMediaSource ams = info.GetProperty<AdaptiveMediaSource>("PreloadedAdaptiveMediaSource", null);
                                if (ams == null) // Attempt to create; only if it does not exist already, e.g. was it preloaded
                                {
                                    Helper.Write(Tag, "Creating adaptive media source");

                                    var dash = info.GetProperty<Telvimex.Media.Adaptive.DashManifest>("PreloadedDashManifest", null);
                                    if (dash != null)
                                    {
                                        Helper.Write(Tag, "Dash manifest preloaded");
                                        ams = await provider.GetAdaptiveMediaSource(dash, true);
                                    }
                                    else
                                    {
                                        ams = await provider.GetAdaptiveMediaSource(info, new VideoUrlInfo[] { video, info.GetVideoUrlInfo(quality, MediaLinkType.Audio) });
                                    }
                                }
                                else
                                {
                                    Helper.Write(Tag, "Adaptive media soruce was preloaded");
                                }

                                // Minimum, maximum and initial bitrate all take the chosen
                                // stream's bitrate, so the adaptive source stays on the quality
                                // that was picked.
                                if (ams != null && video.Bitrate > 0)
                                {
                                    ams.DesiredMinBitrate = ams.DesiredMaxBitrate = ams.InitialBitrate = video.Bitrate;
                                }

                                // An adaptive source already includes audio, so no separate audio
                                // player is needed.
                                if (ams != null)
                                {
                                    requiresAudio = false; // Since we created MP4

                                    Helper.Write(Tag, "Adaptive media source created.");
                                    md = MediaSource.CreateFromAdaptiveMediaSource(ams);
                                }
                                else
                                {
                                    Helper.Write(Tag, "Adaptive media source not created. Null result returned.");
                                }
                            }
                            else
                            {
                                Helper.Write(Tag, "Did not create adaptive media source as the media either isn't MP4, the index range is too small/nonexistent, or adaptive playback is disabled");
                            }
                        }
                        catch
                        {
                            // After any failure the provider's adaptive source is cleared and the
                            // separate audio player path is used.
                            Helper.Write(Tag, "Failed to create adaptive media source");
                            requiresAudio = true;
                            provider.RegisterAdaptiveMediaSource(null);
                        }
                    }
                    else
                    {
                        // Streams with their own sound need no adaptive source, so any earlier one
                        // is dropped.
                        provider.RegisterAdaptiveMediaSource(null);
                    }

                    // With no adaptive source, the video URL is played directly.
                    if (md == null)
                    {
                        Helper.Write(Tag, "No media source has been created. Creating fallback media source from Uri.");
                        md = MediaSource.CreateFromUri(video.Url.ToUri(UriKind.Absolute));
                    }

                    // Display properties set on the item are what the system's media controls
                    // show: the title, the author as artist and album artist, and the high-quality
                    // thumbnail.
                    mpi = new MediaPlaybackItem(md);

                    var props = mpi.GetDisplayProperties();
                    props.Type = MediaPlaybackType.Music; // Music makes the most sense, as long as we can keep providing updated metadata (is the plan)
                    props.MusicProperties.AlbumArtist = entry.AuthorDisplayName;
                    props.MusicProperties.Artist = entry.AuthorDisplayName;
                    props.MusicProperties.Title = entry.Title;
                    Uri thumbnailUri = entry.Thumbnails[ThumbnailQuality.High];
                    if (thumbnailUri != null)
                    {
                        props.Thumbnail = Windows.Storage.Streams.RandomAccessStreamReference.CreateFromUri(thumbnailUri);
                    }

                    mpi.ApplyDisplayProperties(props);

                    // Access AFTER applying properties
                    props = mpi.GetDisplayProperties();

                    // Setting Source starts the open; videoPlayer_MediaOpened or
                    // videoPlayer_MediaFailed carries on from there.
                    videoPlayer.Source = mpi;

                    if (requiresAudio)
                    {
                        audio = true;
                        Helper.Write(Tag, "Set audio player URI");
                        // The audio link uses the local quality, which may have been turned into
                        // 360p above. The audio player's AutoPlay is off, so it waits for
                        // videoPlayer_MediaOpened.
                        var linkConstructor = info.GetLink(quality, MediaLinkType.Audio);
                        createAudioPlayer();
                        audioPlayer.Source = MediaSource.CreateFromUri(
                            linkConstructor.ToUri(UriKind.Absolute));
                    }
                    else
                    {
                        Helper.Write(Tag, "Not setting audio player URI");
                        audio = false;
                        if (audioPlayer != null)
                        {
                            audioPlayer.SetUriSource(null);
                        }
                    }

                    // The local quality is read here, so an Audio request that was turned into
                    // 360p clears the thumbnail. A true audio-only open shows the Max thumbnail,
                    // filled.
                    var ignoreTask = Dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
                    {
                        if (quality == YouTubeQuality.Audio)
                        {
                            var thumbnail = entry.Thumbnails[ThumbnailQuality.Max];
                            UpdateThumbnail(thumbnail, Stretch.UniformToFill);
                        }
                        else
                        {
                            UpdateThumbnail((Uri)null);
                        }
                    });

                    info = null;
                    video = null;
                    md = null;
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, including a missing link, counts as one attempt in
                // tryNext. tryNext is async void and is not awaited.
                tryNext(ex);
            }
        }
        #endregion

        #region Transport methods
        /// <summary>
        /// Both players start together. Any drift between them is handled by the audio player's
        /// state change and the sync timers.
        /// </summary>
        protected async override Task PlayOverride()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Play();
            }
            if (audioPlayer != null)
            {
                audioPlayer.Play();
            }
        }

        /// <summary>
        /// Pausing both players fires the audio player's state change, which stops the fast timer.
        /// </summary>
        protected override async Task PauseOverride()
        {
            if (videoPlayer != null)
            {
                videoPlayer.Pause();
            }
            if (audioPlayer != null)
            {
                audioPlayer.Pause();
            }
        }

        /// <summary>
        /// Each source is cleared in its own try, so a failure on one player still lets the other
        /// be cleared.
        /// </summary>
        protected override async Task StopOverride()
        {
            Helper.Write(Tag, "Stopping media by setting its Uri null");
            try
            {
                if (videoPlayer != null)
                {
                    videoPlayer.SetUriSource(null);
                }
            }
            catch { }
            try
            {
                if (audioPlayer != null)
                {
                    audioPlayer.SetUriSource(null);
                }
            }
            catch { }
            audio = false;


            // Cancel the timer
            timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            // Stop reports Ended directly, not through the video state events.
            State = VideoHandlerState.Ended;
        }

        /// <summary>
        /// Each unit of frameOffset steps the video one frame, and the loop counts frameOffset down
        /// to zero, so the base always gets 0. Example: -3 gives three backward steps. The audio
        /// player is not stepped.
        /// </summary>
        public override async Task NextFrame(int frameOffset)
        {
            if (frameOffset > 0)
            {
                while (frameOffset > 0)
                {
                    frameOffset--;
                    videoPlayer?.StepForwardOneFrame();
                }
            }
            else if (frameOffset < 0)
            {
                while (frameOffset < 0)
                {
                    frameOffset++;
                    videoPlayer?.StepBackwardOneFrame();
                }
            }
            await base.NextFrame(frameOffset);
        }

        protected override async Task DeregisterCastingDeviceOverride(VideoCastingDevice device)
        {
        }

        #endregion

        #region Private fields
        /// <summary>
        /// Remembers the last size applied so the surface is not resized again to the same value.
        /// </summary>
        Size lastSetSize = new Size(0, 0);
        #endregion

        /// <summary>
        /// Sizing applies only to the drawn surface, not to a MediaPlayerElement. A zero width or
        /// height is refused before anything is stored.
        /// </summary>
        protected override void SetSizeOverride(Size size)
        {
            if (videoPlayer != null && mpe == null)
            {
                Helper.Write(Tag, $"Requesting canvas be set to size {size}");

                if (size.Width == 0 || size.Height == 0)
                {
                    Helper.Write(Tag, $"The requested size {size} is not supported. Returning.");
                    return;
                }

                if (this.videoPlayer.PlaybackSession != null)
                {
                    // Whatever the two aspect branches compute, the final assignments set the size
                    // to the video's natural size. A 1920×1080 canvas with a 1280×720 video gives
                    // a 1280×720 surface. Before a video is open the natural size is 0×0, and
                    // nothing is set.
                    var width = videoPlayer.PlaybackSession.NaturalVideoWidth;
                    var height = videoPlayer.PlaybackSession.NaturalVideoHeight;
                    double aspectRatio = (double)width / height;
                    double canvasAspectRatio = size.Width / size.Height;

                    if (canvasAspectRatio >= aspectRatio)
                    {
                        // Width is equal
                        var mult = width / size.Width;
                        // proportional height to width 
                        size.Width = width;
                        size.Height *= mult;
                    }

                    if (canvasAspectRatio <= aspectRatio)
                    {
                        // Height is equal
                        var mult = height / size.Height;
                        size.Height = height;
                        size.Width *= mult;
                    }

                    size.Width = width;
                    size.Height = height;
                }
                // lastSetSize is updated even when the size is not applied, so a 0×0 result is not
                // retried until the size changes.
                if (size != lastSetSize)
                {
                    Helper.Write(Tag, $"Setting canvas size to {size}");
                    if (size.Width > 0 && size.Height > 0)
                    {
                        videoPlayer.SetSurfaceSize(size);
                        Helper.Write(Tag, $"Canvas size set to {size}");
                    }
                    else
                    {
                        Helper.Write(Tag, $"Not setting canvas size as either the width or height is less than zero");
                    }
                }

                lastSetSize = size;
            }
        }

        /// <summary>
        /// Both players get the same volume. videoPlayer_SeekCompleted and videoPlayer_MediaOpened
        /// also copy it to the audio player.
        /// </summary>
        protected override void VolumeChanged(double volume)
        {
            if (videoPlayer != null)
            {
                videoPlayer.Volume = volume;
            }

            if (audioPlayer != null)
            {
                audioPlayer.Volume = volume;
            }
        }

        /// <summary>
        /// The orientation is updated in place through ref. Any exception, including one from a
        /// video player that does not exist yet, is ignored, and the base is still called.
        /// </summary>
        protected override void UpdateSphericalOrientationWithManipulationOverride(float manipulationX, float manipulationY, Size elementSize)
        {
            try
            {
                videoPlayer.UpdateSphericalViewWithManipulation(
                        ref sphericalOrientation,
                        new Vector2(manipulationX, manipulationY),
                        elementSize);
            }
            catch
            {
            }

            base.UpdateSphericalOrientationWithManipulationOverride(manipulationX, manipulationY, elementSize);
        }

        /// <summary>
        /// Same pattern as the manipulation update, with gyrometer readings.
        /// </summary>
        protected override void UpdateSphericalOrientationFromGyroscopeOverride(float readingX, float readingY, float readingZ)
        {
            try
            {
                videoPlayer.UpdateSphericalViewWithGyrometer(
                        ref sphericalOrientation,
                        new Vector3(readingX, readingY, readingZ));
            }
            catch
            {
            }

            base.UpdateSphericalOrientationFromGyroscopeOverride(readingX, readingY, readingZ);
        }

        /// <summary>
        /// Sets only the axes that are given and keeps the rest. From (10,0,0), a reset with X=5
        /// gives (5,0,0).
        /// </summary>
        protected override void ResetSphericalOrientationOverride(float? rotationX, float? rotationY, float? rotationZ)
        {
            if (rotationX != null)
            {
                sphericalOrientation.X = rotationX.Value;
            }

            if (rotationY != null)
            {
                sphericalOrientation.Y = rotationY.Value;
            }

            if (rotationZ != null)
            {
                sphericalOrientation.Z = rotationZ.Value;
            }

            try
            {
                videoPlayer.SetSphericalViewWithYawPitchRoll(ref sphericalOrientation);
            }
            catch
            {

            }

            base.ResetSphericalOrientationOverride(rotationX, rotationY, rotationZ);
        }

        /// <summary>
        /// Adds the given values to the current angles instead of replacing them. From (10,0,0), an
        /// update with X=5 gives (15,0,0).
        /// </summary>
        protected override void UpdateSphericalOrientationOverride(float? rotationX, float? rotationY, float? rotationZ)
        {
            if (rotationX != null)
            {
                sphericalOrientation.X += rotationX.Value;
            }

            if (rotationY != null)
            {
                sphericalOrientation.Y += rotationY.Value;
            }

            if (rotationZ != null)
            {
                sphericalOrientation.Z += rotationZ.Value;
            }

            try
            {
                videoPlayer.SetSphericalViewWithYawPitchRoll(
                        ref sphericalOrientation);
            }
            catch
            {
            }

            base.UpdateSphericalOrientationOverride(rotationX, rotationY, rotationZ);
        }

        /// <summary>
        /// Captions come from the opened info when it has at least one; otherwise the base loads
        /// them.
        /// </summary>
        protected override async Task<TelvimexTube.ICaptionsDeclaration[]> LoadCaptionsOverride()
        {
            // Standard caption loading; this should be abstracted away to the base class
            if (currentInfo != null && currentInfo.Captions != null && currentInfo.Captions.Length > 0)
            {
                return currentInfo.Captions;
            }

            return await base.LoadCaptionsOverride();
        }

        #region Helpers
        /// <summary>
        /// Positions and offset are listed only while a separate audio stream is in use. The offset
        /// is audio minus video in seconds, rounded to 0.001, so audio 0.12 s ahead shows as 0.12.
        /// </summary>
        protected override void GetStatusOverride(System.Text.StringBuilder builder)
        {
            if (audio && audioPlayer != null)
            {
                builder.AppendLine("Video player position: " + (videoPlayer != null ? videoPlayer.Position.ToString() : "None"));
                builder.AppendLine("Audio player position: " + (audioPlayer != null ? audioPlayer.Position.ToString() : "None"));
                builder.AppendLine("Audio-video sync offset: " + (audio && audioPlayer != null && videoPlayer != null ?
                    $"{Telvimex.MyMath.Round((audioPlayer.Position - videoPlayer.Position).TotalSeconds, 0.001)} seconds" : "No synching"));
            }
            builder.Append($"Audio player state: {(audioPlayer != null ? audioPlayer.CurrentState.ToString() : "None")}\r\n" +
                $"Video player state: {(videoPlayer != null ? videoPlayer.CurrentState.ToString() : "None")}\r\n" +
                $"Framrerate: {Framerate}\r\n" +
                $"Last audio exception (from MediaPlayer.MediaFailed): {(lastAudioExceptionString == null ? "None" : lastAudioExceptionString)}\r\n");
        }
        #endregion
    }
}
