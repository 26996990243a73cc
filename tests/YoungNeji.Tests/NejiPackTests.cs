/*
 * Builds a small pack in memory with BinaryWriter, writes it to a temporary file and loads it with
 * NejiPack.Load. The test checks the bones, the clip and the frame values read back. Each
 * parameter of Pack breaks one thing, the magic, the version or the end of the file, and the test
 * checks that each broken pack throws InvalidDataException with its own message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace YoungNeji.Tests;

public class NejiPackTests
{
    /// <summary>A pack of one model: bones root and hand.L, no mesh, one two-frame clip whose hand.L x moves.</summary>
    static byte[] Pack(string magic = "YSP1", int version = 1, bool trailing = false)
    {
        // The one float array, holding 0 then 1, supplies hand.L's animated channel.
        var floats = new List<float[]> { new[] { 0f, 1f } };
        var s = new MemoryStream(); var w = new BinaryWriter(s, Encoding.UTF8);
        w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(version);
        w.Write(floats.Count); foreach (var f in floats) { w.Write(f.Length); w.Write(0); }
        w.Write(0);
        var words = floats.SelectMany(f => f.Select(BitConverter.SingleToUInt32Bits)).ToArray();
        // The words are written as four planes: the lowest byte of every word, then the next byte
        // of every word, and so on.
        w.Write(words.Length); for (int p = 0; p < 4; p++) foreach (var x in words) w.Write((byte)(x >> (8 * p)));
        w.Write(0);
        w.Write(1); w.Write("Neji");
        w.Write(2);
        foreach (var (name, parent) in new[] { ("root", -1), ("hand.L", 0) }) { w.Write(name); w.Write(parent); foreach (var v in new float[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1 }) w.Write(v); }
        w.Write(0);
        w.Write(1); w.Write("Walk"); w.Write(.5f); w.Write((byte)1); w.Write(2); w.Write(2);
        // Every bone and channel gets a flag byte. Only hand.L's channel 0 is flagged 1 and points
        // at array 0, which is why its p[0] reads 0 then 1. Every other channel holds a constant,
        // 1 at channel 6 and 0 elsewhere, and the test reads that 1 as q[3].
        for (int bone = 0; bone < 2; bone++) for (int ch = 0; ch < 10; ch++)
            if (bone == 1 && ch == 0) { w.Write((byte)1); w.Write(0); } else { w.Write((byte)0); w.Write(ch == 6 ? 1f : 0f); }
        // A single extra byte after an otherwise complete pack.
        if (trailing) w.Write((byte)0);
        return s.ToArray();
    }

    static Dictionary<string, ModelData> Load(byte[] bytes)
    {
        // GetTempFileName creates the file, and WriteAllBytes then replaces its contents.
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, bytes);
        return NejiPack.Load(file);
    }

    [Fact]
    public void LoadReadsAPackAndRejectsBadMagicVersionAndTrailingBytes()
    {
        var model = Load(Pack())["Neji"];
        Assert.Equal(new[] { "root", "hand.L" }, model.bones.Select(b => b.name));
        Assert.Equal(0, model.bones[1].parent);
        var clip = Assert.Single(model.clips);
        Assert.Equal(("Walk", .5f, true), (clip.name, clip.duration, clip.loop));
        Assert.Equal(new[] { 0f, 1f }, clip.frames.Select(f => f.bones[1].p[0]));
        Assert.Equal(1f, clip.frames[1].bones[0].q[3]);

        // The packs that fail throw while loading, so the checks wrap Load itself.
        Assert.Contains("bad magic", Assert.Throws<InvalidDataException>(() => Load(Pack(magic: "YSP2"))).Message);
        Assert.Contains("version 2", Assert.Throws<InvalidDataException>(() => Load(Pack(version: 2))).Message);
        Assert.Contains("trailing bytes", Assert.Throws<InvalidDataException>(() => Load(Pack(trailing: true))).Message);
    }
}
