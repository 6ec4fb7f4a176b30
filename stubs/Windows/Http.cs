// Stand-in for the Windows platform: Windows.Web.Http over System.Net.Http; the host map keeps requests on this machine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using Net = System.Net.Http;

namespace Windows.Web.Http
{
    public static partial class HostMap
    {
        static readonly ConcurrentDictionary<string, string> map = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Redirects are not followed and cookies are not stored in this stub, while the platform's
        /// base protocol filter does both by default.
        /// </summary>
        internal static readonly Net.HttpClient Client = new Net.HttpClient(
            new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, UseProxy = false });

        public static void Set(string host, string authority) => map[host] = authority;

        /// <summary>
        /// Unlike the platform, which sends requests to the network, this resolves only mapped
        /// hosts (always rewritten to plain http) or loopback URIs, and throws for any other host.
        /// </summary>
        public static Uri Resolve(Uri uri)
        {
            if (map.TryGetValue(uri.Host, out var authority))
                return new Uri("http://" + authority + uri.PathAndQuery);
            if (uri.IsLoopback)
                return uri;
            throw new HttpRequestException("No route to " + uri.Host + " (not mapped, not loopback)");
        }

        internal static async Task<byte[]> GetBytesAsync(Uri uri)
        {
            using (var response = await new HttpBaseProtocolFilter().SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), HttpCompletionOption.ResponseContentRead))
            {
                response.EnsureSuccessStatusCode();
                return (await response.Content.ReadAsBufferAsync()).ToArray();
            }
        }
    }

    public enum HttpCompletionOption { ResponseContentRead, ResponseHeadersRead }

    public enum HttpStatusCode { Found = 302 }

    public sealed partial class HttpMethod
    {
        public HttpMethod(string method) { Method = method; }
        public string Method { get; }
        public static HttpMethod Get { get; } = new HttpMethod("GET");
    }

    public partial class HttpRequestMessage : IDisposable
    {
        public HttpRequestMessage() { }
        public HttpRequestMessage(HttpMethod method, Uri uri) { Method = method; RequestUri = uri; }
        public HttpMethod Method { get; set; } = HttpMethod.Get;
        public Uri RequestUri { get; set; }
        public HttpRequestHeaderCollection Headers { get; } = new HttpRequestHeaderCollection();
        public void Dispose() { }
    }

    public interface IHttpContent : IDisposable
    {
        HttpContentHeaderCollection Headers { get; }
        Task<IBuffer> ReadAsBufferAsync();
        Task<IInputStream> ReadAsInputStreamAsync();
        Task<string> ReadAsStringAsync();
    }

    sealed class ResponseContent : IHttpContent
    {
        readonly Net.HttpContent inner;
        public ResponseContent(Net.HttpContent inner)
        {
            this.inner = inner;
            if (inner.Headers.ContentType != null)
                Headers.ContentType = new HttpMediaTypeHeaderValue(inner.Headers.ContentType.MediaType);
        }
        public HttpContentHeaderCollection Headers { get; } = new HttpContentHeaderCollection();
        public async Task<IBuffer> ReadAsBufferAsync() => (await inner.ReadAsByteArrayAsync()).AsBuffer();
        /// <summary>The response's own stream: disposing the response closes it, as on the platform.</summary>
        public async Task<IInputStream> ReadAsInputStreamAsync() => (await inner.ReadAsStreamAsync()).AsInputStream();
        public Task<string> ReadAsStringAsync() => inner.ReadAsStringAsync();
        public void Dispose() => inner.Dispose();
    }

    public partial class HttpResponseMessage : IDisposable
    {
        readonly Net.HttpResponseMessage inner;
        internal HttpResponseMessage(Net.HttpResponseMessage inner)
        {
            this.inner = inner;
            Content = new ResponseContent(inner.Content);
        }
        public HttpStatusCode StatusCode => (HttpStatusCode)(int)inner.StatusCode;
        public bool IsSuccessStatusCode => inner.IsSuccessStatusCode;
        public IHttpContent Content { get; }

        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            if (!IsSuccessStatusCode)
                throw new HttpRequestException($"Response status code does not indicate success: {(int)StatusCode} ({inner.ReasonPhrase}).", null, inner.StatusCode);
            return this;
        }

        public void Dispose() => inner.Dispose();
    }

    public partial class HttpClient : IDisposable
    {
        readonly IHttpFilter filter;
        public HttpClient(IHttpFilter filter) { this.filter = filter; }
        public HttpRequestHeaderCollection DefaultRequestHeaders { get; } = new HttpRequestHeaderCollection();

        public Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request) => SendRequestAsync(request, HttpCompletionOption.ResponseContentRead);

        public Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request, HttpCompletionOption completionOption)
        {
            foreach (var h in DefaultRequestHeaders)
                if (!request.Headers.ContainsKey(h.Key))
                    request.Headers.TryAppendWithoutValidation(h.Key, h.Value);
            // Only HttpBaseProtocolFilter can send here; any other IHttpFilter causes an
            // InvalidCastException, whereas platform filters can be chained through their own
            // SendRequestAsync.
            return ((HttpBaseProtocolFilter)filter).SendAsync(request, completionOption);
        }

        public void Dispose() => filter.Dispose();
    }
}

