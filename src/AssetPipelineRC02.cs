/*
 * Reads a packed model file into models keyed by name, each with bones, meshes and animation
 * clips. After checking a four-byte magic and version 1, Load reads tables of per-array lengths
 * and strides, then two byte-planed word blocks that ReadPlanes reassembles and Undelta restores
 * in place. The words become a float pool and an int pool. Meshes clone pooled arrays by index,
 * and clip tracks copy pool values into per-frame poses. Bytes left over after the last model
 * throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
namespace YoungNeji {
public static class NejiPack {
    public static Dictionary<string, ModelData> Load(string file) {
        byte[] bytes = File.ReadAllBytes(file);
        using (var r = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8)) {
            if (r.ReadByte() != 'Y' || r.ReadByte() != 'S' || r.ReadByte() != 'P' || r.ReadByte() != '1') throw new InvalidDataException("NejiModels.bin: bad magic");
            int version = r.ReadInt32(); if (version != 1) throw new InvalidDataException("NejiModels.bin: version " + version);
            // Each head pair gives one pooled array's element count and its delta stride.
            ReadHeads(r, out int[] vl, out int[] vs);
            ReadHeads(r, out int[] il, out int[] isd);
            uint[] vp = ReadPlanes(r), ip = ReadPlanes(r);
            var pool = new float[vl.Length][];
            int o = 0;
            // Arrays lie back to back, so o advances by each length; undelta works on the raw uint
            // bits before BlockCopy reinterprets them as floats.
            for (int i = 0; i < vl.Length; i++) { Undelta(vp, o, vl[i], vs[i]); var a = new float[vl[i]]; Buffer.BlockCopy(vp, o*4, a, 0, vl[i]*4); pool[i] = a; o += vl[i]; }
            var ipool = new int[il.Length][]; o = 0;
            for (int i = 0; i < il.Length; i++) { Undelta(ip, o, il[i], isd[i]); var a = new int[il[i]]; Buffer.BlockCopy(ip, o*4, a, 0, il[i]*4); ipool[i] = a; o += il[i]; }
            var map = new Dictionary<string, ModelData>();
            int models = r.ReadInt32();
            for (int m = 0; m < models; m++) {
                string key = r.ReadString();
                var data = new ModelData();
                data.bones = new BoneData[r.ReadInt32()];
                for (int i = 0; i < data.bones.Length; i++) { var b = new BoneData { name = r.ReadString(), parent = r.ReadInt32() }; b.rest = new PoseData { p = Floats(r,3), q = Floats(r,4), s = Floats(r,3) }; data.bones[i] = b; }
                data.meshes = new MeshData[r.ReadInt32()];
                // A nonzero flag byte means a texture name follows; each stream is a pool index,
                // and a negative index leaves that field null.
                for (int i = 0; i < data.meshes.Length; i++) { var s = new MeshData { name = r.ReadString() }; if (r.ReadByte() != 0) s.texture = r.ReadString(); s.color = Floats(r, r.ReadInt32()); s.v = CopyF(pool, r.ReadInt32()); s.n = CopyF(pool, r.ReadInt32()); s.uv = CopyF(pool, r.ReadInt32()); s.bw = CopyF(pool, r.ReadInt32()); s.bi = CopyI(ipool, r.ReadInt32()); s.tri = CopyI(ipool, r.ReadInt32()); data.meshes[i] = s; }
                data.clips = new ClipData[r.ReadInt32()];
                for (int i = 0; i < data.clips.Length; i++) {
                    var c = new ClipData { name = r.ReadString(), duration = r.ReadSingle(), loop = r.ReadByte() != 0 };
                    int count = r.ReadInt32(), boneCount = r.ReadInt32(); c.frames = new FrameData[count];
                    for (int f = 0; f < count; f++) { var fr = new FrameData { bones = new PoseData[boneCount] }; for (int j = 0; j < boneCount; j++) fr.bones[j] = new PoseData { p = new float[3], q = new float[4], s = new float[3] }; c.frames[f] = fr; }
                    // Each bone has ten channels: 0–2 are position, 3–6 rotation and 7–9 scale, so
                    // channel 5 writes q[2]. Mode 0 stores one constant for all frames; any other
                    // mode names a float pool array whose length must equal the frame count.
                    for (int bone = 0; bone < boneCount; bone++) for (int ch = 0; ch < 10; ch++) {
                        byte mode = r.ReadByte(); float constant = 0; float[] values = null;
                        if (mode == 0) constant = r.ReadSingle(); else { values = pool[r.ReadInt32()]; if (values.Length != count) throw new InvalidDataException("NejiModels.bin: track length " + c.name); }
                        for (int f = 0; f < count; f++) { var p = c.frames[f].bones[bone]; float value = values != null ? values[f] : constant; if (ch < 3) p.p[ch] = value; else if (ch < 7) p.q[ch - 3] = value; else p.s[ch - 7] = value; }
                    }
                    data.clips[i] = c;
                }
                map[key] = data;
            }
            if (r.BaseStream.Position != bytes.Length) throw new InvalidDataException("NejiModels.bin: trailing bytes");
            return map;
        }
    }
    static void ReadHeads(BinaryReader r, out int[] len, out int[] stride) { int n = r.ReadInt32(); len = new int[n]; stride = new int[n]; for (int i = 0; i < n; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); } }
    /// <summary>
    /// Plane 0 holds every word's low byte and plane 3 every high byte, so word i takes b[i],
    /// b[n+i], b[2n+i] and b[3n+i]. A short read throws instead of yielding a partial array.
    /// </summary>
    static uint[] ReadPlanes(BinaryReader r) { int n = r.ReadInt32(), bytes = n * 4; byte[] b = r.ReadBytes(bytes); if (b.Length != bytes) throw new EndOfStreamException("NejiModels.bin"); var w = new uint[n]; for (int i = 0; i < n; i++) w[i] = b[i] | ((uint)b[n+i] << 8) | ((uint)b[2*n+i] << 16) | ((uint)b[3*n+i] << 24); return w; }
    /// <summary>
    /// Strided running sum within one segment: stride 1 turns 5, 2, 3 into 5, 7, 10, and stride 3
    /// restores interleaved triples per component. Uint addition wraps, and a stride of zero or
    /// less leaves the segment as stored.
    /// </summary>
    static void Undelta(uint[] w, int start, int length, int stride) { if (stride <= 0) return; for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride]; }
    static float[] Floats(BinaryReader r, int n) { var a = new float[n]; for (int i = 0; i < n; i++) a[i] = r.ReadSingle(); return a; }
    /// <summary>
    /// Clones, so meshes that point at the same pool entry do not share arrays.
    /// </summary>
    static float[] CopyF(float[][] pool, int index) => index < 0 ? null : (float[])pool[index].Clone();
    static int[] CopyI(int[][] pool, int index) => index < 0 ? null : (int[])pool[index].Clone();
}
public static class PalmsTimelineRC02 {
    /// <summary>
    /// Six cumulative end times; skin 1 gets the first set and any other value gets the second.
    /// </summary>
    public static float[] Ends(uint skin) => skin == 1
        ? new[] { 0.5234154f, 1.126818f, 1.736821f, 2.486633f, 3.548204f, 5.49333f }
        : new[] { 0.5851601f, 1.244148f, 1.856585f, 2.675318f, 3.507912f, 5.48727f };
    public static float End(uint skin) => Ends(skin)[5];
}
/// <summary>
/// Builds twelve tapering lines in a ring around the local z axis on Start, then fades their wide
/// ends over about a third of a second.
/// </summary>
public class FinalStreaksRC02 : MonoBehaviour {
    public Material material;
    private LineRenderer[] lines = new LineRenderer[12];
    private float born;
    private void Start() {
        born = Time.time;
        for (int i = 0; i < lines.Length; i++) {
            var streakObject = new GameObject("Directional pressure streak"); streakObject.transform.SetParent(transform, false);
            var line = streakObject.AddComponent<LineRenderer>(); lines[i] = line; line.sharedMaterial = material; line.useWorldSpace = false; line.positionCount = 7;
            line.startWidth = .18f; line.endWidth = .015f;
            float angle = i * Mathf.PI * 2f / lines.Length;
            for (int j = 0; j < 7; j++) {
                // Radius widens from .4 along the streak, and the shape repeats every third
                // streak; for example, i = 2 at j = 6 gives radius 1.37 and z 5.4.
                float t = j / 6f, radius = .4f + t * (.65f + (i % 3) * .16f);
                line.SetPosition(j, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, t * (4.4f + (i % 3) * .5f)));
            }
        }
    }
    private void Update() {
        float age = Time.time - born;
        for (int i = 0; i < lines.Length; i++) {
            var line = lines[i]; if (!line) continue;
            // Start alpha falls linearly from .8 to 0 at .32 s; at age .16 it is .4.
            line.startColor = new Color(.70f, .95f, 1f, Mathf.Clamp01(1f - age / .32f) * .8f);
            line.endColor = new Color(.35f, .72f, 1f, 0f);
        }
    }
}
}
