/*
 * Walks the top-level ISO BMFF boxes of a byte buffer to find the first segment index (sidx) box
 * and parses its timescale, first offset and references. The walk reads each box's 32-bit size, or
 * the 64-bit large size when the size is 1, and treats size 0 as a box running to the end of the
 * buffer. SidxBox.Offsets then turns the references' sizes into running byte offsets, starting
 * from the box's first offset. All multi-byte fields are read big-endian.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telvimex.Media.Adaptive
{
    /// <summary>Reads ISO BMFF boxes from a buffer.</summary>
    public class MediaBoxReader
    {
        private readonly byte[] data;

        public MediaBoxReader(byte[] data)
        {
            this.data = data;
        }

        /// <summary>Finds the first top-level sidx box and parses it (versions 0 and 1).</summary>
        public SidxBox ReadSIDX()
        {
            // The loop needs at least 8 bytes for a size and a type, so a trailing fragment
            // shorter than a box header ends the search.
            for (var p = 0L; p + 8 <= data.Length;)
            {
                ulong size = U32(p);
                var header = 8;
                // A size of 1 means the real size follows the type as a 64-bit field, which makes
                // the header 16 bytes.
                if (size == 1)
                {
                    size = U64(p + 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    // A size of 0 means the box extends to the end of the buffer.
                    size = (ulong)(data.Length - p);
                }

                if (Encoding.ASCII.GetString(data, (int)p + 4, 4) == "sidx")
                {
                    return ParseSidx(p + header);
                }
                // A size smaller than its own header would not move p forward, so the walk stops
                // instead of looping.
                if (size < (ulong)header)
                {
                    break;
                }
                p += (long)size;
            }
            throw new InvalidDataException("No sidx box in the buffer.");
        }

        private SidxBox ParseSidx(long p)
        {
            // The full-box header is one version byte and three flag bytes, followed by
            // reference_ID at +4 and timescale at +8.
            var version = data[p];
            var box = new SidxBox { TimeScale = U32(p + 8) };
            p += 12;
            // Version 0 stores earliest presentation time and first offset as 32-bit fields,
            // version 1 as 64-bit fields, so first_offset sits 4 or 8 bytes further on.
            box.FirstOffset = version == 0 ? U32(p + 4) : U64(p + 8);
            p += version == 0 ? 8 : 16;
            // Two reserved bytes come before the 16-bit reference count.
            var count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan((int)p + 2));
            for (p += 4; box.References.Count < count; p += 12)
            {
                // Each reference takes 12 bytes; the mask drops the top reference-type bit from
                // the size, and the trailing 4 SAP bytes are skipped.
                box.References.Add(new SidxReference { ReferencedSize = U32(p) & 0x7FFFFFFF, SubsegmentDuration = U32(p + 4) });
            }
            return box;
        }

        private uint U32(long p) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)p));

        private ulong U64(long p) => BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan((int)p));
    }

    /// <summary>A segment index: timescale and references.</summary>
    public class SidxBox
    {
        public uint TimeScale { get; set; }
        public ulong FirstOffset { get; set; }
        public List<SidxReference> References { get; } = new List<SidxReference>();

        /// <summary>Each reference with its offset from the first byte after the box.</summary>
        public List<SidxOffset> Offsets()
        {
            var list = new List<SidxOffset>();
            // Offsets accumulate from FirstOffset, e.g. first offset 0 with sizes 1000 and 2000
            // gives offsets 0 and 1000.
            var offset = (long)FirstOffset;
            foreach (var r in References)
            {
                list.Add(new SidxOffset { ByteOffset = offset, Segment = r });
                offset += r.ReferencedSize;
            }
            return list;
        }
    }

    public class SidxReference
    {
        public uint ReferencedSize { get; set; }
        public uint SubsegmentDuration { get; set; }
    }

    public class SidxOffset
    {
        public long ByteOffset { get; set; }
        public SidxReference Segment { get; set; }
    }
}