namespace Windows.Web.Http.Filters
{
    public interface IHttpFilter : IDisposable { }

    public partial class HttpBaseProtocolFilter : IHttpFilter
    {
        internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option)
        {
            var message = new Net.HttpRequestMessage(new Net.HttpMethod(request.Method.Method), HostMap.Resolve(request.RequestUri));
            foreach (var h in request.Headers)
                message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            return new HttpResponseMessage(await HostMap.Client.SendAsync(message, (Net.HttpCompletionOption)option));
        }

        public void Dispose() { }
    }
}

namespace Windows.Web.Http.Headers
{
    public partial class HttpCookiePairHeaderValue
    {
        public HttpCookiePairHeaderValue(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
        public override string ToString() => Name + "=" + Value;
    }

    public partial class HttpMediaTypeHeaderValue
    {
        public HttpMediaTypeHeaderValue(string mediaType) { MediaType = mediaType; }
        public string MediaType { get; }
    }

    public partial class HttpContentHeaderCollection
    {
        public HttpMediaTypeHeaderValue ContentType { get; set; }
    }

    public partial class HttpProductInfoHeaderValueCollection : List<string>
    {
        /// <summary>
        /// Every input is added and true is returned without parsing, unlike the platform, which
        /// returns false for a malformed product value.
        /// </summary>
        public bool TryParseAdd(string input)
        {
            Add(input);
            return true;
        }
    }

    public partial class HttpRequestHeaderCollection : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<HttpCookiePairHeaderValue> Cookie { get; } = new List<HttpCookiePairHeaderValue>();
        public HttpProductInfoHeaderValueCollection UserAgent { get; } = new HttpProductInfoHeaderValueCollection();

        public void Add(string name, string value)
        {
            if (string.IsNullOrEmpty(name) || name.Any(c => c <= ' ' || c == ':'))
                throw new ArgumentException("Invalid header name: " + name);
            TryAppendWithoutValidation(name, value);
        }

        public bool TryAppendWithoutValidation(string name, string value)
        {
            map[name] = map.TryGetValue(name, out var old) ? old + ", " + value : value;
            return true;
        }

        public bool ContainsKey(string name) => map.ContainsKey(name);
        public bool Remove(string name) => map.Remove(name);

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            var all = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            var c = string.Join("; ", Cookie);
            if (c != "")
                all["Cookie"] = map.TryGetValue("Cookie", out var raw) ? raw + "; " + c : c;
            if (UserAgent.Count > 0)
                all["User-Agent"] = string.Join(" ", UserAgent);
            return all.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
