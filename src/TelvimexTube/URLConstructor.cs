using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvimexTube
{
    /// <summary>A URL split into its base address and decoded query values, rebuilt by ToString.</summary>
    public class URLConstructor
    {
        readonly OrderedDictionary<string, string> query = new OrderedDictionary<string, string>();

        public string BaseAddress { get; }

        public URLConstructor(string url)
        {
            var i = url.IndexOf('?');
            BaseAddress = i < 0 ? url : url.Substring(0, i);
            foreach (var p in i < 0 ? new string[0] : url.Substring(i + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var j = p.IndexOf('=');
                this[decode(j < 0 ? p : p.Substring(0, j))] = j < 0 ? "" : decode(p.Substring(j + 1));
            }
        }

        static string decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        /// <summary>The decoded value of a query key (null when absent); setting adds or replaces it.</summary>
        public string this[string key]
        {
            get => query.TryGetValue(key, out var v) ? v : null;
            set => query[key] = value;
        }

        public bool ContainsKey(string key) => query.ContainsKey(key);

        public Uri ToUri(UriKind kind = UriKind.Absolute) => new Uri(ToString(), kind);

        public override string ToString() => query.Count == 0 ? BaseAddress
            : BaseAddress + "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
    }
}
