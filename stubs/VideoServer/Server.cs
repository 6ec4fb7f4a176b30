// Stand-in for the video site: a small HttpListener server on 127.0.0.1 serving the made-up videos of
// videos.json (info endpoint, watch page, stream bytes with sidx indexes, captions, thumbnails, /iframe_api).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace VideoServer
{
    public class Server
    {
        const int Seg = 5, Init = 600; // segment seconds, bytes before an adaptive stream's sidx box
        static readonly string dir = Path.GetDirectoryName(typeof(Server).Assembly.Location);
        readonly JsonNode formats;
        readonly Dictionary<string, JsonNode> videos = new Dictionary<string, JsonNode>();
        HttpListener listener;

        int Port { get; set; }
        string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Path and query of every request, in arrival order (for tests).</summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new();

        public Server()
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "videos.json")));
            // Parsed nodes fill in lazily; walking them once makes the concurrent reads of requests safe.
            void walk(JsonNode n)
            {
                foreach (var c in n is JsonObject o ? o.Select(p => p.Value) : n is JsonArray a ? a : Enumerable.Empty<JsonNode>())
                {
                    walk(c);
                }
            }
            walk(data);
            formats = data["formats"];
            foreach (var v in data["videos"].AsArray())
            {
                videos[(string)v["id"]] = v;
            }
        }

        public int Start()
        {
            if (listener != null)
            {
                return Port;
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var l = listener = new HttpListener();
            l.Prefixes.Add(BaseUrl + "/");
            l.Start();
            Task.Run(async () =>
            {
                while (l.IsListening)
                {
                    try
                    {
                        var ctx = await l.GetContextAsync();
                        _ = Task.Run(() => Handle(ctx));
                    }
                    catch
                    {
                    }
                }
            });
            return Port;
        }

        public void Stop()
        {
            var l = listener;
            listener = null;
            l?.Close();
        }

        async Task Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                var q = ctx.Request.QueryString;
                var path = ctx.Request.Url.AbsolutePath;
                Requests.Enqueue(ctx.Request.Url.PathAndQuery);
                JsonNode v;
                if (path == "/get_video_info")
                {
                    v = Find(q["video_id"]);
                    await Send(res, "application/x-www-form-urlencoded", v == null || (bool?)v["refusesInfo"] == true
                        ? $"status=fail&errorcode={(v == null ? 100 : 150)}&reason=" + Uri.EscapeDataString(v == null ? "Video unavailable" : "Info refused")
                        : "status=ok&video_id=" + v["id"] + "&player_response=" + Uri.EscapeDataString(PlayerResponse(v).ToJsonString()));
                }
                else if (path == "/watch" && (v = Find(q["v"])) != null)
                {
                    await Send(res, "text/html", $"<!DOCTYPE html><html><head><title>{v["title"]}</title></head><body><script>var ytInitialPlayerResponse = {PlayerResponse(v).ToJsonString()};</script></body></html>");
                }
                else if (path == "/videoplayback" && (v = Find(q["id"])) != null && Itags(v).Contains(q["itag"]))
                {
                    await Media(ctx, v, q["itag"]);
                }
                else if (path == "/api/timedtext" && (v = Find(q["v"]))?["captions"]?[q["lang"] ?? ""] != null)
                {
                    await Send(res, "text/vtt", $"WEBVTT\n\n00:00:00.000 --> 00:00:05.000\n{v["title"]} ({v["captions"][q["lang"]]})\n");
                }
                else if (path == "/iframe_api")
                {
                    var lib = new JsonObject();
                    foreach (var x in videos.Values)
                    {
                        lib[(string)x["id"]] = new JsonObject
                        {
                            ["title"] = (string)x["title"],
                            ["lengthSeconds"] = (int)x["length"],
                            ["embeddable"] = (bool?)x["embeddable"] ?? true,
                            ["qualities"] = new JsonArray(Itags(x).Select(i => (int?)formats[i]["h"]).Where(h => h != null)
                                .Select(h => h <= 144 ? "small" : h <= 240 ? "medium" : h <= 480 ? "large" : h <= 720 ? "hd720" : h <= 1080 ? "hd1080" : "highres")
                                .Distinct().Select(n => (JsonNode)n).ToArray()),
                        };
                    }
                    await Send(res, "application/javascript", $"var VIDEO_LIBRARY = {lib.ToJsonString()};\n" + File.ReadAllText(Path.Combine(dir, "iframe_api.js")));
                }
                else if (path.StartsWith("/vi/") && path.EndsWith(".jpg") && Find(path.Split('/')[2]) != null)
                {
                    res.ContentType = "image/jpeg";
                    var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49, 0x46, 0, 0xFF, 0xD9 };
                    await res.OutputStream.WriteAsync(jpeg);
                }
                else
                {
                    res.StatusCode = 404;
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    res.Close();
                }
                catch
                {
                }
            }
        }

        JsonNode Find(string id) => id != null && videos.TryGetValue(id, out var v) ? v : null;

        static IEnumerable<string> Itags(JsonNode v) => v["itags"].AsArray().Select(i => i.ToString());

        static Task Send(HttpListenerResponse res, string type, string text)
        {
            res.ContentType = type + "; charset=utf-8";
            var b = Encoding.UTF8.GetBytes(text);
            res.ContentLength64 = b.Length;
            return res.OutputStream.WriteAsync(b, 0, b.Length);
        }

        /// <summary>The signature a ciphered stream needs; its formats carry it reversed.</summary>
        static string Sig(JsonNode v, string itag) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(v["id"] + "/" + itag)));

        static bool Muxed(JsonNode f) => ((string)f["codecs"]).Contains(',');

        static int Length(JsonNode v) => (int)v["length"];

        static long Bytes(JsonNode v, JsonNode f) => (long)(int)f["bitrate"] / 8 * Length(v) + (Muxed(f) ? 0 : Init + SidxSize(v));

        static int SidxSize(JsonNode v) => 32 + 12 * ((Length(v) + Seg - 1) / Seg);

        /// <summary>An ISO BMFF sidx box (version 0, timescale 1000) with one reference per segment.</summary>
        static byte[] Sidx(JsonNode v, JsonNode f)
        {
            var b = new byte[SidxSize(v)];
            void put(int at, uint x) => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(at), x);
            int n = (b.Length - 32) / 12, len = Length(v);
            put(0, (uint)b.Length);
            Encoding.ASCII.GetBytes("sidx").CopyTo(b, 4);
            put(12, 1);
            put(16, 1000);
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(30), (ushort)n);
            for (int i = 0; i < n; i++)
            {
                var secs = (uint)Math.Min(Seg, len - i * Seg);
                put(32 + 12 * i, (uint)(int)f["bitrate"] / 8 * secs);
                put(36 + 12 * i, secs * 1000);
                put(40 + 12 * i, 0x90000000);
            }
            return b;
        }

        JsonObject PlayerResponse(JsonNode v)
        {
            string id = (string)v["id"], projection = (string)v["projection"] ?? "RECTANGULAR";
            var muxed = new JsonArray();
            var adaptive = new JsonArray();
            foreach (var itag in Itags(v))
            {
                var f = formats[itag];
                var url = $"{BaseUrl}/videoplayback?id={id}&itag={itag}&dur={Length(v)}.000&sparams=id,itag,dur";
                var o = new JsonObject
                {
                    ["itag"] = int.Parse(itag),
                    ["mimeType"] = $"{f["mime"]}; codecs=\"{f["codecs"]}\"",
                    ["bitrate"] = (int)f["bitrate"],
                    ["contentLength"] = Bytes(v, f).ToString(),
                };
                if ((bool?)v["ciphered"] == true)
                {
                    o["signatureCipher"] = $"s={new string(Sig(v, itag).Reverse().ToArray())}&sp=sig&url={Uri.EscapeDataString(url)}";
                }
                else
                {
                    o["url"] = url;
                }
                if (f["h"] != null)
                {
                    o["width"] = (int)f["w"];
                    o["height"] = (int)f["h"];
                    o["fps"] = (int)f["fps"];
                    o["qualityLabel"] = $"{f["h"]}p{((int)f["fps"] > 30 ? f["fps"] : "")}";
                    o["projectionType"] = projection;
                }
                if (!Muxed(f))
                {
                    o["initRange"] = new JsonObject { ["start"] = "0", ["end"] = (Init - 1).ToString() };
                    o["indexRange"] = new JsonObject { ["start"] = Init.ToString(), ["end"] = (Init + SidxSize(v) - 1).ToString() };
                }
                (Muxed(f) ? muxed : adaptive).Add(o);
            }
            var tracks = new JsonArray();
            foreach (var c in v["captions"]?.AsObject() ?? new JsonObject())
            {
                tracks.Add(new JsonObject
                {
                    ["baseUrl"] = $"{BaseUrl}/api/timedtext?v={id}&lang={c.Key}",
                    ["name"] = new JsonObject { ["simpleText"] = (string)c.Value },
                    ["languageCode"] = c.Key,
                });
            }
            return new JsonObject
            {
                ["videoDetails"] = new JsonObject
                {
                    ["videoId"] = id,
                    ["title"] = (string)v["title"],
                    ["author"] = (string)v["author"],
                    ["lengthSeconds"] = Length(v).ToString(),
                },
                ["streamingData"] = new JsonObject { ["expiresInSeconds"] = "21540", ["formats"] = muxed, ["adaptiveFormats"] = adaptive },
                ["captions"] = new JsonObject { ["playerCaptionsTracklistRenderer"] = new JsonObject { ["captionTracks"] = tracks } },
            };
        }

        /// <summary>Stream bytes: generated from the position, with the sidx box at an adaptive stream's index range.</summary>
        async Task Media(HttpListenerContext ctx, JsonNode v, string itag)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            if ((bool?)v["ciphered"] == true && req.QueryString["sig"] != Sig(v, itag))
            {
                res.StatusCode = 403;
                return;
            }
            var f = formats[itag];
            long size = Bytes(v, f), start = 0, end = size - 1;
            var range = req.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var p = range.Substring(6).Split('-');
                start = long.Parse(p[0]);
                if (p[1].Length > 0)
                {
                    end = Math.Min(end, long.Parse(p[1]));
                }
                if (start > end)
                {
                    res.StatusCode = 416;
                    res.AddHeader("Content-Range", $"bytes */{size}");
                    return;
                }
                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {start}-{end}/{size}");
            }
            res.ContentType = (string)f["mime"];
            res.AddHeader("Accept-Ranges", "bytes");
            res.ContentLength64 = end - start + 1;
            var sidx = Muxed(f) ? new byte[0] : Sidx(v, f);
            var buf = new byte[65536];
            for (var pos = start; pos <= end;)
            {
                var n = (int)Math.Min(buf.Length, end - pos + 1);
                for (int i = 0; i < n; i++, pos++)
                {
                    buf[i] = pos >= Init && pos < Init + sidx.Length ? sidx[pos - Init] : (byte)(pos * 31 + (pos >> 9));
                }
                await res.OutputStream.WriteAsync(buf, 0, n);
            }
        }
    }
}
