/*
 * Plays videos by hosting a local HTML player page in a WebView and talking to it through script.
 * Commands go out as InvokeScriptAsync calls on named page functions, and events come back through
 * ScriptNotify as messages parsed with URLConstructor. OpenVideoOverride starts a navigation and
 * returns a pending task. That task is finished later by the first Playing state, a known error
 * code or a navigation failure. The onVideoPage flag gates most script calls: NavigationCompleted
 * sets it, while opening, failing and deregistering clear it. Duration and position are cached
 * fields refreshed by fire-and-forget reads, so getters return the last value they obtained.
 */
using Telvimex;
using Telvimex.Helpers;
using TelvimexTube;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.Web.Http;

namespace myTube.Playback.Handlers
{
    public class WebViewHandler : IVideoHandler
    {
        /// <summary>
        /// Last position read from the page. PositionOverride returns it at once while a background
        /// read refreshes it, so each read sees the result of an earlier refresh.
        /// </summary>
        TimeSpan position = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Last duration read from the page; it stays zero until a Duration script call answers
        /// with a parsable number.
        /// </summary>
        TimeSpan duration = TimeSpan.FromSeconds(0);

        public WebViewHandler()
        {
            // Used as the prefix of every log source written from ScriptNotify.
            Tag = "WebViewHandler";

            SupportsLiveVideos = true;
            SupportsCasting = false;
            SupportsVolume = true;
            SupportsVariablePlaybackRate = true;
        }

        /// <summary>
        /// The single WebView, created lazily and reused across registrations; every script call
        /// and navigation goes through it.
        /// </summary>
        Windows.UI.Xaml.Controls.WebView WebView;

        /// <summary>
        /// Creates the WebView that hosts the player page once and wires its events.
        /// </summary>
        protected override async Task<ApplyMediaElementsResult> ApplyMediaElementsOverride(VideoHandlerRegistration registration)
        {
            if (WebView == null)
            {
                WebView = new Windows.UI.Xaml.Controls.WebView();
            }
            // Removing before adding leaves each handler attached exactly once, even when
            // registration runs again on an existing WebView. Without the removal, each page
            // message would be handled twice.
            setWebViewEvents(false);
            setWebViewEvents(true);

            return new ApplyMediaElementsResult() { ContainerContent = WebView };
        }

        /// <summary>
        /// Unwires the WebView; it stays for script calls still under way and a later registration.
        /// </summary>
        protected override async Task DeregisterOverride()
        {
            if (WebView != null)
            {
                setWebViewEvents(false);
            }
            // Clearing the flag keeps later play, seek or volume calls from scripting a page whose
            // events are no longer handled; the next NavigationCompleted sets it again.
            onVideoPage = false;
        }

        /// <summary>
        /// Attaches or detaches the same five handlers; it dereferences WebView directly, so
        /// callers check for null first.
        /// </summary>
        void setWebViewEvents(bool add)
        {
            if (add)
            {
                WebView.ScriptNotify += WebView_ScriptNotify;
                WebView.NavigationCompleted += WebView_NavigationCompleted;
                WebView.NavigationFailed += WebView_NavigationFailed;
                WebView.Loaded += WebView_Loaded;
                WebView.GettingFocus += WebView_GettingFocus;
            }
            else
            {
                WebView.ScriptNotify -= WebView_ScriptNotify;
                WebView.NavigationCompleted -= WebView_NavigationCompleted;
                WebView.NavigationFailed -= WebView_NavigationFailed;
                WebView.Loaded -= WebView_Loaded;
                WebView.GettingFocus -= WebView_GettingFocus;
            }
        }

        /// <summary>
        /// Recorded by OpenVideoOverride: the quality is the fallback result when the page's
        /// quality string has no mapping, and the entry is read again on PlayerReady.
        /// </summary>
        TelvimexTube.YouTubeQuality attemptedQuality;
        TelvimexTube.YouTubeEntry attemptedEntry;

