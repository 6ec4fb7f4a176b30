/*
 * Hosts one IVideoHandler at a time inside a media handler, forwarding transport calls (play,
 * pause, stop, next, previous, seek, volume, rate, frame step) to it and turning its events back
 * into base-class state, reports and menu updates. createContent builds a grid holding a container
 * for the handler's XAML content, a thumbnail image drawn above it, and a composition sprite that
 * paints the handler's player surface. SetCurrentVideoHandler swaps handlers: it unhooks and
 * deregisters the old one, then hooks the new one and wires its output into that tree. A quality
 * menu built once in RegisterOverride offers YouTubeQuality choices, and handler events change
 * which items are visible and which is selected. Most handler events that touch XAML go through
 * RunOnUIThread first.
 */
using TelvimexTube;
using myTubeAppCore;
using Telvimex;
using Telvimex.Extensions;
using Telvimex.Helpers;
using Telvimex.Media.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using Windows.UI.Composition;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Hosting;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using System.Xml.Linq;
using System.IO;
using System.Runtime.CompilerServices;

namespace myTube.Playback.Handlers
{
    public partial class myTubeHandlerContainer : MediaHandlerBase
    {
        /// <summary>
        /// Nullable so that null leaves each handler's own setting alone; a value is pushed onto a
        /// new handler only in SetCurrentVideoHandler.
        /// </summary>
        public bool? StopOnMediaEnded { get; set; }
        /// <summary>
        /// Read only when the quality menu is first built in RegisterOverride, so changing it
        /// afterwards neither adds nor removes the audio item.
        /// </summary>
        public bool CreateAudioQualityOption { get; set; } = true;
        /// <summary>
        /// Every override below forwards to this handler and falls back to a completed task, zero
        /// or no action when it is null.
        /// </summary>
        private IVideoHandler currentHandler;
        public IVideoHandler CurrentVideoHandler => currentHandler;

        /// <summary>
        /// Built once and kept across registrations; it stays null until RegisterOverride runs,
        /// which is why the quality helpers check it.
        /// </summary>
        private MediaHandlerMenu qualityMenu;

        private BitmapImage bitmap;
        private Windows.UI.Xaml.Controls.Image thumbnail;

        private Grid content;
        private Grid contentContainer;
        /// <summary>
        /// Attached as the child visual of contentContainer; its brush is the handler's player
        /// surface when the handler offers one, otherwise it is hidden.
        /// </summary>
        private SpriteVisual mediaPlayerSprite;

        private Compositor compositor;
        private Visual contentVisual;

        /// <summary>
        /// With no handler, reads give zero and writes are dropped.
        /// </summary>
        protected override TimeSpan PositionOverride
        {
            get => currentHandler != null ? currentHandler.Position : TimeSpan.Zero;
            set
            {
                if (currentHandler != null)
                {
                    currentHandler.Position = value;
                }
            }
        }
        protected override TimeSpan DurationOverride => currentHandler != null ? currentHandler.Duration : TimeSpan.Zero;

