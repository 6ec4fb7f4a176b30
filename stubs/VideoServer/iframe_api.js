// Stand-in for the video site's embed player API (/iframe_api), served after `var VIDEO_LIBRARY = {...};`.
// The picture is not drawn: a clock advances with time at the playback rate. States follow the handler's
// numbering (2 buffering, 3 paused).
(function ()
{
    var ORDER = ['small', 'medium', 'large', 'hd720', 'hd1080', 'highres'];
    var RATES = [0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2];

    function Player(elementId, o)
    {
        var p = this, ev = o.events || {}, known = VIDEO_LIBRARY.hasOwnProperty(o.videoId),
            v = known ? VIDEO_LIBRARY[o.videoId] : { lengthSeconds: 0, qualities: [] }, len = v.lengthSeconds,
            qs = v.qualities.slice().sort(function (a, b) { return ORDER.indexOf(a) - ORDER.indexOf(b); }),
            state = -1, pos = 0, t0 = 0, rate = 1, vol = 100, played = false, endT = 0, q;

        function fire(name, data) { if (ev[name]) ev[name]({ target: p, data: data }); }
        function cur() { return state == 1 ? Math.min(len, pos + (Date.now() - t0) / 1000 * rate) : pos; }
        // The best quality at or below the one named (any, for an unknown name), else the lowest.
        function pick(name)
        {
            var r = ORDER.indexOf(name), b = qs[0];
            qs.forEach(function (x) { if (r < 0 || ORDER.indexOf(x) <= r) b = x; });
            return b;
        }
        // Moves the clock to `at` (default: now) in state s; while playing, ends at the video's length.
        function go(s, at)
        {
            pos = at == null ? cur() : at;
            t0 = Date.now();
            state = s;
            if (endT) clearTimeout(endT);
            endT = s == 1 ? setTimeout(function () { set(0, len); }, (len - pos) / rate * 1000) : 0;
        }
        function set(s, at) { go(s, at); fire('onStateChange', s); }
        q = pick();

        p.playVideo = function ()
        {
            if (state == 1 || state == 2) return;
            set(2, pos >= len ? 0 : pos);
            setTimeout(function ()
            {
                if (state != 2) return;
                set(1);
                if (!played) fire('onPlaybackQualityChange', q);
                played = true;
            }, 100);
        };
        p.pauseVideo = function () { if (state == 1 || state == 2) set(3); };
        p.stopVideo = function () { set(-1, 0); };
        p.seekTo = function (s) { go(state, Math.max(0, Math.min(len, s))); };
        p.setVolume = function (x) { vol = Math.max(0, Math.min(100, x)); };
        p.getVolume = function () { return vol; };
        p.setPlaybackRate = function (r)
        {
            var c = cur();
            rate = RATES.reduce(function (a, b) { return Math.abs(b - r) < Math.abs(a - r) ? b : a; });
            go(state, c);
        };
        p.getPlaybackRate = function () { return rate; };
        p.getAvailablePlaybackRates = function () { return RATES.slice(); };
        p.setPlaybackQuality = function (name)
        {
            if (ORDER.indexOf(name) < 0 || pick(name) == q) return;
            q = pick(name);
            if (played) fire('onPlaybackQualityChange', q);
        };
        p.getPlaybackQuality = function () { return q; };
        p.getAvailableQualityLevels = function () { return qs.slice().reverse(); };
        p.getCurrentTime = cur;
        p.getDuration = function () { return len; };
        p.getPlayerState = function () { return state; };

        setTimeout(function ()
        {
            if (!known) fire('onError', 100);
            else if (!v.embeddable) fire('onError', 150);
            else fire('onReady');
        }, 10);
    }

    window.YT = { Player: Player };
    setTimeout(function () { if (window.onYouTubeIframeAPIReady) window.onYouTubeIframeAPIReady(); }, 0);
})();