        /// <summary>
        /// Pending result of the current open. Whichever comes first of Playing, a mapped error
        /// code or a navigation failure completes it and nulls the field, so later events leave it
        /// alone.
        /// </summary>
        TaskCompletionSource<TelvimexTube.YouTubeQuality> openTCS = null;

        public override bool IsSupported => true;

        bool onVideoPage;
        /// <summary>
        /// Reentrancy guards: while one read is in flight, further getter calls return the cached
        /// value without starting another script call.
        /// </summary>
        bool calculatingPos = false;
        bool calculatingDur = false;

        /// <summary>
        /// Fire-and-forget refresh: the caller never waits. A thrown script call is swallowed so
        /// the flag is always reset. Parsing uses the invariant culture, so a reply of "212.5"
        /// gives 212.5 seconds whatever the device locale; an unparsable reply keeps the old value.
        /// </summary>
        private async void calculateDuration()
        {
            if (calculatingDur) return;

            calculatingDur = true;

            if (WebView != null && onVideoPage)
            {
                try
                {
                    string jsGetDur = await WebView.InvokeScriptAsync("Duration", new string[] { });

                    double secs = 0;
                    if (double.TryParse(jsGetDur, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out secs))
                        duration = TimeSpan.FromSeconds(secs);
                }
                catch { }
            }

            calculatingDur = false;
        }

        public override TimeSpan Duration
        {
            get
            {
                // Starts a refresh and returns the cached value immediately, so the page's answer
                // only shows up on a later read.
                calculateDuration();
                return duration;
            }
            // The value lives only in the duration field, which calculateDuration fills from the
            // page.
            protected set
            {

            }
        }