        public myTubeHandlerContainer()
        {
        }
        /// <summary>
        /// Guarded by content being null, so both RegisterOverride and SetCurrentVideoHandler can
        /// call it and only the first call builds the tree.
        /// </summary>
        private void createContent()
        {
            if (content == null)
            {
                // With hit testing off, the grid and its children take no pointer input.
                content = new Grid()
                {
                    IsHitTestVisible = false
                };

                contentContainer = new Grid();

                bitmap = new BitmapImage();
                bitmap.ImageOpened += Bitmap_ImageOpened;
                bitmap.ImageFailed += Bitmap_ImageFailed;

                this.thumbnail = new Windows.UI.Xaml.Controls.Image()
                {
                    Source = bitmap,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                // In a Grid, later children draw on top, so the thumbnail covers the video
                // container while its opacity is 1.
                content.Children.Add(new UIElement[] { contentContainer, thumbnail });
                content.SizeChanged += Content_SizeChanged;

                // The compositor comes from the grid's own visual, so the sprite and the surface
                // brushes made later share that compositor.
                contentVisual = ElementCompositionPreview.GetElementVisual(content);
                compositor = contentVisual.Compositor;

                mediaPlayerSprite = compositor.CreateSpriteVisual();
                ElementCompositionPreview.SetElementChildVisual(contentContainer, mediaPlayerSprite);

                base.Content = content;
                // These implicit opacity animations make the opacity swaps in
                // VideoHandler_ThumbnailChanged fade instead of jumping.
                Telvimex.Extensions.UI.ApplyImplicitAnimation("Opacity", GlobalAnimations.Current.ImplicitOpacityAnimation, new UIElement[] { contentContainer, thumbnail });
                mediaPlayerSprite.ApplyImplicitAnimation("Opacity", GlobalAnimations.Current.ImplicitOpacityAnimation);
            }
        }

        private void Bitmap_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void Bitmap_ImageOpened(object sender, RoutedEventArgs e)
        {
        }

        private void Content_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            sizeChanged(e.NewSize.Width, e.NewSize.Height);
        }
        /// <summary>
        /// The sprite is sized in view pixels and the handler in raw pixels: for example, 640 by
        /// 360 at a RawPixelsPerViewPixel of 1.5 gives the handler 960 by 540. Any exception from
        /// SetSize is swallowed.
        /// </summary>
        private void sizeChanged(double width, double height)
        {
            if (mediaPlayerSprite != null)
            {
                mediaPlayerSprite.Size = new Vector2((float)width, (float)height);
            }

            // Read on each call, so the current display scale is used.
            var displayInformation = DisplayInformation.GetForCurrentView();
            if (CurrentVideoHandler != null)
            {
                try
                {
                    CurrentVideoHandler.SetSize(new Size(width * displayInformation.RawPixelsPerViewPixel, height * displayInformation.RawPixelsPerViewPixel));
                }
                catch { } // Cheap hack
            }
        }

        /// <summary>
        /// Content is torn down first, then the handler's deregistration is awaited; with no
        /// handler a completed task is awaited.
        /// </summary>
        protected override async Task DeregisterOverride()
        {
            destroyContent();
            await (currentHandler != null ? currentHandler.Deregister() : Task.CompletedTask);
        }
        protected override Task NextOverride()
        {
            return currentHandler != null ? currentHandler.Next() : Task.CompletedTask;
        }

        protected override Task PauseOverride()
        {
            return currentHandler != null ? currentHandler.Pause() : Task.CompletedTask;
        }

        protected override Task PlayOverride()
        {
            return currentHandler != null ? currentHandler.Play() : Task.CompletedTask;
        }

        protected override Task PreviousOverride()
        {
            return currentHandler != null ? currentHandler.Prev() : Task.CompletedTask;
        }

