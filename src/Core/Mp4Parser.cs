/*
 * Reads MP4 structures from an in-memory byte span using big-endian helpers. FindBox scans sibling
 * boxes in a range, FindBoxPath descends into nested boxes one path element at a time, and
 * FindTrackByHandler walks moov's children to pick the trak whose mdia/hdlr handler type matches.
 * The finders return box start offsets, which the Parse methods take to read the stts, stsz, stsc,
 * stco and co64 tables. ParseChunkOffsets picks between the two offset tables. ParseNaluList
 * splits a sample into length-prefixed NAL units.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace LandaLio.Core;

public static class Mp4Parser
{
    public static uint ReadU32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
    public static ulong ReadU64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64BigEndian(data.Slice(offset, 8));
    public static ushort ReadU16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));

    private static int CheckEntryCount(ReadOnlySpan<byte> data, int tableStart, uint count, int entrySize)
    {
        // Counts how many whole entries fit between tableStart and the end of the data, with a
        // floor of zero. For example, with 40 bytes of data and a table at 16, 24 bytes remain,
        // which is 3 entries of 8, so a count of 4 throws.
        long available = Math.Max(0L, data.Length - (long)tableStart) / entrySize;
        if (count > available)
            throw new InvalidDataException("Sample table entry count exceeds the available data.");
        return (int)count;
    }
    /// <summary>
    /// Returns the header offset, the full box length including the header, and the header size.
    /// All three are null or zero when no match is found.
    /// </summary>
    public static (int? offset, long? size, int headerSize) FindBox(ReadOnlySpan<byte> data, string boxType, int offset = 0, int end = -1)
    {
        int searchEnd = end < 0 ? data.Length : end;
        int o = offset;
        while (o + 8 <= searchEnd)
        {
            uint rawLen = ReadU32(data, o);
            string type = System.Text.Encoding.Latin1.GetString(data.Slice(o + 4, 4));
            long len;
            int hLen;
            // A size of 1 means a 64-bit size follows the type, making a 16-byte header.
            if (rawLen == 1)
            {
                if (o + 16 > searchEnd) break;
                len = (long)ReadU64(data, o + 8);
                hLen = 16;
            }
            else if (rawLen == 0)
            {
                // A size of 0 means the box runs to the end of the search range.
                len = searchEnd - o;
                hLen = 8;
            }
            else
            {
                // Sizes 2 through 7 cannot hold a header, so the scan stops rather than loop or
                // step backwards.
                if (rawLen < 8) break;
                len = rawLen;
                hLen = 8;
            }

            if (type == boxType)
                return (o, len, hLen);

            if (len <= 0) break;
            // Steps to the next sibling. A 24-byte box at offset 0 moves the scan to offset 24.
            o += (int)len;
        }
        return (null, null, 0);
    }

    public static (int? offset, long? size, int headerSize) FindBoxPath(ReadOnlySpan<byte> data, string[] path, int offset = 0, int end = -1)
    {
        int parentStart = offset;
        int parentEnd = end < 0 ? data.Length : end;
        // Each found box narrows the range to its content, so path {"moov","trak"} finds the first
        // trak directly inside the first moov. An empty path returns not-found.
        for (int i = 0; i < path.Length; i++)
        {
            string target = path[i];
            bool found = false;
            int cur = parentStart;
            while (cur + 8 <= parentEnd)
            {
                uint rawLen = ReadU32(data, cur);
                string type = System.Text.Encoding.Latin1.GetString(data.Slice(cur + 4, 4));
                long len;
                int hLen;
                if (rawLen == 1)
                {
                    if (cur + 16 > parentEnd) break;
                    len = (long)ReadU64(data, cur + 8);
                    hLen = 16;
                }
                else if (rawLen == 0)
                {
                    len = parentEnd - cur;
                    hLen = 8;
                }
                else
                {
                    if (rawLen < 8) break;
                    len = rawLen;
                    hLen = 8;
                }

                if (type == target)
                {
                    if (i == path.Length - 1)
                        return (cur, len, hLen);
                    parentStart = cur + hLen;
                    parentEnd = (int)(cur + len);
                    found = true;
                    break;
                }
                if (len <= 0) break;
                cur += (int)len;
            }
            // A missing element at any level stops the search, even if a later element exists
            // elsewhere.
            if (!found) return (null, null, 0);
        }
        return (null, null, 0);
    }

    public static (int? offset, long? size, int headerSize) FindTrackByHandler(ReadOnlySpan<byte> data, int moovOffset, int moovSize, ReadOnlySpan<byte> handler)
    {
        // Assumes moov has an 8-byte header and that moovSize is its full length.
        int tOff = moovOffset + 8;
        int tEnd = moovOffset + moovSize;
        while (tOff + 8 <= tEnd)
        {
            uint rawLen = ReadU32(data, tOff);
            string type = System.Text.Encoding.Latin1.GetString(data.Slice(tOff + 4, 4));
            long tLen;
            int hLen;
            if (rawLen == 1)
            {
                if (tOff + 16 > tEnd) break;
                tLen = (long)ReadU64(data, tOff + 8);
                hLen = 16;
            }
            else if (rawLen == 0)
            {
                tLen = tEnd - tOff;
                hLen = 8;
            }
            else
            {
                if (rawLen < 8) break;
                tLen = rawLen;
                hLen = 8;
            }

            if (type == "trak")
            {
                var hdlr = FindBoxPath(data, new[] { "mdia", "hdlr" }, tOff + hLen, (int)(tOff + tLen));
                // The handler type sits at hdlr offset 16: 8 header bytes, 4 version/flags and 4
                // pre_defined. This matches the layout BuildHdlr writes.
                if (hdlr.offset != null && data.Slice(hdlr.offset.Value + 16, 4).SequenceEqual(handler))
                    return (tOff, tLen, hLen);
            }

            if (tLen <= 0) break;
            tOff += (int)tLen;
        }
        return (null, null, 0);
    }

    public static List<(uint count, uint delta)> ParseStts(ReadOnlySpan<byte> data, int offset)
    {
        // Offset is the box start. Bytes 8 to 11 are version/flags, 12 holds the entry count, and
        // the 8-byte entries begin at 16.
        int n = CheckEntryCount(data, offset + 16, ReadU32(data, offset + 12), 8);
        var entries = new List<(uint, uint)>(n);
        for (int i = 0; i < n; i++)
        {
            uint count = ReadU32(data, offset + 16 + i * 8);
            uint delta = ReadU32(data, offset + 20 + i * 8);
            entries.Add((count, delta));
        }
        return entries;
    }

    public static List<uint> ParseStsz(ReadOnlySpan<byte> data, int offset)
    {
        uint sampleSize = ReadU32(data, offset + 12);
        uint n = ReadU32(data, offset + 16);
        // A nonzero sample size at offset 12 means every sample has that size and no table
        // follows. This branch therefore expands it into n equal entries without checking n
        // against the data.
        if (sampleSize != 0)
        {
            var uniform = new List<uint>();
            for (uint i = 0; i < n; i++) uniform.Add(sampleSize);
            return uniform;
        }
        // Per-sample sizes start at 20, after version/flags, the uniform size and the count.
        int count = CheckEntryCount(data, offset + 20, n, 4);
        var sizes = new List<uint>(count);
        for (int i = 0; i < count; i++)
        {
            sizes.Add(ReadU32(data, offset + 20 + i * 4));
        }
        return sizes;
    }

    public static List<(uint firstChunk, uint spc, uint sdi)> ParseStsc(ReadOnlySpan<byte> data, int offset)
    {
        // Entries are 12 bytes: first chunk, samples per chunk and sample description index.
        int n = CheckEntryCount(data, offset + 16, ReadU32(data, offset + 12), 12);
        var entries = new List<(uint, uint, uint)>(n);
        for (int i = 0; i < n; i++)
        {
            uint fc = ReadU32(data, offset + 16 + i * 12);
            uint spc = ReadU32(data, offset + 20 + i * 12);
            uint sdi = ReadU32(data, offset + 24 + i * 12);
            entries.Add((fc, spc, sdi));
        }
        return entries;
    }

    public static List<uint> ParseStco(ReadOnlySpan<byte> data, int offset)
    {
        int n = CheckEntryCount(data, offset + 16, ReadU32(data, offset + 12), 4);
        var offsets = new List<uint>(n);
        for (int i = 0; i < n; i++)
        {
            offsets.Add(ReadU32(data, offset + 16 + i * 4));
        }
        return offsets;
    }

    public static List<ulong> ParseCo64(ReadOnlySpan<byte> data, int offset)
    {
        // co64 entries are 8-byte offsets, so the check uses 8 as the entry size.
        int n = CheckEntryCount(data, offset + 16, ReadU32(data, offset + 12), 8);
        var offsets = new List<ulong>(n);
        for (int i = 0; i < n; i++)
        {
            offsets.Add(ReadU64(data, offset + 16 + i * 8));
        }
        return offsets;
    }

    public static List<ulong> ParseChunkOffsets(ReadOnlySpan<byte> data, int sbStart, int sbEnd)
    {
        // stco is tried first, and its 32-bit values are widened so both tables return the same
        // ulong list. The method throws when neither table is found.
        var (stcoOff, _, _) = FindBox(data, "stco", sbStart, sbEnd);
        if (stcoOff != null)
        {
            var co = ParseStco(data, stcoOff.Value);
            var offsets = new List<ulong>(co.Count);
            foreach (var v in co) offsets.Add(v);
            return offsets;
        }
        var (co64Off, _, _) = FindBox(data, "co64", sbStart, sbEnd);
        if (co64Off != null)
        {
            return ParseCo64(data, co64Off.Value);
        }
        throw new InvalidOperationException("Neither stco nor co64 box found in sample table.");
    }

    public static List<(byte type, uint payloadLen, byte[] raw)> ParseNaluList(ReadOnlySpan<byte> sampleData)
    {
        var nalus = new List<(byte, uint, byte[])>();
        int pos = 0;
        while (pos + 4 <= sampleData.Length)
        {
            // Each unit has a 4-byte big-endian length prefix. Bytes 00 00 00 02 65 88 give nLen
            // 2, type 0x65 & 0x1F = 5, a 6-byte raw copy including the prefix, and a next position
            // of 6.
            uint nLen = ReadU32(sampleData, pos);
            // A unit whose length runs past the sample ends parsing, and the units already read
            // are returned without error.
            if (pos + 4 + (long)nLen > sampleData.Length) break;
            byte nType = (byte)(sampleData[pos + 4] & 0x1F);
            byte[] raw = sampleData.Slice(pos, 4 + (int)nLen).ToArray();
            nalus.Add((nType, nLen, raw));
            pos += 4 + (int)nLen;
        }
        return nalus;
    }
}
