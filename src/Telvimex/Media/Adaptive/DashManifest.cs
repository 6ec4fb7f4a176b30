/*
 * An object model of a static on-demand MPEG-DASH manifest, built from periods, adaptation sets,
 * representations and segment lists, which serializes itself to MPD XML. ToXml at each level
 * builds its element through the shared E and A helpers, so every element falls in the MPD
 * namespace and null attribute values are dropped. Byte ranges are written as inclusive
 * "start-end" strings and durations as ISO 8601 "PT…S" strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Telvimex.Media.Adaptive
{
    public enum DashProfile { ISOONDEMAND2011 }

    /// <summary>An inclusive byte range, written "start-end".</summary>
    public class ByteRange
    {
        public ByteRange(ulong start, ulong end)
        {
            Start = start;
            End = end;
        }

        public ulong Start { get; }
        public ulong End { get; }

        /// <summary>
        /// Both ends are inclusive, so 0-999 covers 1000 bytes.
        /// </summary>
        public override string ToString() => $"{Start}-{End}";
    }

    /// <summary>A static on-demand MPEG-DASH manifest (MPD).</summary>
    public class DashManifest
    {
        internal static readonly XNamespace Ns = "urn:mpeg:dash:schema:mpd:2011";

        public string ID { get; set; }
        public DashProfile Profile { get; set; }
        public TimeSpan MediaPresentationDuration { get; set; }
        public TimeSpan MinBufferTime { get; set; }
        public List<DashPeriod> Periods { get; } = new List<DashPeriod>();

        /// <summary>
        /// The type and profiles attributes are fixed values, so the manifest is written as static
        /// on-demand whatever Profile holds.
        /// </summary>
        public XDocument ToXml() => new XDocument(E("MPD",
            A("id", ID),
            A("type", "static"),
            A("profiles", "urn:mpeg:dash:profile:isoff-on-demand:2011"),
            A("mediaPresentationDuration", Duration(MediaPresentationDuration)),
            A("minBufferTime", Duration(MinBufferTime)),
            Periods.Select(p => E("Period", p.AdaptationSets.Select(a => a.ToXml())))));

        /// <summary>
        /// Seconds use up to three decimals and the invariant culture, so the decimal point is
        /// always a dot, e.g. 90.5 s gives "PT90.5S" and 125.0004 s gives "PT125S".
        /// </summary>
        static string Duration(TimeSpan t) => $"PT{t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)}S";

        /// <summary>
        /// Every element is qualified with the MPD namespace, while attributes made by A have no
        /// namespace.
        /// </summary>
        internal static XElement E(string name, params object[] content) => new XElement(Ns + name, content);

        /// <summary>
        /// Returning null lets LINQ to XML skip the attribute entirely, which is how unset optional
        /// values such as a null Width or MimeType are omitted.
        /// </summary>
        internal static XAttribute A(string name, object value) => value == null ? null : new XAttribute(name, value);
    }

    public class DashPeriod
    {
        public List<DashAdaptationSet> AdaptationSets { get; } = new List<DashAdaptationSet>();
    }

    public class DashAdaptationSet
    {
        public string MimeType { get; set; }
        public List<DashRepresentation> Representations { get; } = new List<DashRepresentation>();

        internal XElement ToXml() => DashManifest.E("AdaptationSet", DashManifest.A("mimeType", MimeType), Representations.Select(r => r.ToXml()));
    }

    public class DashRepresentation
    {
        public string ID { get; set; }
        public long Bandwidth { get; set; }
        public string Codecs { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string FrameRate { get; set; }
        public string BaseUrl { get; set; }
        public DashSegmentList SegmentList { get; set; }

        /// <summary>
        /// Bandwidth is a long and cannot be null, so it is always written, and BaseURL is written
        /// even when BaseUrl is null, as an empty element.
        /// </summary>
        internal XElement ToXml() => DashManifest.E("Representation",
            DashManifest.A("id", ID),
            DashManifest.A("bandwidth", Bandwidth),
            DashManifest.A("codecs", Codecs),
            DashManifest.A("width", Width),
            DashManifest.A("height", Height),
            DashManifest.A("frameRate", FrameRate),
            DashManifest.E("BaseURL", BaseUrl),
            SegmentList?.ToXml());
    }

    public class DashSegmentList
    {
        public int Timescale { get; set; }
        public DashInitialization Initialization { get; set; }
        public List<DashSegmentTimeline> SegmentTimeline { get; } = new List<DashSegmentTimeline>();
        public List<DashSegmentUrl> SegmentURLs { get; } = new List<DashSegmentUrl>();

        /// <summary>
        /// Timescale is always written, Initialization only when set, and each byte range becomes
        /// an attribute through ByteRange's "start-end" ToString.
        /// </summary>
        internal XElement ToXml() => DashManifest.E("SegmentList",
            DashManifest.A("timescale", Timescale),
            Initialization == null ? null : DashManifest.E("Initialization", DashManifest.A("sourceURL", Initialization.SourceUrl), DashManifest.A("range", Initialization.Range)),
            SegmentTimeline.Select(t => DashManifest.E("SegmentTimeline", t.S.Select(s => DashManifest.E("S", DashManifest.A("d", s.Duration))))),
            SegmentURLs.Select(u => DashManifest.E("SegmentURL", DashManifest.A("mediaRange", u.MediaRange))));
    }

    public class DashInitialization
    {
        public string SourceUrl { get; set; }
        public ByteRange Range { get; set; }
    }

    public class DashSegmentTimeline
    {
        public List<DashS> S { get; } = new List<DashS>();
    }

    public class DashS
    {
        /// <summary>Duration in the segment list's timescale.</summary>
        public int Duration { get; set; }
    }

    public class DashSegmentUrl
    {
        public ByteRange MediaRange { get; set; }
    }
}
