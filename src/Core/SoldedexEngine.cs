/*
 * Rewrites an H.264 MP4 into a new file in which the video track lists multiplier − 1 zero-byte
 * samples after each real one, and every real sample's bytes are copied unchanged. Transform reads
 * the whole input and locates each track's samples by chunk through LocateSamples. It rebuilds the
 * video sample tables from per-sample lists made by Expand, WithGhosts and Runs, then packs every
 * chunk into one mdat right after a new ftyp and free box. Other tracks are copied by Rebuild with
 * only their chunk offsets swapped, and a new moov is written last. With qualityGuard set, Verify
 * reads the output back and checks sample counts, duration and the real samples' bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandaLio.Core;

/// <summary>
/// Rebuilds an H.264 MP4 so that multiplier − 1 empty "ghost" samples follow every real frame.
/// The picture data and the track's duration stay as they are; only the sample tables change.
/// </summary>
public static class SoldedexEngine
{
    /// <summary>
    /// The handler type that ReadVideoTrack uses to pick the video track, and the one written into
    /// the rebuilt hdlr.
    /// </summary>
    private static readonly byte[] Vide = System.Text.Encoding.Latin1.GetBytes("vide");

    /// <summary>The licence key is accepted for the window's call; no key is made or checked.</summary>
    public static SoldedexStats Transform(string inputPath, string outputPath, int multiplier, string licenseKey,
        bool qualityGuard, Action<string, double> progress)
    {
        // A multiplier of 1 adds no ghosts. Zero or less is refused before the input is read, so
        // no output file is created.
        if (multiplier < 1)
            throw new ArgumentOutOfRangeException(nameof(multiplier), "The multiplier must be 1 or more.");

        // Progress is reported at fixed, ascending fractions: 0, 0.2, 0.5, then 0.8 only when
        // verifying, and 1.0.
        progress("Reading video", 0.0);
        // The whole input is held in memory, and every position below is an index into this array.
        byte[] d = File.ReadAllBytes(inputPath);
        var (moovPos, moovSize, _) = Mp4Parser.FindBox(d, "moov");
        if (moovPos == null || moovSize == null)
            throw new InvalidDataException("Not an MP4 file: no moov box.");
        int moov = moovPos.Value, moovEnd = moov + (int)moovSize.Value;
        var video = ReadVideoTrack(d, moov, (int)moovSize.Value);

        // Sizes follow the order in which LocateSamples hands out samples, which is stsz order.
        var sizes = video.Samples.Select(s => s.size).ToList();
        var stts = Mp4Parser.ParseStts(d, Box(d, "stts", video.StblStart, video.StblEnd));
        // Expand gives one decode delta per sample; for example, an stts entry (30, 512) becomes
        // thirty 512s.
        var deltas = Expand(stts);
        // ctts and stss are optional; a null position leaves the matching rebuilt box out of stbl.
        var (cttsPos, _, _) = Mp4Parser.FindBox(d, "ctts", video.StblStart, video.StblEnd);
        var (stssPos, _, _) = Mp4Parser.FindBox(d, "stss", video.StblStart, video.StblEnd);
        // Counts only samples reached through the chunk tables, which can be fewer than stsz lists
        // if the chunks run out first.
        int original = sizes.Count;
        // The input duration in media ticks, which Verify expects the output's stts to sum to.
        long durationTicks = deltas.Sum(x => (long)x);

        progress("Building ghost frames", 0.2);
        // Ghosts are empty and take an equal share of the real frame's delta; the real frame keeps
        // the rest of it and its own composition offset.
        uint m = (uint)multiplier;
        // Real sizes are kept and every ghost gets size 0, so ghosts add no bytes to any chunk.
        var newSizes = WithGhosts(sizes, original, multiplier, size => size, _ => 0);
        // Ghost shares are rounded down and the real frame takes the remainder, so each frame's
        // deltas still sum to its original delta. With delta 512 and m 10, each ghost gets 51 (459
        // in all) and the real frame gets 53. A delta smaller than m gives the ghosts 0 and leaves
        // the whole delta on the real frame.
        var newStts = Runs(WithGhosts(deltas, original, multiplier, delta => delta - delta / m * (m - 1), delta => delta / m));
        long newDuration = newStts.Sum(e => (long)e.count * e.delta);
        // ctts has the same (count, value) layout as stts, so it is read with ParseStts. Real
        // frames keep their offsets and ghosts get 0.
        var newCtts = cttsPos == null ? null
            : Runs(WithGhosts(Expand(Mp4Parser.ParseStts(d, cttsPos.Value)), original, multiplier, offset => offset, _ => 0));
        // stss holds 1-based sync sample numbers in stco's layout, so ParseStco reads it. Sample n
        // becomes (n − 1) × m + 1; with m 10, sample 1 stays 1 and sample 4 becomes 31.
        var newStss = stssPos == null ? null
            : Mp4Parser.ParseStco(d, stssPos.Value).Select(n => (n - 1) * (uint)multiplier + 1).ToList();

        // Every track's chunks are written in their original order, so the interleaving is kept.
        var tracks = new List<(int pos, int len, List<(int chunk, long offset, uint size)> samples)>();
        // Tracks are kept in moov order; a track's index in this list is the track number used by
        // chunks and newOffsets.
        foreach (var (type, pos, len) in Children(d, moov + 8, moovEnd))
        {
            if (type != "trak") continue;
            var (tStbl, tStblLen, _) = Mp4Parser.FindBoxPath(d, new[] { "mdia", "minf", "stbl" }, pos + 8, pos + len);
            // A trak without an mdia/minf/stbl path is left out of tracks, and so out of the
            // output.
            if (tStbl == null || tStblLen == null) continue;
            // The video track reuses the samples already located, so its chunks match
            // video.Samples exactly.
            tracks.Add((pos, len, pos == video.TrakPos ? video.Samples : LocateSamples(d, tStbl.Value + 8, tStbl.Value + (int)tStblLen.Value)));
        }
        // Each track's samples are grouped by chunk. A chunk takes its first sample's offset and
        // the sum of its sample sizes, and all chunks are then sorted by input offset, which is
        // also the order they are written in.
        var chunks = tracks.SelectMany((t, ti) => t.samples.GroupBy(s => s.chunk)
                .Select(g => (track: ti, chunk: g.Key, offset: g.First().offset, length: g.Sum(s => (long)s.size))))
            .OrderBy(c => c.offset).ToList();

        byte[] ftyp = Mp4Builder.BuildFtyp();
        byte[] free = Mp4Builder.BuildFree();
        // Chunk data starts after the new ftyp and free boxes and the 8-byte mdat header.
        long mdatStart = ftyp.Length + free.Length + 8;
        // There is one slot per chunk, sized from the 0-based chunk number of the track's last
        // sample; a track with no samples gets an empty table.
        var newOffsets = tracks.Select(t => new uint[t.samples.Count == 0 ? 0 : t.samples[^1].chunk + 1]).ToList();
        long at = mdatStart;
        foreach (var c in chunks)
        {
            // Chunks are packed back to back, so each new offset is the running total of the chunk
            // lengths before it, cast to a 32-bit stco value.
            newOffsets[c.track][c.chunk] = (uint)at;
            at += c.length;
        }

        // The video sample entry: the fixed VisualSampleEntry fields (78 bytes), then its child boxes.
        int avc1 = video.Avc1, avc1End = avc1 + (int)Mp4Parser.ReadU32(d, avc1);
        // These are the 78 fixed bytes after the 8-byte entry header; width and height sit at 24
        // and 26 within them.
        byte[] fixedFields = d[(avc1 + 8)..(avc1 + 86)];
        // avcC is looked for only among the child boxes that follow the fixed fields.
        int avcC = Box(d, "avcC", avc1 + 86, avc1End);
        byte[] avccContent = d[(avcC + 8)..(avcC + (int)Mp4Parser.ReadU32(d, avcC))];
        // Byte 1 of the AVC decoder configuration record is the profile indication.
        byte profile = avccContent[1];
        // The pattern binds before &&, so HasHighExtension runs only for profiles 100, 110, 122
        // and 144. The result is passed to BuildAvcc.
        bool addHighExt = profile is 100 or 110 or 122 or 144 && !HasHighExtension(avccContent);
        uint width = Mp4Parser.ReadU16(fixedFields, 24), height = Mp4Parser.ReadU16(fixedFields, 26);

        int mdhd = Box(d, "mdhd", video.MdiaStart, video.MdiaEnd);
        uint timescale = Mp4Parser.ReadU32(d, mdhd + 20);
        int mvhd = Box(d, "mvhd", moov + 8, moovEnd);
        uint movieTimescale = Mp4Parser.ReadU32(d, mvhd + 20);
        // Converts the new media duration into movie units; for example, 15360 ticks at a
        // timescale of 15360 with a movie timescale of 1000 gives 1000.
        uint trackDuration = (uint)(newDuration * movieTimescale / timescale);

        // stbl is laid out as stsd, stts, optional ctts, optional stss, stsc, stsz and stco. colr
        // and pasp are copied only if present, and btrt comes from the real frames alone. ctts
        // keeps the input's version byte and stss gets version 0. Each stsc samples-per-chunk
        // count is multiplied by m, because every chunk now also holds its real samples' ghosts.
        var stbl = Concat(
            Mp4Builder.BuildStsdVideo(fixedFields, Mp4Builder.BuildAvcc(avccContent, addHighExt),
                Slice(d, "colr", avc1 + 86, avc1End), Slice(d, "pasp", avc1 + 86, avc1End),
                Btrt(sizes, deltas, timescale)),
            Mp4Builder.BuildStts(newStts),
            newCtts == null ? Array.Empty<byte>() : Relabel("ctts", Mp4Builder.BuildStts(newCtts), d[cttsPos!.Value + 8]),
            newStss == null ? Array.Empty<byte>() : Relabel("stss", Mp4Builder.BuildStco(newStss), 0),
            Mp4Builder.BuildStsc(Mp4Parser.ParseStsc(d, Box(d, "stsc", video.StblStart, video.StblEnd))
                .Select(e => (e.firstChunk, e.spc * (uint)multiplier, e.sdi)).ToList()),
            Mp4Builder.BuildStsz(newSizes),
            Mp4Builder.BuildStco(newOffsets[tracks.FindIndex(t => t.pos == video.TrakPos)]));
        // Of the input's minf children, only vmhd and dinf are copied, followed by the new stbl.
        var minf = Concat(Slice(d, "vmhd", video.MinfStart, video.MinfEnd), Slice(d, "dinf", video.MinfStart, video.MinfEnd),
            Mp4Builder.BuildBox("stbl", stbl));
        // mdhd keeps its fields apart from the new duration, and the handler is rewritten as vide
        // named VideoHandler.
        var mdia = Concat(
            Mp4Builder.BuildMdhd(d.AsSpan(mdhd + 8, (int)Mp4Parser.ReadU32(d, mdhd) - 8), (uint)newDuration),
            Mp4Builder.BuildHdlr(Vide, "VideoHandler"),
            Mp4Builder.BuildBox("minf", minf));
        // tkhd gets the duration in movie units and edts is copied if present; no other trak
        // children are kept.
        var trak = Mp4Builder.BuildBox("trak", Concat(
            Mp4Builder.BuildTkhd(Slice(d, "tkhd", video.TrakPos + 8, video.TrakEnd), trackDuration),
            Slice(d, "edts", video.TrakPos + 8, video.TrakEnd),
            Mp4Builder.BuildBox("mdia", mdia)));

        // movieDuration starts at the video track's duration and rises to the longest tkhd
        // duration among the other tracks.
        var otherTraks = new List<byte[]>();
        uint movieDuration = trackDuration;
        for (int t = 0; t < tracks.Count; t++)
        {
            if (tracks[t].pos == video.TrakPos) continue;
            var offsets = newOffsets[t];
            // Rebuild walks mdia/minf/stbl and swaps stco or co64 for a 32-bit stco holding the
            // offsets computed above; every other box is copied byte for byte.
            otherTraks.Add(Rebuild(d, tracks[t].pos, tracks[t].len, new[] { "mdia", "minf", "stbl" }, 0,
                type => type is "stco" or "co64" ? Mp4Builder.BuildStco(offsets) : null));
            int tkhd = Box(d, "tkhd", tracks[t].pos + 8, tracks[t].pos + tracks[t].len);
            // The tkhd duration is read at offset 28, past the header, version/flags, creation and
            // modification times, track ID and a reserved field.
            movieDuration = Math.Max(movieDuration, Mp4Parser.ReadU32(d, tkhd + 28));
        }
        // The new moov holds mvhd, then the video trak, then the other traks in their input order,
        // then a udta comment naming the multiplier. No other moov children of the input are
        // carried over.
        var newMoov = Mp4Builder.BuildBox("moov", Concat(
            Mp4Builder.BuildMvhd(d.AsSpan(mvhd + 8, (int)Mp4Parser.ReadU32(d, mvhd) - 8), movieDuration),
            trak,
            Concat(otherTraks.ToArray()),
            Mp4Builder.BuildUdtaComment($"Soldedex master: {multiplier}x frames declared")));

        progress("Writing output", 0.5);
        // FileMode.Create replaces any file already at outputPath.
        using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
        {
            fs.Write(ftyp);
            fs.Write(free);
            var mdatHeader = new byte[8];
            // The mdat size counts its own 8-byte header plus all chunk bytes.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(mdatHeader, (uint)(at - mdatStart + 8));
            System.Text.Encoding.Latin1.GetBytes("mdat", 0, 4, mdatHeader, 4);
            fs.Write(mdatHeader);
            // Chunks are copied in the same sorted order that assigned their new offsets, so the
            // stco values line up.
            foreach (var c in chunks)
                fs.Write(d, (int)c.offset, (int)c.length);
            // moov comes after mdat because the chunk offsets were fixed before moov's size was
            // known; putting moov first would shift every chunk.
            fs.Write(newMoov);
        }

        // Without qualityGuard, the stats report the check as not passed.
        bool passed = false;
        if (qualityGuard)
        {
            progress("Verifying output", 0.8);
            // The output is read back from disk, so Verify checks the bytes actually written.
            passed = Verify(d, video.Samples, File.ReadAllBytes(outputPath), multiplier, durationTicks);
        }

        long inputSize = d.LongLength, outputSize = new FileInfo(outputPath).Length;
        int declared = original * multiplier;
        // For the test sample of 30 frames over 1 s with m 10, this gives 30 fps before and 300
        // after.
        double seconds = (double)newDuration / timescale;
        double fpsBefore = seconds > 0 ? original / seconds : 0, fps = seconds > 0 ? declared / seconds : 0;
        // Each other track is named by its hdlr handler type, such as soun.
        var carried = tracks.Where(t => t.pos != video.TrakPos).Select(t => Handler(d, t.pos, t.len)).ToList();
        string details = string.Join("\n",
            $"avc1 {width}x{height}, profile {profile}",
            $"Timescale: {timescale}",
            $"Real frames: {original}, ghost frames: {declared - original}",
            $"FPS: {fpsBefore:F2} -> {fps:F2}",
            $"Tracks carried over: {(carried.Count == 0 ? "none" : string.Join(", ", carried))}");

        progress("Done", 1.0);
        return new SoldedexStats(inputPath, outputPath, inputSize, outputSize, outputSize - inputSize,
            original, declared, declared - original, multiplier, fps, seconds, passed, details);
    }

    private record VideoTrack(int TrakPos, int TrakEnd, int MdiaStart, int MdiaEnd, int MinfStart, int MinfEnd,
        int StblStart, int StblEnd, int Avc1, List<(int chunk, long offset, uint size)> Samples);

    /// <summary>Finds the video track as the window's LoadVideoFile does and locates its samples.</summary>
    private static VideoTrack ReadVideoTrack(byte[] d, int moov, int moovSize)
    {
        // FindTrackByHandler and FindBoxPath give box starts; the + 8 steps skip an 8-byte header
        // to reach the children.
        var (trak, trakSize, _) = Mp4Parser.FindTrackByHandler(d, moov, moovSize, Vide);
        if (trak == null || trakSize == null)
            throw new InvalidDataException("The file has no video track.");
        int tEnd = trak.Value + (int)trakSize.Value;
        var (mdia, mdiaSize, _) = Mp4Parser.FindBoxPath(d, new[] { "mdia" }, trak.Value + 8, tEnd);
        var (minf, minfSize, _) = Mp4Parser.FindBoxPath(d, new[] { "mdia", "minf" }, trak.Value + 8, tEnd);
        var (stbl, stblSize, _) = Mp4Parser.FindBoxPath(d, new[] { "mdia", "minf", "stbl" }, trak.Value + 8, tEnd);
        if (mdia == null || minf == null || stbl == null)
            throw new InvalidDataException("The video track has no sample table.");
        int sStart = stbl.Value + 8, sEnd = stbl.Value + (int)stblSize!.Value;
        // The first sample entry follows the stsd's version, flags and entry count.
        int avc1 = Box(d, "stsd", sStart, sEnd) + 16;
        // Only the first sample entry is checked, and anything but avc1 is refused.
        if (System.Text.Encoding.Latin1.GetString(d, avc1 + 4, 4) != "avc1")
            throw new InvalidDataException("The video is not H.264 (avc1).");
        // The ranges stored are content ranges, after each box's header, ready for FindBox and
        // Slice.
        return new VideoTrack(trak.Value, tEnd, mdia.Value + 8, mdia.Value + (int)mdiaSize!.Value,
            minf.Value + 8, minf.Value + (int)minfSize!.Value, sStart, sEnd, avc1, LocateSamples(d, sStart, sEnd));
    }

    /// <summary>Each sample's chunk (0-based), file offset and size, from stsc, stsz and stco or co64.</summary>
    internal static List<(int chunk, long offset, uint size)> LocateSamples(byte[] d, int sbStart, int sbEnd)
    {
        // stsz gives one size per sample; an stsz with one shared size repeats it for every
        // sample.
        var sizes = Mp4Parser.ParseStsz(d, Box(d, "stsz", sbStart, sbEnd));
        var stsc = Mp4Parser.ParseStsc(d, Box(d, "stsc", sbStart, sbEnd));
        var chunkOffsets = Mp4Parser.ParseChunkOffsets(d, sbStart, sbEnd);
        var samples = new List<(int, long, uint)>(sizes.Count);
        int s = 0;
        // Chunks are walked in order and samples are handed out in stsz order; the loop stops when
        // either list runs out.
        for (int c = 0; c < chunkOffsets.Count && s < sizes.Count; c++)
        {
            // The last stsc entry starting at or before this chunk (1-based) gives its sample count.
            uint spc = 0;
            // The break relies on entries being in ascending firstChunk order. With entries (1, 4)
            // and (3, 2), chunks 1 and 2 hold four samples each and chunk 3 onward hold two.
            foreach (var e in stsc)
            {
                if (e.firstChunk > c + 1) break;
                spc = e.spc;
            }
            long pos = (long)chunkOffsets[c];
            // A chunk's samples are contiguous, so each sample starts where the previous one ends.
            for (uint k = 0; k < spc && s < sizes.Count; k++, s++)
            {
                samples.Add((c, pos, sizes[s]));
                pos += sizes[s];
            }
        }
        return samples;
    }

    /// <summary>
    /// Re-reads the written file: the video track declares original × multiplier samples, its stts
    /// sums to the input's duration, and each real sample equals the input's and splits into NAL units.
    /// </summary>
    private static bool Verify(byte[] input, List<(int chunk, long offset, uint size)> inputSamples, byte[] output,
        int multiplier, long durationTicks)
    {
        // A missing box deeper in the output throws from ReadVideoTrack or Box rather than
        // returning false.
        var (moov, moovSize, _) = Mp4Parser.FindBox(output, "moov");
        if (moov == null || moovSize == null) return false;
        var video = ReadVideoTrack(output, moov.Value, (int)moovSize.Value);
        // The expected count is the input's located samples times the multiplier.
        if (video.Samples.Count != inputSamples.Count * multiplier) return false;
        var stts = Mp4Parser.ParseStts(output, Box(output, "stts", video.StblStart, video.StblEnd));
        if (stts.Sum(e => (long)e.count * e.delta) != durationTicks) return false;
        for (int i = 0; i < inputSamples.Count; i++)
        {
            var (_, inOff, inSize) = inputSamples[i];
            // Real samples sit at positions 0, m, 2m and so on; the ghosts between them are not
            // compared.
            var (_, outOff, outSize) = video.Samples[i * multiplier];
            var sample = output.AsSpan((int)outOff, (int)outSize);
            if (!sample.SequenceEqual(input.AsSpan((int)inOff, (int)inSize))) return false;
            // Each NAL unit is counted with a 4-byte length prefix; the prefixes plus payloads
            // must fill the sample exactly.
            if (Mp4Parser.ParseNaluList(sample).Sum(n => 4L + n.payloadLen) != outSize) return false;
        }
        return true;
    }

    /// <summary>btrt from the real samples: the largest sample, the peak bits in any one second, the average bit rate.</summary>
    private static byte[] Btrt(List<uint> sizes, List<uint> deltas, uint timescale)
    {
        // Bytes are bucketed by the whole second of each sample's decode time; with timescale
        // 15360, a sample at dts 20000 falls into second 1.
        var perSecond = new Dictionary<long, long>();
        long dts = 0, total = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            long second = dts / timescale;
            perSecond[second] = perSecond.GetValueOrDefault(second) + sizes[i];
            total += sizes[i];
            // A missing delta counts as 0, so samples past the end of stts stay at the last time.
            dts += i < deltas.Count ? deltas[i] : 0;
        }
        double seconds = (double)dts / timescale;
        // avg is bits per second over the whole decode span, and 0 when that span is empty.
        uint avg = seconds > 0 ? (uint)(total * 8 / seconds) : 0;
        uint max = perSecond.Count == 0 ? 0 : (uint)(perSecond.Values.Max() * 8);
        // The maximum rate passed on is never below the average.
        return Mp4Builder.BuildBtrt(sizes.Count == 0 ? 0 : sizes.Max(), Math.Max(max, avg), avg);
    }

    /// <summary>True when the avcC record already carries the High-profile fields after its SPS and PPS lists.</summary>
    private static bool HasHighExtension(byte[] avcc)
    {
        // Bytes 0 to 4 are version, profile, compatibility, level and length size. The low five
        // bits of byte 5 count the SPS entries, each a 2-byte length followed by its data. A PPS
        // count byte and the PPS entries come after, in the same form.
        int pos = 6;
        for (int i = 0; i < (avcc[5] & 0x1F); i++) pos += 2 + Mp4Parser.ReadU16(avcc, pos);
        int pps = avcc[pos++];
        for (int i = 0; i < pps; i++) pos += 2 + Mp4Parser.ReadU16(avcc, pos);
        // Any bytes left after the PPS list are taken to be the High-profile extension.
        return pos < avcc.Length;
    }

    /// <summary>Copies a box, rebuilding the containers on path and letting replace swap children at its end.</summary>
    private static byte[] Rebuild(byte[] d, int pos, int len, string[] path, int depth, Func<string, byte[]?> replace)
    {
        var parts = new List<byte[]>();
        foreach (var (type, p, l) in Children(d, pos + 8, pos + len))
        {
            // Every child matching the next path step is rebuilt, so duplicate boxes along the
            // path are all handled.
            if (depth < path.Length && type == path[depth])
                parts.Add(Rebuild(d, p, l, path, depth + 1, replace));
            else
                parts.Add((depth == path.Length ? replace(type) : null) ?? d[p..(p + l)]);
        }
        // The box keeps its type from the input header and gets a new size from BuildBox.
        return Mp4Builder.BuildBox(d.AsSpan(pos + 4, 4), Concat(parts.ToArray()));
    }

    /// <summary>The child boxes between start and end, with the same size rules as Mp4Parser.FindBox.</summary>
    private static IEnumerable<(string type, int pos, int len)> Children(byte[] d, int start, int end)
    {
        int o = start;
        while (o + 8 <= end)
        {
            uint raw = Mp4Parser.ReadU32(d, o);
            // A size field of 1 means a 64-bit size follows the type, and 0 means the box runs to
            // end.
            long len = raw == 1 ? (long)Mp4Parser.ReadU64(d, o + 8) : raw == 0 ? end - o : raw;
            // A size under 8, or one that reaches past end, ends the scan instead of throwing.
            if (len < 8 || o + len > end) yield break;
            yield return (System.Text.Encoding.Latin1.GetString(d, o + 4, 4), o, (int)len);
            o += (int)len;
        }
    }

    private static string Handler(byte[] d, int trak, int len)
    {
        int hdlr = Mp4Parser.FindBoxPath(d, new[] { "mdia", "hdlr" }, trak + 8, trak + len).offset ?? -1;
        // The handler type sits 16 bytes into hdlr, after the header, version/flags and a 4-byte
        // pre-defined field.
        return hdlr < 0 ? "unknown" : System.Text.Encoding.Latin1.GetString(d, hdlr + 16, 4);
    }

    /// <summary>
    /// Unlike Slice, a missing box is an error here, and the message names the box type.
    /// </summary>
    private static int Box(byte[] d, string type, int start, int end) =>
        Mp4Parser.FindBox(d, type, start, end).offset ?? throw new InvalidDataException($"The file has no {type} box where one is needed.");

    /// <summary>The whole box of that type, or an empty array when there is none.</summary>
    private static byte[] Slice(byte[] d, string type, int start, int end)
    {
        var (pos, size, _) = Mp4Parser.FindBox(d, type, start, end);
        // An empty array lets Concat leave the box out of its parent.
        return pos == null || size == null ? Array.Empty<byte>() : d[pos.Value..(pos.Value + (int)size.Value)];
    }

    /// <summary>A box built by a helper of the same layout, given its own type and version.</summary>
    private static byte[] Relabel(string type, byte[] box, byte version)
    {
        // The array range makes a copy without the 8-byte header, so setting the version leaves
        // box unchanged; BuildBox then writes a header with the new type.
        var content = box[8..];
        content[0] = version;
        return Mp4Builder.BuildBox(type, content);
    }

    /// <summary>Each of the first count values followed by multiplier − 1 ghost values; missing values read as 0.</summary>
    private static List<uint> WithGhosts(List<uint> values, int count, int multiplier, Func<uint, uint> real, Func<uint, uint> ghost)
    {
        // For values [512, 512] with m 3, the result runs real, ghost, ghost, real, ghost, ghost.
        // count, not values.Count, fixes the length.
        var result = new List<uint>(count * multiplier);
        for (int i = 0; i < count; i++)
        {
            uint value = i < values.Count ? values[i] : 0;
            result.Add(real(value));
            for (int g = 1; g < multiplier; g++) result.Add(ghost(value));
        }
        return result;
    }

    /// <summary>A run-length table (stts or ctts) as one value per sample.</summary>
    private static List<uint> Expand(List<(uint count, uint delta)> runs) =>
        runs.SelectMany(e => Enumerable.Repeat(e.delta, (int)e.count)).ToList();

    /// <summary>
    /// Merges neighbouring equal values into (count, value) runs. With m 10 and a constant delta of
    /// 512, each real frame yields (1, 53) and (9, 51), so there are two runs per frame.
    /// </summary>
    private static List<(uint count, uint delta)> Runs(List<uint> values)
    {
        var runs = new List<(uint count, uint delta)>();
        foreach (var v in values)
        {
            if (runs.Count > 0 && runs[^1].delta == v) runs[^1] = (runs[^1].count + 1, v);
            else runs.Add((1, v));
        }
        return runs;
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