        /// <summary>
        /// Calls createContent, then has any existing handler re-apply its media elements. The
        /// returned task is not awaited, and its result is not used here.
        /// </summary>
        protected override Task RegisterOverride()
        {
            createContent();

            currentHandler?.ApplyMediaElements(new VideoHandlerRegistration() { Dispatcher = Dispatcher });

            // Runs once, so repeated registrations do not duplicate items. The items go in a fixed
            // order (Auto, Saved, then resolutions from low to high), and each Tag carries the
            // YouTubeQuality that the click, visibility and selection code read.
            if (qualityMenu == null)
            {
                qualityMenu = new MediaHandlerMenu();
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "Auto",
                    Tag = YouTubeQuality.Auto
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "Saved",
                    Tag = YouTubeQuality.Saved
                });

                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "240p",
                    Tag = YouTubeQuality.Q240p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "360p",
                    Tag = YouTubeQuality.Q360p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "480p",
                    Tag = YouTubeQuality.Q480p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "720p",
                    Tag = YouTubeQuality.Q720p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "720p60",
                    Tag = YouTubeQuality.Q720p60fps
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "720p60 HDR",
                    Tag = YouTubeQuality.Q720p60fpsHdr
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1080p",
                    Tag = YouTubeQuality.Q1080p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1080p60",
                    Tag = YouTubeQuality.Q1080p60fps
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1080p60 HDR",
                    Tag = YouTubeQuality.Q1080p60fpsHdr
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1440p",
                    Tag = YouTubeQuality.Q1440p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1440p60",
                    Tag = YouTubeQuality.Q1440p60fps
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "1440p60 HDR",
                    Tag = YouTubeQuality.Q1440p60fpsHdr
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "2160p",
                    Tag = YouTubeQuality.Q2160p
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "2160p60",
                    Tag = YouTubeQuality.Q2160p60fps
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "2160p60 HDR",
                    Tag = YouTubeQuality.Q2160p60fpsHdr
                });
                qualityMenu.Items.Add(new MediaHandlerMenuItem()
                {
                    Text = "4320p",
                    Tag = YouTubeQuality.Q4320p
                });

                // Added last, so when present the audio item follows 4320p.
                if (CreateAudioQualityOption)
                {
                    qualityMenu.Items.Add(new MediaHandlerMenuItem()
                    {
                        Text = "♬",
                        Tag = YouTubeQuality.Audio,
                        IsSmallIcon = true
                    });
                }

                // Subscribed only here, inside the once-only block, so each click is handled once.
                qualityMenu.ItemClicked += QualityMenu_ItemClicked;
                this.Menus.Add(qualityMenu);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clicks are ignored unless a handler exists and reports MediaRunning. The deferral keeps
        /// the click open until ChangeQuality finishes, and Handled is set only when the change
        /// succeeds.
        /// </summary>
        private async void QualityMenu_ItemClicked(MediaHandlerMenuItem sender, MediaHandlerMenuItemClickedArgs args)
        {
            if (currentHandler != null && currentHandler.MediaRunning)
            {
                var deferral = args.GetDeferral();
                try
                {
                    // The selection moves to the clicked item before the await, so the menu shows
                    // the choice while the change runs; the catch moves it back.
                    setCurrentQualityButton((YouTubeQuality)sender.Tag);

                    await currentHandler.ChangeQuality((YouTubeQuality)sender.Tag, true);
                    args.Handled = true;
                }
                catch (Exception)
                {
                    // A failed change puts the selection back on the quality that played.
                    if (currentHandler != null)
                    {
                        setCurrentQualityButton(currentHandler.CurrentQuality);
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            }
        }

        /// <summary>
        /// Swaps the hosted player. Passing the handler already hosted does nothing. Passing null
        /// deregisters the old handler and leaves none.
        /// </summary>
        public async Task SetCurrentVideoHandler(IVideoHandler videoHandler)
        {
            // Reference comparison, so passing the current handler again skips every step below.
            if (videoHandler != currentHandler)
            {
                // Makes sure contentContainer, compositor and mediaPlayerSprite exist before they
                // are used below.
                createContent();
                // The events are unhooked before Deregister, so anything the old handler raises
                // while deregistering no longer reaches this container.
                if (currentHandler != null)
                {
                    currentHandler.MediaFailed -= VideoHandler_MediaFailed;
                    currentHandler.MediaOpened -= VideoHandler_MediaOpened;
                    currentHandler.MediaEnded -= VideoHandler_MediaEnded;
                    currentHandler.QualityChanged -= VideoHandler_QualityChanged;
                    currentHandler.StateChanged -= VideoHandler_StateChanged;
                    currentHandler.AvailableQualitiesChanged -= VideoHandler_AvailableQualitiesChanged;
                    currentHandler.PlaylistButtonsSet -= VideoHandler_PlaylistButtonsSet;
                    currentHandler.ThumbnailChanged -= VideoHandler_ThumbnailChanged;
                    await currentHandler.Deregister();
                    // Still the old handler here, because currentHandler is cleared only on the
                    // next line.
                    CurrentVideoHandler.ClearExpiredPreloadedVideos();
                    currentHandler = null;
                }

                if (videoHandler != null)
                {
                    // Assigned before the other steps, because SetSupportedPlaybackRates, setState
                    // and sizeChanged read currentHandler or CurrentVideoHandler rather than the
                    // parameter.
                    currentHandler = videoHandler;
                    videoHandler.MediaFailed += VideoHandler_MediaFailed;
                    videoHandler.MediaOpened += VideoHandler_MediaOpened;
                    videoHandler.MediaEnded += VideoHandler_MediaEnded;
                    videoHandler.QualityChanged += VideoHandler_QualityChanged;
                    videoHandler.StateChanged += VideoHandler_StateChanged;
                    videoHandler.AvailableQualitiesChanged += VideoHandler_AvailableQualitiesChanged;
                    videoHandler.PlaylistButtonsSet += VideoHandler_PlaylistButtonsSet;
                    videoHandler.ThumbnailChanged += VideoHandler_ThumbnailChanged;
                    SetSupportedPlaybackRates();
                    SupportsPlaybackRateControl = videoHandler.SupportsVariablePlaybackRate;

                    // Only a set value overrides the handler; null keeps the handler's own
                    // behaviour.
                    if (StopOnMediaEnded.HasValue)
                    {
                        videoHandler.StopOnMediaEnded = StopOnMediaEnded.Value;
                    }

                    // Awaited before the old XAML content is cleared, so the container is emptied
                    // and refilled together once the registration returns.
                    var mediaResult = await videoHandler.ApplyMediaElements(new VideoHandlerRegistration() { Dispatcher = Dispatcher });

                    contentContainer.Children.Clear();

                    if (mediaResult.ContainerContent != null)
                    {
                        contentContainer.Children.Add(mediaResult.ContainerContent);
                    }

                    // A composition surface is painted Uniform, which letterboxes it;
                    // UpdateAspectRatio can later switch it to UniformToFill. With no surface the
                    // sprite is hidden and only the XAML content shows.
                    if (CurrentVideoHandler.GetMediaPlayerBrush() is ICompositionSurface surface)
                    {
                        var brush = compositor.CreateSurfaceBrush(surface);
                        brush.Stretch = CompositionStretch.Uniform;
                        mediaPlayerSprite.Brush = brush;
                        mediaPlayerSprite.IsVisible = true;
                    }
                    else
                    {
                        mediaPlayerSprite.IsVisible = false;
                    }

                    // Pushes the current size at once, so the new handler does not wait for the
                    // next SizeChanged.
                    sizeChanged(content.ActualWidth, content.ActualHeight);
                    // State, quality visibility, selection and playlist controls are copied from
                    // the handler's current values, because they may have been set before this
                    // container subscribed to its change events.
                    setState();
                    setAvailableQualityButtons(videoHandler.AvailableQualities);
                    setCurrentQualityButton(videoHandler.CurrentQuality);
                    PlaylistControlsEnabled = GetArePlaylistControlsEnabled(videoHandler.PlaylistButtons);
                    SupportsVolumeControl = videoHandler.SupportsVolume;
                    SupportsFrameByFrame = videoHandler.SupportsFrameByFrameControl;
                    // The container's Volume is copied to the handler only when the handler
                    // supports volume.
                    if (videoHandler.SupportsVolume)
                    {
                        videoHandler.Volume = Volume;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the rates into a new double array. When the handler reports null, the base keeps
        /// the rates it had before.
        /// </summary>
        private void SetSupportedPlaybackRates()
        {
            if (CurrentVideoHandler != null && CurrentVideoHandler.SupportedPlaybackRates != null)
            {
                var pbr = new double[CurrentVideoHandler.SupportedPlaybackRates.Length];
                for (int i = 0; i < pbr.Length; i++)
                {
                    pbr[i] = CurrentVideoHandler.SupportedPlaybackRates[i];
                }
                SupportedPlaybackRates = pbr;
            }
        }

        /// <summary>
        /// Virtual. By default the controls are enabled only when NextButton is set; a null
        /// argument gives false.
        /// </summary>
        protected virtual bool GetArePlaylistControlsEnabled(PlaylistButtonsEventArgs playlistButtons)
        {
            return playlistButtons != null && playlistButtons.NextButton;
        }

        /// <summary>
        /// The sources are checked in order: file, then stream, then URI, and the first non-null
        /// one wins. A shown thumbnail gets opacity 1 and hides the video by setting the container
        /// and sprite to 0; with no source the two are reversed.
        /// </summary>
        private async void VideoHandler_ThumbnailChanged(IVideoHandler sender, MediaThumbnailChanged args)
        {
            await RunOnUIThread(async () =>
            {
                if (args.File != null)
                {
                    // The using disposes the file stream once SetSourceAsync finishes.
                    using (var stream = await args.File.OpenReadAsync())
                    {
                        await bitmap.SetSourceAsync(stream);
                        thumbnail.Opacity = 1;
                        contentContainer.Opacity = mediaPlayerSprite.Opacity = 0f;
                    }
                }
                else if (args.Stream != null)
                {
                    try
                    {
                        // Rewound to 0 so the bitmap reads the whole image even if the stream was
                        // read before.
                        args.Stream.Seek(0);
                        await bitmap.SetSourceAsync(args.Stream);
                        thumbnail.Opacity = 1;
                        contentContainer.Opacity = mediaPlayerSprite.Opacity = 0f;
                    }
                    catch { }
                    finally
                    {
                        // Disposed in finally whether or not loading worked, so after this event
                        // the container, not the sender, has disposed of the stream.
                        args.Stream.Dispose();
                    }
                }
                else if (args.Uri != null)
                {
                    try
                    {
                        // A failure here is swallowed and leaves the earlier opacities as they
                        // were.
                        bitmap.UriSource = args.Uri;
                        thumbnail.Opacity = 1;
                        contentContainer.Opacity = mediaPlayerSprite.Opacity = 0f;
                    }
                    catch { }
                }
                else
                {
                    thumbnail.Opacity = 0;
                    contentContainer.Opacity = mediaPlayerSprite.Opacity = 1f;
                }
                // Set in every branch, including the one with no thumbnail.
                thumbnail.Stretch = args.StretchMode;
            });
        }

        private void VideoHandler_PlaylistButtonsSet(IVideoHandler sender, PlaylistButtonsEventArgs args)
        {
            // Not marshalled to the UI thread, unlike the quality and thumbnail events.
            PlaylistControlsEnabled = GetArePlaylistControlsEnabled(args);
        }

        private void VideoHandler_MediaFailed(IVideoHandler sender, MediaFailedEventArgs args)
        {
            // Passes the handler's exception on to the base class.
            ReportMediaFailed(args.Exception);
        }

        private void VideoHandler_AvailableQualitiesChanged(IVideoHandler sender, AvailableQualitiesChangedEventArgs args)
        {
            // Not awaited; the visibility update is queued and the handler returns.
            RunOnUIThread(() =>
            {
                setAvailableQualityButtons(args.AvailableQualities);
            });
        }

        private void VideoHandler_StateChanged(IVideoHandler sender, VideoHandlerState args)
        {
            // The args value is ignored; setState reads currentHandler.State again on the UI
            // thread, so the latest state is applied.
            setState();
        }
        /// <summary>
        /// Maps each VideoHandlerState to the MediaHandlerState of the same name; any other value,
        /// or no handler, leaves CurrentState unchanged.
        /// </summary>
        private async void setState()
        {
            await RunOnUIThread(() =>
            {
                if (currentHandler != null)
                {
                    switch (currentHandler.State)
                    {
                        case VideoHandlerState.Closed:
                            CurrentState = MediaHandlerState.Closed;
                            break;
                        case VideoHandlerState.Opening:
                            CurrentState = MediaHandlerState.Opening;
                            break;
                        case VideoHandlerState.Loading:
                            CurrentState = MediaHandlerState.Loading;
                            break;
                        case VideoHandlerState.Playing:
                            CurrentState = MediaHandlerState.Playing;
                            break;
                        case VideoHandlerState.Paused:
                            CurrentState = MediaHandlerState.Paused;
                            break;
                    }
                }
            });
        }

        public void UpdateAspectRatio()
        {
            if (this.CurrentVideoHandler != null && this.mediaPlayerSprite != null)
            {
                // Does nothing until SetCurrentVideoHandler has given the sprite a surface brush.
                if (this.mediaPlayerSprite.Brush is CompositionSurfaceBrush brush)
                {
                    // Default letterboxes with Uniform and AlwaysFill crops with UniformToFill;
                    // any other mode keeps the current stretch.
                    switch (this.CurrentVideoHandler.AspectRatioMode)
                    {
                        case AspectRatioMode.Default:
                            brush.Stretch = CompositionStretch.Uniform;
                            break;
                        case AspectRatioMode.AlwaysFill:
                            brush.Stretch = CompositionStretch.UniformToFill;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A null list leaves visibility unchanged, and so does a menu not yet built in
        /// RegisterOverride. Items whose Tag is not a YouTubeQuality are skipped.
        /// </summary>
        private void setAvailableQualityButtons(IEnumerable<YouTubeQuality> qualities)
        {
            // For each tagged item, Contains scans the quality list, so an item is visible only
            // when its quality is listed.
            if (qualities != null && qualityMenu != null)
            {
                // Set available quality buttons
                foreach (var qb in this.qualityMenu.Items)
                {
                    if (qb.Tag is YouTubeQuality tag)
                    {
                        qb.IsVisible = qualities.Contains(tag);
                    }
                }
            }
        }
        /// <summary>
        /// Selects every item whose tag equals quality and clears the rest; nothing before the
        /// menu is built.
        /// </summary>
        private void setCurrentQualityButton(YouTubeQuality quality)
        {
            // Set current quality button
            foreach (var qb in this.qualityMenu?.Items ?? Enumerable.Empty<MediaHandlerMenuItem>())
            {
                if (qb.Tag is YouTubeQuality tag)
                {
                    // Each quality appears once in the menu as built, so at most one item ends up
                    // selected.
                    qb.Selected = tag == quality;
                }
            }
        }

        private void VideoHandler_MediaOpened(IVideoHandler sender, MediaOpenedEventArgs args)
        {
            // The selection uses FinalQuality, the quality that actually opened, which may differ
            // from the one requested.
            RunOnUIThread(() =>
            {
                ReportMediaOpened();
                sizeChanged(content.ActualWidth, content.ActualHeight);
                setCurrentQualityButton(args.FinalQuality);
            });
        }

        /// <summary>
        /// Reported directly on the calling thread, unlike MediaOpened.
        /// </summary>
        private void VideoHandler_MediaEnded(IVideoHandler sender, MediaEndedArgs args)
        {
            ReportMediaEnded();
        }

        private void VideoHandler_QualityChanged(IVideoHandler sender, QualityChangedEventArgs args)
        {
            RunOnUIThread(() =>
            {
                // Resizing again lets the handler size itself for the new stream.
                sizeChanged(content.ActualWidth, content.ActualHeight);
                setCurrentQualityButton(args.NewQuality);
            });
        }

        protected override Task StopOverride()
        {
            // With no handler, returns a completed task.
            return currentHandler != null ? currentHandler.Stop() : Task.CompletedTask;
        }

        /// <summary>
        /// Dropped with no handler; unlike SetCurrentVideoHandler, this path does not check
        /// SupportsVolume.
        /// </summary>
        protected override void SetVolume(double volume)
        {
            if (CurrentVideoHandler != null)
            {
                CurrentVideoHandler.Volume = volume;
            }
        }

        public override MediaHandlerMenuItem GetFocusMenuItem()
        {
            // Returns the first item that is both visible and selected, or null when there is
            // none.
            return qualityMenu.Items.FirstOrDefault(i => i.IsVisible && i.Selected);
        }

        protected override void SetPlaybackRate(double playbackRate)
        {
            // Ignored unless the handler supports variable rate; the value is narrowed to float.
            if (CurrentVideoHandler != null && CurrentVideoHandler.SupportsVariablePlaybackRate)
            {
                CurrentVideoHandler.PlaybackRate = (float)playbackRate;
            }
        }

        protected override Task FrameByFrameOverride(int frames)
        {
            // The frame count is passed through unchanged; with no handler, a completed task is
            // returned.
            return CurrentVideoHandler != null ? CurrentVideoHandler.NextFrame(frames) : Task.CompletedTask;
        }
        /// <summary>
        /// Uses the same mapping as setState but sets CurrentState at once on the calling thread
        /// instead of through RunOnUIThread.
        /// </summary>
        private void updateCurrentState()
        {
            if (currentHandler != null)
            {
                switch (currentHandler.State)
                {
                    case VideoHandlerState.Closed:
                        CurrentState = MediaHandlerState.Closed;
                        break;
                    case VideoHandlerState.Opening:
                        CurrentState = MediaHandlerState.Opening;
                        break;
                    case VideoHandlerState.Loading:
                        CurrentState = MediaHandlerState.Loading;
                        break;
                    case VideoHandlerState.Playing:
                        CurrentState = MediaHandlerState.Playing;
                        break;
                    case VideoHandlerState.Paused:
                        CurrentState = MediaHandlerState.Paused;
                        break;
                }
            }
        }
    }

}