        /// <summary>
        /// Unlike PositionOverride, this awaits the page and returns a fresh value. It returns zero
        /// when no page is loaded, the call throws or the reply does not parse, so zero alone
        /// cannot tell the start of a video from a failure.
        /// </summary>
        public override async Task<TimeSpan> GetPosition()
        {
            if (WebView != null && onVideoPage)
            {
                try
                {
                    string jsGetPos = await WebView.InvokeScriptAsync("Position", new string[] { });

                    double secs = 0;
                    if (double.TryParse(jsGetPos, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out secs))
                        return TimeSpan.FromSeconds(secs);
                }
                catch { }
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Same pattern as calculateDuration, writing into position instead.
        /// </summary>
        private async void calculatePosition()
        {
            if (calculatingPos) return;

            calculatingPos = true;

            if (WebView != null && onVideoPage)
            {
                try
                {
                    string jsGetPos = await WebView.InvokeScriptAsync("Position", new string[] { });

                    double secs = 0;
                    if (double.TryParse(jsGetPos, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out secs))
                        position = TimeSpan.FromSeconds(secs);
                }
                catch { }
            }

            calculatingPos = false;
        }

        protected override TimeSpan PositionOverride
        {
            get
            {
                calculatePosition();
                return position;
            }
            set
            {
                // Seconds go out in invariant culture, e.g. 90.5 seconds is sent as "90.5". The
                // call is not awaited, so its errors are not observed here, and a seek before the
                // page loads is dropped.
                if (WebView != null && onVideoPage)
                    WebView.InvokeScriptAsync("Seek", new string[] { value.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
        }

        private void WebView_Loaded(object sender, RoutedEventArgs e)
        {
            // Takes every Control inside the WebView out of the tab order. Where the API exists,
            // it also sets RequiresPointer to Never, so focus navigation passes over the page's
            // inner controls.
            foreach (var el in Helper.FindChildren<Control>(WebView))
            {
                el.IsTabStop = false;
                if (ApiInformationHelper.IsRequiresPointerAvailable())
                    el.RequiresPointer = Windows.UI.Xaml.Controls.RequiresPointer.Never;
            }
        }

        private void WebView_GettingFocus(UIElement sender, GettingFocusEventArgs args)
        {
            try
            {
                // Every focus move into the WebView is cancelled and focus stays on the old
                // element; any exception from changing the args is ignored.
                args.Cancel = true;
                args.NewFocusedElement = args.OldFocusedElement;
            }
            catch { }
        }

        private async void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            // The message's BaseAddress selects State, PlayerReady, Quality or Error, and its
            // Value key carries the argument; other messages are only logged.
            var source = $"{Tag}.ScriptNotify";
            Helper.Write(source, e.Value);

            var uc = new URLConstructor(e.Value);

            if (uc.BaseAddress == "State")
            {
                if (uc.ContainsKey("Value"))
                {
                    int state = 0;
                    if (int.TryParse(uc["Value"], out state))
                    {
                        // setState updates State and returns the mapped value; only Playing and
                        // Ended lead to more work here.
                        var ret = setState(state);

                        if (ret == VideoHandlerState.Playing)
                        {
                            var qual = await WebView.InvokeScriptAsync("GetQuality", new string[] { });
                            try
                            {
                                string qualities = await WebView.InvokeScriptAsync("GetQualities", new string[] { });
                                string playbackRates = await WebView.InvokeScriptAsync("GetPlaybackRates", new string[] { });

                                List<YouTubeQuality> qs = new List<YouTubeQuality>();

                                // Builds a distinct list of qualities and skips tokens with no
                                // mapping, so "hd720,large,hd720,x" yields Q720p and Q360p.
                                var qualStrings = YouTube.Split(qualities, ",");

                                foreach (var q in qualStrings)
                                {
                                    var qual2 = stringToQuality(q);
                                    if (qual2 != null && !qs.Contains(qual2.Value))
                                        qs.Add(qual2.Value);
                                }

                                SetAvailableQualities(qs);

                                // The first Playing after an open completes it with the page's
                                // current quality. For example, a request for Q1440p is sent as
                                // "highres" and completes as Q2160p60fps; an unmapped reply falls
                                // back to attemptedQuality.
                                if (openTCS != null)
                                {
                                    openTCS.TrySetResult(stringToQuality(qual) ?? attemptedQuality);
                                    openTCS = null;
                                }
                            }
                            catch
                            { }
                        }
                        else if (ret == VideoHandlerState.Ended)
                        {
                            // Raised each time the page reports state 0, not only once per video.
                            ReportMediaEnded();
                        }
                    }
                }
            }
            else if (uc.BaseAddress == "PlayerReady")
            {
                Duration = attemptedEntry.Duration;

                string qual = await WebView.InvokeScriptAsync("GetQuality", new string[] { });
                try
                {
                    string qualities = await WebView.InvokeScriptAsync("GetQualities", new string[] { });
                    string playbackRates = await WebView.InvokeScriptAsync("GetPlaybackRates", new string[] { });

                    Helper.Write(source, "Playback rates: " + playbackRates);

                    // Each comma-separated rate is parsed in invariant culture, and unparsable
                    // entries become 1. So "0.25,0.5,x,2" gives 0.25, 0.5, 1, 2, and an empty
                    // reply gives the single rate 1.
                    var strs = playbackRates.Split(',');
                    if (strs.Length > 0)
                    {
                        var rates = new float[strs.Length];

                        for (int i=0; i<rates.Length; i++)
                        {
                            if (!float.TryParse(strs[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out rates[i]))
                                rates[i] = 1;
                        }

                        SupportedPlaybackRates = rates;
                    }
                }
                catch
                { }
            }
            else if (uc.BaseAddress == "Quality")
            {
                if (uc.ContainsKey("Value"))
                {
                    // A quality change reported by the page is passed on; strings with no mapping
                    // are ignored.
                    var q = stringToQuality(uc["Value"]);
                    if (q != null)
                        await ReportNewQuality(q.Value);
                }
            }
            else if (uc.BaseAddress == "Error")
            {
                if (uc.ContainsKey("Value"))
                {
                    // Every error is logged, but it only fails the open when one is pending and
                    // the value is an integer.
                    Helper.Write(source, "Error: " + uc["Value"]);

                    int i;
                    if (int.TryParse(uc["Value"], out i) && openTCS != null)
                    {
                        Exception exForOpenTCS = null;

                        // Codes 100, 101 and 150 give NonCriticalVideoHandlerException and codes 2
                        // and 5 a plain Exception. Any other code leaves the open pending, so a
                        // later Playing or error can still finish it.
                        switch (i)
                        {
                            case 2:
                                exForOpenTCS = new Exception("The request contains an invalid parameter value. For example, this error occurs if you specify a video ID that does not have 11 characters, or if the video ID contains invalid characters, such as exclamation points or asterisks.");
                                break;
                            case 5:
                                exForOpenTCS = new Exception("The requested content cannot be played in an HTML5 player or another error related to the HTML5 player has occurred.");
                                break;
                            case 100:
                                exForOpenTCS = new NonCriticalVideoHandlerException("The video requested was not found. This error occurs when a video has been removed (for any reason) or has been marked as private.");
                                break;
                            case 101:
                            case 150:
                                exForOpenTCS = new NonCriticalVideoHandlerException("The owner of the requested video does not allow it to be played in embedded players.");
                                break;
                        }

                        if (exForOpenTCS != null)
                        {
                            openTCS.TrySetException(exForOpenTCS);
                            openTCS = null;
                        }
                    }
                }
            }
        }

        private VideoHandlerState setState(int val)
        {
            // Every branch also assigns State: -1, 4 and unlisted values give NotPrepared, 0
            // Ended, 1 Playing, 2 and 5 Loading, 3 Paused.
            switch (val)
            {
                case -1:
                    return State = VideoHandlerState.NotPrepared;
                case 0:
                    return State = VideoHandlerState.Ended;
                case 1:
                    return State = VideoHandlerState.Playing;
                case 2:
                case 5:
                    return State = VideoHandlerState.Loading;
                case 3:
                    return State = VideoHandlerState.Paused;
                case 4:
                    return State = VideoHandlerState.NotPrepared;
            }

            return State = VideoHandlerState.NotPrepared;
        }

        private void WebView_NavigationFailed(object sender, WebViewNavigationFailedEventArgs e)
        {
            onVideoPage = false;

            // A failed navigation fails the pending open, so the caller's await ends instead of
            // waiting for a page that never loaded.
            if (openTCS != null)
            {
                openTCS.TrySetException(new Exception("WebView failed to navigate"));
                openTCS = null;
            }
        }

        private void WebView_NavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            // Marks the page as loaded, which allows the gated script calls elsewhere in this
            // class.
            onVideoPage = true;
        }

        protected override async Task<YouTubeQuality?> ChangeQualityOverride(YouTubeQuality quality)
        {
            // Returns null when the quality has no page string. Otherwise it returns the requested
            // quality unchanged, even when no page is loaded and nothing was sent; Q1440p is sent
            // as "highres" but returned as Q1440p.
            var str = qualityToString(quality);

            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            if (WebView != null && onVideoPage)
                await WebView.InvokeScriptAsync("SetQuality", new string[] { str });

            return quality;
        }

        protected override Task<YouTubeQuality> OpenVideoOverride(YouTubeEntry entry, YouTubeQuality quality, TimeSpan seekToOnOpen)
        {
            // Clears the gate so no script call reaches the old page while the new one loads.
            onVideoPage = false;

            this.attemptedQuality = quality;
            this.attemptedEntry = entry;

            // Cancels an unfinished earlier open. RunContinuationsAsynchronously keeps awaiting
            // code from running inline inside the event handlers that call TrySetResult or
            // TrySetException.
            openTCS?.TrySetCanceled();
            openTCS = new TaskCompletionSource<YouTubeQuality>(TaskCreationOptions.RunContinuationsAsynchronously);

            URLConstructor uc = new URLConstructor("ms-appx-web:///HTML/PlayerPage.html");
            uc["videoId"] = entry.ID;
            uc["quality"] = qualityToString(quality);
            // The page takes volume as 0 to 100, so a volume of 0.5 is sent as "50".
            uc["volume"] = (Volume * 100).ToString(System.Globalization.CultureInfo.InvariantCulture);

            var req = new HttpRequestMessage();

            if (YouTube.AccessToken != null)
            {
                uc["access_token"] = YouTube.AccessToken;
            }

            req.Method = HttpMethod.Get;
            req.RequestUri = uc.ToUri(UriKind.Absolute);

            // Relies on ApplyMediaElementsOverride having created the WebView. The returned task
            // does not finish when navigation does; it waits for a page event or a navigation
            // failure.
            WebView.NavigateWithHttpRequestMessage(req);

            return openTCS.Task;
        }

        private string qualityToString(YouTubeQuality qual)
        {
            // Several qualities share one string: 720p and 720p60 are both "hd720", and every
            // quality from 1440p up is "highres". Unlisted values give an empty string, which
            // ChangeQualityOverride treats as unsupported.
            switch (qual)
            {
                case YouTubeQuality.Q144p:
                    return "small";
                case YouTubeQuality.Q240p:
                    return "medium";
                case YouTubeQuality.Q360p:
                    return "large";
                case YouTubeQuality.Q720p:
                case YouTubeQuality.Q720p60fps:
                    return "hd720";
                case YouTubeQuality.Q1080p:
                case YouTubeQuality.Q1080p60fps:
                    return "hd1080";
                case YouTubeQuality.Q1440p:
                case YouTubeQuality.Q1440p60fps:
                case YouTubeQuality.Q2160p:
                case YouTubeQuality.Q2160p60fps:
                case YouTubeQuality.Q2880p:
                case YouTubeQuality.Q3072p:
                    return "highres";
            }

            return "";
        }

        /// <summary>
        /// Inverse of qualityToString, but one-way lossy: "highres" always maps back to Q2160p60fps
        /// and "hd720" to Q720p, whatever was requested.
        /// </summary>
        private YouTubeQuality? stringToQuality(string qual)
        {
            switch (qual)
            {
                case "small":
                    return YouTubeQuality.Q144p;
                case "medium":
                    return YouTubeQuality.Q240p;
                case "large":
                    return YouTubeQuality.Q360p;
                case "hd720":
                    return YouTubeQuality.Q720p;
                case "hd1080":
                    return YouTubeQuality.Q1080p;
                case "highres":
                    return YouTubeQuality.Q2160p60fps;
                default:
                    return null;
            }
        }

        protected override async Task PauseOverride()
        {
            // Before the page has loaded, this call and the Play and Stop calls below do nothing;
            // a null argument array means the script function gets no arguments.
            if (onVideoPage)
                await WebView.InvokeScriptAsync("Pause", null);
        }

        protected override async Task PlayOverride()
        {
            if (onVideoPage)
                await WebView.InvokeScriptAsync("Play", null);
        }

        protected override async Task StopOverride()
        {
            if (onVideoPage)
                await WebView.InvokeScriptAsync("Stop", null);
        }

        /// <summary>
        /// Casting is declared unsupported in the constructor, so there is nothing to release.
        /// </summary>
        protected override async Task DeregisterCastingDeviceOverride(VideoCastingDevice device)
        {

        }

        protected override void VolumeChanged(double volume)
        {
            // Scaled to the page's 0 to 100 range and not awaited; changes made before the page
            // loads only reach it through the volume parameter of the next open.
            if (onVideoPage)
                WebView.InvokeScriptAsync("SetVolume", new string[] { (volume * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Evaluated on every read from the platform API check; assignments are ignored.
        /// </summary>
        public override bool SupportsBackgroundAudio { get => Telvimex.Helpers.ApiInformationHelper.IsAnniversaryUpdate(); protected set { } }

        /// <summary>
        /// The base rate is updated only after the script call succeeds; before the page loads, or
        /// if the call throws, the stored rate stays unchanged.
        /// </summary>
        protected override async void SetPlaybackRate(float rate)
        {
            if (onVideoPage)
            {
                try
                {
                    await WebView.InvokeScriptAsync("SetPlaybackRate", new string[] { rate.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    base.SetPlaybackRate(rate);
                }
                catch { }
            }
        }
    }
}
