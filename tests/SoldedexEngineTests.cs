using System.Buffers.Binary;
using System.Text;
using LandaLio.Core;
using Xunit;

namespace LandaLio.Tests;

public class SoldedexEngineTests : IDisposable
{
    // 64×48, 1 s at 30 fps, x264 High with B-frames (ctts and stss), and a short AAC track.
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "Data", "sample.mp4");
    private readonly string _dir = Directory.CreateTempSubdirectory("soldedex").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Transform_DeclaresGhostFramesAndKeepsPictureDurationAndAudio()
    {
        string output = Path.Combine(_dir, "sample_soldedex_master.mp4");
        var fractions = new List<double>();

        var stats = SoldedexEngine.Transform(Sample, output, 10, "YOUR_LICENSE_KEY", true, (_, f) => fractions.Add(f));

        byte[] input = File.ReadAllBytes(Sample), written = File.ReadAllBytes(output);
        var (inVideo, inTicks) = Track(input, "vide");
        var (outVideo, outTicks) = Track(written, "vide");
        Assert.Equal(30, inVideo.Count);
        Assert.Equal(300, outVideo.Count);
        Assert.Equal(inTicks, outTicks);
        for (int i = 0; i < outVideo.Count; i++)
            Assert.Equal(i % 10 == 0 ? inVideo[i / 10] : Array.Empty<byte>(), outVideo[i]);
        Assert.Equal(Track(input, "soun").samples, Track(written, "soun").samples);
        // The comment's meta holds a whole hdlr: 8-byte header, 24 bytes of fields and the name's terminator.
        int meta = Mp4Parser.FindBoxPath(written, new[] { "moov", "udta", "meta" }).offset!.Value;
        Assert.Equal(33u, Mp4Parser.ReadU32(written, meta + 12));

        Assert.True(stats.QualityGuardPassed);
        Assert.Equal((30, 300, 270, 10), (stats.OriginalFrames, stats.DeclaredFrames, stats.GhostFrames, stats.Multiplier));
        Assert.Equal(1.0, stats.DurationSeconds, 3);
        Assert.Equal(300.0, stats.Fps, 1);
        Assert.Equal(written.Length - input.Length, stats.SizeDelta);
        Assert.Equal(1.0, fractions[^1]);
        Assert.Equal(fractions.OrderBy(f => f), fractions);
    }

    [Fact]
    public void Transform_RefusesWhatItCannotRebuild()
    {
        string output = Path.Combine(_dir, "out.mp4");
        string text = Path.Combine(_dir, "notes.mp4");
        File.WriteAllText(text, "this is not a video");
        Assert.Throws<InvalidDataException>(() => SoldedexEngine.Transform(text, output, 10, "", true, (_, _) => { }));

        // The same file with its video handler renamed has no video track; with its sample entry
        // renamed, no H.264 video.
        Assert.Throws<InvalidDataException>(() => SoldedexEngine.Transform(Patched("vide", "xxxx"), output, 10, "", true, (_, _) => { }));
        Assert.Throws<InvalidDataException>(() => SoldedexEngine.Transform(Patched("avc1", "hev1"), output, 10, "", true, (_, _) => { }));

        Assert.Throws<ArgumentOutOfRangeException>(() => SoldedexEngine.Transform(Sample, output, 0, "", true, (_, _) => { }));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Parser_ReadsBoxSizesAndSampleTablesByTheirRules()
    {
        // A 64-bit size (size field 1) and a box that runs to the end of the data (size field 0).
        var data = new byte[16 + 8 + 8 + 12];
        BinaryPrimitives.WriteUInt32BigEndian(data, 1);
        Encoding.Latin1.GetBytes("free", 0, 4, data, 4);
        BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(8), 24);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(24), 0);
        Encoding.Latin1.GetBytes("mdat", 0, 4, data, 28);
        Assert.Equal(((int?)0, (long?)24, 16), Mp4Parser.FindBox(data, "free"));
        Assert.Equal(((int?)24, (long?)20, 8), Mp4Parser.FindBox(data, "mdat"));

        // An stsz with one size for every sample lists that size once per sample.
        var stsz = Mp4Builder.BuildBox("stsz", new byte[] { 0, 0, 0, 0, 0, 0, 0, 7, 0, 0, 0, 3 });
        Assert.Equal(new uint[] { 7, 7, 7 }, Mp4Parser.ParseStsz(stsz, 0));

        // An entry count past the end of the data is refused rather than read.
        var stts = Mp4Builder.BuildStts(new List<(uint, uint)> { (1, 512) });
        BinaryPrimitives.WriteUInt32BigEndian(stts.AsSpan(12), 1000);
        Assert.Throws<InvalidDataException>(() => Mp4Parser.ParseStts(stts, 0));
    }

    /// <summary>A copy of the sample with the first occurrence of one four-letter code in its moov replaced.</summary>
    private string Patched(string from, string to)
    {
        byte[] bytes = File.ReadAllBytes(Sample);
        int moov = Mp4Parser.FindBox(bytes, "moov").offset!.Value;
        int at = moov + bytes.AsSpan(moov).IndexOf(Encoding.Latin1.GetBytes(from));
        Encoding.Latin1.GetBytes(to, 0, 4, bytes, at);
        string path = Path.Combine(_dir, to + ".mp4");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>The samples of the file's track with that handler, and the sum of its stts deltas.</summary>
    private static (List<byte[]> samples, long ticks) Track(byte[] file, string handler)
    {
        var (moov, moovSize, _) = Mp4Parser.FindBox(file, "moov");
        var (trak, trakSize, _) = Mp4Parser.FindTrackByHandler(file, moov!.Value, (int)moovSize!.Value, Encoding.Latin1.GetBytes(handler));
        var (stbl, stblSize, _) = Mp4Parser.FindBoxPath(file, new[] { "mdia", "minf", "stbl" }, trak!.Value + 8, trak.Value + (int)trakSize!.Value);
        int start = stbl!.Value + 8, end = stbl.Value + (int)stblSize!.Value;
        var samples = SoldedexEngine.LocateSamples(file, start, end).Select(s => file[(int)s.offset..(int)(s.offset + s.size)]).ToList();
        var stts = Mp4Parser.ParseStts(file, Mp4Parser.FindBox(file, "stts", start, end).offset!.Value);
        return (samples, stts.Sum(e => (long)e.count * e.delta));
    }
}
