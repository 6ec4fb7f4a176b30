// Stand-in for the Windows WebView: loads a page (ms-appx-web:/// from the app's folder, http(s) through the host map)
// and runs its scripts with Jint on the dispatcher thread, with a small window/location/document/timer environment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.Web;
using HostMap = Windows.Web.Http.HostMap;

namespace Windows.Web
{
    public enum WebErrorStatus { Unknown = 0, CannotConnect = 14, NotFound = 404 }
}

namespace Windows.UI.Xaml.Controls
{
    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);
    public delegate void WebViewNavigationFailedEventHandler(object sender, WebViewNavigationFailedEventArgs e);

    public class NotifyEventArgs
    {
        public string Value { get; internal set; }
        public Uri CallingUri { get; internal set; }
    }

    public class WebViewNavigationCompletedEventArgs
    {
        public bool IsSuccess => true;
        public Uri Uri { get; internal set; }
        public WebErrorStatus WebErrorStatus => WebErrorStatus.Unknown;
    }

    public class WebViewNavigationFailedEventArgs
    {
        public Uri Uri { get; internal set; }
        public WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class WebView : FrameworkElement
    {
        const string Prelude = "var window=this;window.external={notify:function(s){__notify(String(s))}};" +
            "var console={log:function(){__log(Array.prototype.join.call(arguments,' '))}};" +
            "function setTimeout(f,t){return __timer(f,+t||0,false)}function setInterval(f,t){return __timer(f,+t||0,true)}" +
            "function clearTimeout(i){__clear(+i||0)}var clearInterval=clearTimeout;" +
            "var document={getElementById:function(){return {}},createElement:function(){return {appendChild:function(){}}}," +
            "body:{appendChild:function(){}},addEventListener:function(){}};var location=";
        static readonly Regex ScriptTag = new(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex SrcAttr = new(@"\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        readonly Dictionary<int, Timer> timers = new();
        Engine engine;
        int navigation, lastTimer;

        public event NotifyEventHandler ScriptNotify;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event WebViewNavigationFailedEventHandler NavigationFailed;

        public void NavigateWithHttpRequestMessage(Windows.Web.Http.HttpRequestMessage requestMessage) => Navigate(requestMessage.RequestUri);

        /// <summary>Loads the page and its script files off the UI thread; then, on the dispatcher, NavigationCompleted and the
        /// scripts in document order in a new engine, or NavigationFailed when the page cannot be loaded.</summary>
        public void Navigate(Uri source)
        {
            var n = Interlocked.Increment(ref navigation);
            Task.Run(async () =>
            {
                var scripts = new List<(string, Uri)>();
                try
                {
                    foreach (Match m in ScriptTag.Matches(await Load(source)))
                    {
                        var s = SrcAttr.Match(m.Groups[1].Value);
                        var src = s.Success ? new Uri(source, WebUtility.HtmlDecode(s.Groups[1].Value + s.Groups[2].Value + s.Groups[3].Value)) : source;
                        scripts.Add((s.Success ? await LoadScript(src) : m.Groups[2].Value, src));
                    }
                }
                catch (Exception e)
                {
                    Post(() => NavigationFailed?.Invoke(this, new WebViewNavigationFailedEventArgs { Uri = source, WebErrorStatus = Status(e) }));
                    return;
                }
                Post(() =>
                {
                    if (n != navigation)
                        return;
                    Start(source);
                    NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs { Uri = source });
                    foreach (var (code, src) in scripts)
                        if (code != null && n == navigation)
                            Run(() => engine.Execute(code, src.ToString()));
                });
            });
        }

        /// <summary>Calls the page's global function on the dispatcher; its result as JS String() ("" for undefined/null).</summary>
        public Task<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments) => Dispatcher.RunAsync(() =>
        {
            if (engine == null)
                throw new InvalidOperationException("No page is loaded.");
            var r = engine.Invoke(scriptName, (arguments ?? Enumerable.Empty<string>()).ToArray<object>());
            return Task.FromResult(r.IsNull() || r.IsUndefined() ? "" : TypeConverter.ToString(r));
        });

        void Start(Uri uri)
        {
            foreach (var t in timers.Values)
                t.Dispose();
            timers.Clear();
            engine = new Engine();
            engine.SetValue("__notify", new Action<string>(v => Post(() => ScriptNotify?.Invoke(this, new NotifyEventArgs { Value = v, CallingUri = uri }))));
            engine.SetValue("__log", new Action<string>(m => Trace.WriteLine("WebView console: " + m)));
            engine.SetValue("__timer", new Func<JsValue, double, bool, int>(AddTimer));
            engine.SetValue("__clear", new Action<int>(ClearTimer));
            engine.Execute(Prelude + JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["href"] = uri.AbsoluteUri, ["search"] = uri.Query, ["protocol"] = uri.Scheme + ":", ["host"] = uri.Authority, ["pathname"] = uri.AbsolutePath,
            }));
        }

        int AddTimer(JsValue callback, double ms, bool repeat)
        {
            var id = ++lastTimer;
            var due = TimeSpan.FromMilliseconds(Math.Max(ms, 0));
            timers[id] = new Timer(_ => Post(() =>
            {
                if (!timers.ContainsKey(id))
                    return;
                if (!repeat)
                    ClearTimer(id);
                Run(() => engine.Invoke(callback));
            }), null, due, repeat ? TimeSpan.FromMilliseconds(Math.Max(ms, 1)) : Timeout.InfiniteTimeSpan);
            return id;
        }

        void ClearTimer(int id)
        {
            if (timers.Remove(id, out var t))
                t.Dispose();
        }

        static void Run(Action script)
        {
            try { script(); }
            catch (Exception e) { Trace.WriteLine("WebView script error: " + e.Message); }
        }

        void Post(Action a) => Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => a());

        static async Task<string> Load(Uri uri) => uri.Scheme == "ms-appx-web"
            ? await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))))
            : uri.Scheme == "http" || uri.Scheme == "https" ? Encoding.UTF8.GetString((await HostMap.GetBytesAsync(uri)).Item1)
            : throw new NotSupportedException("Unsupported scheme: " + uri.Scheme);

        static async Task<string> LoadScript(Uri uri)
        {
            try { return await Load(uri); }
            catch (Exception e) { Trace.WriteLine($"WebView could not load {uri}: {e.Message}"); return null; }
        }

        static WebErrorStatus Status(Exception e) => e is HttpRequestException h
            ? h.StatusCode is HttpStatusCode c ? (WebErrorStatus)(int)c : WebErrorStatus.CannotConnect
            : e is FileNotFoundException || e is DirectoryNotFoundException ? WebErrorStatus.NotFound : WebErrorStatus.Unknown;
    }
}
