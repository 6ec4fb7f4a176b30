// Stand-in for the Windows WebView: loads a page (ms-appx-web:/// from the app's folder, http(s) through the host map)
// and runs its scripts with Jint on the dispatcher thread, with a small window/location/document/timer environment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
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
using HostMap = Windows.Web.Http.HostMap;

namespace Windows.UI.Xaml.Controls
{
    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);
    public delegate void WebViewNavigationFailedEventHandler(object sender, WebViewNavigationFailedEventArgs e);

    public class NotifyEventArgs
    {
        public string Value { get; internal set; }
    }

    public class WebViewNavigationCompletedEventArgs { }
    /// <summary>
    /// Empty here, while the Windows args carry the failed Uri and a WebErrorStatus.
    /// </summary>
    public class WebViewNavigationFailedEventArgs { }

    public class WebView : FrameworkElement
    {
        /// <summary>
        /// Pages get only this small environment here, with an empty document and no DOM, unlike
        /// the real WebView's browser engine.
        /// </summary>
        const string Prelude = "var window=this;window.external={notify:function(s){__notify(String(s))}};" +
            "function setTimeout(f,t){return __timer(f,+t||0)}function clearTimeout(i){__clear(+i||0)}var document={};var location=";
        static readonly Regex ScriptTag = new(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex SrcAttr = new(@"\bsrc\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        readonly Dictionary<int, Timer> timers = new();
        Engine engine;
        int navigation, lastTimer;

        public event NotifyEventHandler ScriptNotify;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event WebViewNavigationFailedEventHandler NavigationFailed;

        /// <summary>Loads the page and its script files off the UI thread; then, on the dispatcher, NavigationCompleted and the
        /// scripts in document order in a new engine, or NavigationFailed when the page cannot be loaded.</summary>
        public void NavigateWithHttpRequestMessage(Windows.Web.Http.HttpRequestMessage requestMessage)
        {
            var source = requestMessage.RequestUri;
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
                catch
                {
                    Post(() => NavigationFailed?.Invoke(this, new WebViewNavigationFailedEventArgs()));
                    return;
                }
                Post(() =>
                {
                    if (n != navigation)
                        return;
                    Start(source);
                    // NavigationCompleted fires here before any page script runs, whereas Windows
                    // raises it after the page has loaded.
                    NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs());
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
            engine.SetValue("__notify", new Action<string>(v => Post(() => ScriptNotify?.Invoke(this, new NotifyEventArgs { Value = v }))));
            engine.SetValue("__timer", new Func<JsValue, double, int>(AddTimer));
            engine.SetValue("__clear", new Action<int>(ClearTimer));
            engine.Execute(Prelude + JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["href"] = uri.AbsoluteUri, ["search"] = uri.Query, ["protocol"] = uri.Scheme + ":", ["host"] = uri.Authority, ["pathname"] = uri.AbsolutePath,
            }));
        }

        int AddTimer(JsValue callback, double ms)
        {
            var id = ++lastTimer;
            timers[id] = new Timer(_ => Post(() =>
            {
                if (!timers.ContainsKey(id))
                    return;
                ClearTimer(id);
                Run(() => engine.Invoke(callback));
            }), null, TimeSpan.FromMilliseconds(Math.Max(ms, 0)), Timeout.InfiniteTimeSpan);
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

        /// <summary>
        /// Only ms-appx-web and http(s) load here, and any other scheme raises NavigationFailed.
        /// Windows also navigates to ms-appdata content.
        /// </summary>
        static async Task<string> Load(Uri uri) => uri.Scheme == "ms-appx-web"
            ? await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))))
            : uri.Scheme == "http" || uri.Scheme == "https" ? Encoding.UTF8.GetString(await HostMap.GetBytesAsync(uri))
            : throw new NotSupportedException("Unsupported scheme: " + uri.Scheme);

        static async Task<string> LoadScript(Uri uri)
        {
            try { return await Load(uri); }
            catch (Exception e) { Trace.WriteLine($"WebView could not load {uri}: {e.Message}"); return null; }
        }
    }
}
