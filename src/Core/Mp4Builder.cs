/*
 * Builds MP4 boxes as new byte arrays. BuildBox prefixes content with a big-endian size and a
 * four-byte type, and BuildFree and BuildTkhd are the two builders that do not return through it.
 * Some builders create a box from scratch (ftyp, hdlr, the sample tables, btrt, the udta
 * metadata). Others copy an existing box's content and overwrite duration or language fields at
 * fixed version-0 offsets. Nested boxes are built inside-out: children are built first and their
 * finished bytes are passed as the parent's content, as BuildStsdVideo and BuildUdtaComment do. No
 * state is shared between calls.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace LandaLio.Core;

public static class Mp4Builder
{
    public static byte[] BuildBox(string boxType, byte[] content)
    {
        // The type is encoded as Latin1 and cut to at most four bytes. A shorter type leaves the
        // remaining type bytes of the header as zero.
        var typeBytes = System.Text.Encoding.Latin1.GetBytes(boxType);
        return BuildBox(typeBytes.AsSpan(0, Math.Min(4, typeBytes.Length)), content);
    }

    public static byte[] BuildBox(ReadOnlySpan<byte> boxTypeBytes, byte[] content)
    {
        // The size covers the 8-byte header plus the content, so 16 bytes of content give a size
        // of 24. Content longer than the uint range is not handled here.
        var size = (uint)(8 + content.Length);
        var result = new byte[size];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0, 4), size);
        boxTypeBytes.Slice(0, Math.Min(4, boxTypeBytes.Length)).CopyTo(result.AsSpan(4, 4));
        Buffer.BlockCopy(content, 0, result, 8, content.Length);
        return result;
    }

    /// <summary>
    /// With the defaults, the content is the 4-byte brand, a 4-byte minor version and a
    /// 16-character compatible list (four brands). That is 24 bytes, making a 32-byte box. The
    /// strings are copied as given, so their lengths should be multiples of four.
    /// </summary>
    public static byte[] BuildFtyp(string brand = "isom", uint minorVersion = 512, string compatible = "isomiso2avc1mp41")
    {
        var brandBytes = System.Text.Encoding.Latin1.GetBytes(brand);
        var compBytes = System.Text.Encoding.Latin1.GetBytes(compatible);
        var content = new byte[brandBytes.Length + 4 + compBytes.Length];
        Buffer.BlockCopy(brandBytes, 0, content, 0, brandBytes.Length);
        BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(brandBytes.Length, 4), minorVersion);
        Buffer.BlockCopy(compBytes, 0, content, brandBytes.Length + 4, compBytes.Length);
        return BuildBox("ftyp", content);
    }

    /// <summary>
    /// Returns an empty free box: only the size 8 and the type, with no content.
    /// </summary>
    public static byte[] BuildFree()
    {
        var result = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(0, 4), 8);
        System.Text.Encoding.Latin1.GetBytes("free", 0, 4, result, 4);
        return result;
    }

    public static byte[] BuildMvhd(ReadOnlySpan<byte> originalContent, uint durationMs)
    {
        // Copies the span so the caller's data is left unchanged. The content must be at least 20
        // bytes, or the write below throws.
        var content = originalContent.ToArray();
        // Duration is at offset 16 within mvhd content for v0
        BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(16, 4), durationMs);
        return BuildBox("mvhd", content);
    }

    public static byte[] BuildMdhd(ReadOnlySpan<byte> originalContent, uint? duration = null, ushort? language = null)
    {
        // Each field is overwritten only when its argument is given, so passing neither rebuilds
        // the box with its content unchanged.
        var content = originalContent.ToArray();
        // Duration at offset 16 for v0, language at offset 20
        if (duration.HasValue)
        {
            BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(16, 4), duration.Value);
        }
        if (language.HasValue)
        {
            BinaryPrimitives.WriteUInt16BigEndian(content.AsSpan(20, 2), language.Value);
        }
        return BuildBox("mdhd", content);
    }

    /// <summary>
    /// Unlike the other builders, this takes and returns the whole box including its header, so the
    /// result is not wrapped again by BuildBox.
    /// </summary>
    public static byte[] BuildTkhd(ReadOnlySpan<byte> originalData, uint? durationMs = null)
    {
        var data = originalData.ToArray();
        // Duration at offset 28 within a whole v0 tkhd box (8-byte box header + 20 bytes of fields)
        if (durationMs.HasValue)
        {
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(28, 4), durationMs.Value);
        }
        return data;
    }

    public static byte[] BuildHdlr(ReadOnlySpan<byte> handlerType, string name)
    {
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        // BinaryWriter writes little-endian, but these values are zero, so byte order does not
        // affect the output.
        writer.Write(0u); // version(1) + flags(3) = 0
        writer.Write(0u); // pre_defined = 0
        // The handler type is written at whatever length the span has. FindTrackByHandler reads it
        // back as the four bytes at box offset 16.
        writer.Write(handlerType.ToArray()); // handlerType (4)
        writer.Write(new byte[12]); // reserved (12 bytes of zeros)
        // The name is written as UTF-8 and ends with a zero byte, so it must not contain a zero
        // byte itself.
        writer.Write(nameBytes);
        writer.Write((byte)0); // null terminator
        return BuildBox("hdlr", ms.ToArray());
    }

    public static byte[] BuildStts(IReadOnlyList<(uint count, uint delta)> entries)
    {
        using var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[8];
        // The full box is version/flags zero, the entry count, then one 8-byte pair per entry. Two
        // entries therefore give 8 + 16 = 24 bytes of content and a 32-byte box.
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), (uint)entries.Count);
        ms.Write(header);

        Span<byte> entryBuf = stackalloc byte[8];
        foreach (var (count, delta) in entries)
        {
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf.Slice(0, 4), count);
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf.Slice(4, 4), delta);
            ms.Write(entryBuf);
        }
        return BuildBox("stts", ms.ToArray());
    }

    public static byte[] BuildStsc(IReadOnlyList<(uint firstChunk, uint spc, uint sdi)> entries)
    {
        using var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[8];
        // Each entry takes 12 bytes, in the same column order that ParseStsc reads back.
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), (uint)entries.Count);
        ms.Write(header);

        Span<byte> entryBuf = stackalloc byte[12];
        foreach (var (fc, spc, sdi) in entries)
        {
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf.Slice(0, 4), fc);
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf.Slice(4, 4), spc);
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf.Slice(8, 4), sdi);
            ms.Write(entryBuf);
        }
        return BuildBox("stsc", ms.ToArray());
    }

    public static byte[] BuildStsz(IReadOnlyList<uint> sampleSizes)
    {
        using var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0);
        // Writing every size explicitly keeps the table valid even when all samples are the same
        // size. ParseStsz expands a nonzero uniform size into the same list form.
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), 0); // sampleSize = 0 means variable
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(8, 4), (uint)sampleSizes.Count);
        ms.Write(header);

        Span<byte> entryBuf = stackalloc byte[4];
        foreach (uint size in sampleSizes)
        {
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf, size);
            ms.Write(entryBuf);
        }
        return BuildBox("stsz", ms.ToArray());
    }

    public static byte[] BuildStco(IReadOnlyList<uint> offsets)
    {
        using var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[8];
        // Offsets are 32-bit only. Callers with chunk offsets above the uint range would need a
        // co64 table, and no builder for that is shown here.
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0);
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), (uint)offsets.Count);
        ms.Write(header);

        Span<byte> entryBuf = stackalloc byte[4];
        foreach (uint offset in offsets)
        {
            BinaryPrimitives.WriteUInt32BigEndian(entryBuf, offset);
            ms.Write(entryBuf);
        }
        return BuildBox("stco", ms.ToArray());
    }

    public static byte[] BuildStsdVideo(byte[] fixedFields, byte[] avcc, byte[] colr, byte[] pasp, byte[] btrt)
    {
        // Build avc1 box content: fixed_fields + avcc + colr + pasp + btrt
        using var avc1Content = new MemoryStream();
        // The fixed fields go first so that the child boxes follow the sample-entry fields. The
        // avcc, colr, pasp and btrt arguments must already be complete boxes with their own
        // headers.
        avc1Content.Write(fixedFields);
        avc1Content.Write(avcc);
        // colr and pasp are optional and are skipped when null or empty.
        if (colr != null && colr.Length > 0) avc1Content.Write(colr);
        if (pasp != null && pasp.Length > 0) avc1Content.Write(pasp);
        avc1Content.Write(btrt);
        var avc1 = BuildBox("avc1", avc1Content.ToArray());

        // Build stsd: version+flags(4) + entry_count(4)=1 + avc1
        using var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(0, 4), 0);  // version+flags
        // Only one sample entry is ever written, so the whole stsd holds just this avc1.
        BinaryPrimitives.WriteUInt32BigEndian(header.Slice(4, 4), 1);  // entry count
        ms.Write(header);
        ms.Write(avc1);
        return BuildBox("stsd", ms.ToArray());
    }

    public static byte[] BuildAvcc(ReadOnlySpan<byte> originalContent, bool addHighExt = true)
    {
        if (addHighExt)
        {
            // When addHighExt is set, four extension bytes are appended after the original record,
            // so the content grows by 4. With it off, the record is copied unchanged.
            var content = new byte[originalContent.Length + 4];
            originalContent.CopyTo(content);
            content[content.Length - 4] = 0xFD; // chroma_format_idc | 0xFC
            content[content.Length - 3] = 0xF8; // bit_depth_luma_minus8 | 0xF8
            content[content.Length - 2] = 0xF8; // bit_depth_chroma_minus8 | 0xF8
            content[content.Length - 1] = 0x00; // num_of_sequence_parameter_set_ext
            return BuildBox("avcC", content);
        }
        return BuildBox("avcC", originalContent.ToArray());
    }

    public static byte[] BuildBtrt(uint bufferSizeDb, uint maxBitrate, uint avgBitrate)
    {
        // Three big-endian uint32 fields give 12 bytes of content and a 20-byte box.
        var content = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(0, 4), bufferSizeDb);
        BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(4, 4), maxBitrate);
        BinaryPrimitives.WriteUInt32BigEndian(content.AsSpan(8, 4), avgBitrate);
        return BuildBox("btrt", content);
    }

    public static byte[] BuildUdtaComment(string comment)
    {
        var commentBytes = System.Text.Encoding.UTF8.GetBytes(comment);
        // data box: type(4)=1 + flags(4) + text
        var dataContent = new byte[8 + commentBytes.Length];
        // The data box content is a type indicator of 1, a zero field, then the raw UTF-8 text
        // with no terminator. An empty comment gives 8 bytes of content.
        BinaryPrimitives.WriteUInt32BigEndian(dataContent.AsSpan(0, 4), 1); // type = UTF8
        BinaryPrimitives.WriteUInt32BigEndian(dataContent.AsSpan(4, 4), 0); // flags
        Buffer.BlockCopy(commentBytes, 0, dataContent, 8, commentBytes.Length);
        var dataBox = BuildBox("data", dataContent);

        // ©cmt box wraps data box
        var cmtBox = BuildBox(new byte[] { 0xA9, 0x63, 0x6D, 0x74 }, dataBox);

        // ilst box wraps cmt box
        var ilstBox = BuildBox("ilst", cmtBox);

        // meta box: version/flags(4) + hdlr + ilst
        var hdlrBytes = new byte[25];
        System.Text.Encoding.Latin1.GetBytes("mdirappl", 0, 8, hdlrBytes, 8);
        var hdlrBox = BuildBox("hdlr", hdlrBytes);

        var metaContent = new byte[4 + hdlrBox.Length + ilstBox.Length];
        // The first four bytes of metaContent stay zero as the meta version and flags, so hdlr
        // starts at offset 4 and ilst follows it.
        Buffer.BlockCopy(hdlrBox, 0, metaContent, 4, hdlrBox.Length); // skip version(1)+flags(3)
        Buffer.BlockCopy(ilstBox, 0, metaContent, 4 + hdlrBox.Length, ilstBox.Length);
        var metaBox = BuildBox("meta", metaContent);

        // The nesting ends as udta > meta > (hdlr, ilst > cmt > data). Each level's size is
        // computed by BuildBox from the finished child.
        return BuildBox("udta", metaBox);
    }
}
