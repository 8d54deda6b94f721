// Stand-in for the game's shader bundles under StreamingAssets/SoftRef: writes manifest_extended and
// UnityFS bundles (LZ4 block compression) holding the five terrain shaders, each a serialized
// shader object whose Direct3D 11 programs are DXBC containers with the Deep North constants.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

public static class ShaderBundles
{
    public const int PlatformD3D11 = 4;
    public const int PlatformOther = 18;
    private const string UnityVersion = "2022.3.17f1";
    private const string DefaultResources = "library/unity default resources";
    private const string SharedFile = "archive:/CAB-0d5e61b7shared/CAB-0d5e61b7shared";

    /// <summary>Shader name, asset path, bundle, render queue and the external file its one dependency lies in.</summary>
    public static readonly (string Name, string Asset, string Bundle, int Queue, string Dependency)[] Shaders =
    {
        ("Custom/Heightmap", "Assets/Shaders/Heightmap.shader", "shaders_heightmap", 2000, SharedFile),
        ("Custom/Vegetation", "Assets/Shaders/Vegetation.shader", "shaders_common", 2450, SharedFile),
        ("Custom/Piece", "Assets/Shaders/Piece.shader", "shaders_common", 2000, DefaultResources),
        ("Custom/StaticRock", "Assets/Shaders/StaticRock.shader", "shaders_common", 2000, null),
        ("Custom/Water", "Assets/Shaders/Water.shader", "shaders_water", 3000, DefaultResources),
    };

    /// <summary>The floats of the Direct3D 11 code: the Deep North constants beside others.</summary>
    public static readonly float[] CodeFloats = { 12000f, 4000f, 12010f, -4000f, 0.5f, 1f, 3990f, 250f };

    /// <summary>Writes the folder unless it is there already, so the files keep their times.</summary>
    public static void WriteIfMissing(string streamingAssets)
    {
        string softRef = Path.Combine(streamingAssets, "SoftRef");
        if (File.Exists(Path.Combine(softRef, "manifest_extended"))) return;
        Directory.CreateDirectory(Path.Combine(softRef, "Bundles"));
        var manifest = new StringBuilder("version: 2\n");
        var bundles = new List<string>();
        foreach (var shader in Shaders)
        {
            manifest.Append($"asset: {shader.Queue + shader.Name.Length:x8}\nbundle: {shader.Bundle}\npath in bundle: {shader.Asset}\n");
            if (!bundles.Contains(shader.Bundle)) bundles.Add(shader.Bundle);
        }

        foreach (string bundle in bundles)
            File.WriteAllBytes(Path.Combine(softRef, "Bundles", bundle), BuildBundle(bundle));
        File.WriteAllText(Path.Combine(softRef, "manifest_extended"), manifest.ToString());
    }

    private static byte[] BuildBundle(string bundle)
    {
        // The heightmap bundle, the template, lists the external files in another order.
        var externals = bundle == "shaders_heightmap"
            ? new List<string> { DefaultResources, SharedFile }
            : new List<string> { SharedFile, DefaultResources };
        var objects = new List<(int ClassId, long PathId, byte[] Data)>();
        var container = new List<(string Asset, long PathId)>();
        foreach (var shader in Shaders)
        {
            if (shader.Bundle != bundle) continue;
            long pathId = 1000 + shader.Name.Length * 31 + shader.Queue;
            objects.Add((48, pathId, ShaderObject(shader.Name, shader.Dependency == null ? 0 : externals.IndexOf(shader.Dependency) + 1)));
            container.Add((shader.Asset, pathId));
        }

        objects.Add((142, 1, AssetBundleObject(bundle, container)));
        var nodes = new List<(string Path, byte[] Data, uint Flags)>();
        // The shared bundle also carries a resource file ahead of its serialized file.
        if (bundle == "shaders_common") nodes.Add(("CAB-" + bundle + ".resS", new byte[300], 0));
        nodes.Add(("CAB-" + bundle, SerializedFile(objects, externals), 4));
        return UnityFs(nodes);
    }

    private static byte[] ShaderObject(string name, int dependencyFile)
    {
        var programs = new[]
        {
            new[] { Program(CodeChunk("SHEX"), 0x11), Program(CodeChunk("SHDR"), 0x22, Container(("ISGN", Floats(12000f, 1f)))) },
            new[] { Program(Floats(12000f, 4000f, -4000f), 0x33) },
        };
        // The object holds only the name, a few integers, the platform list, the offset and length
        // tables, the blob and a short suffix; a shader serialized by Unity carries its whole
        // parsed form ahead of these.
        var w = new Writer();
        w.AlignedString(name);
        w.Int(7);
        w.Int(0x5eed);
        w.Int(programs.Length);
        w.Int(PlatformD3D11);
        w.Int(PlatformOther);
        var blob = new List<byte>();
        var offsets = new List<uint[]>();
        var compressed = new List<uint[]>();
        var decompressed = new List<uint[]>();
        foreach (var platform in programs)
        {
            offsets.Add(new uint[platform.Length]);
            compressed.Add(new uint[platform.Length]);
            decompressed.Add(new uint[platform.Length]);
            for (int i = 0; i < platform.Length; i++)
            {
                // Each program is kept as one LZ4 literal run, so its bytes, DXBC tags included,
                // appear unchanged inside the object; Unity's encoder emits matches, though any
                // LZ4 decoder reads both forms.
                byte[] lz4 = Lz4Literals(platform[i]);
                offsets[^1][i] = (uint)blob.Count;
                compressed[^1][i] = (uint)lz4.Length;
                decompressed[^1][i] = (uint)platform[i].Length;
                blob.AddRange(lz4);
            }
        }

        foreach (var arrays in new[] { offsets, compressed, decompressed })
        {
            w.Int(arrays.Count);
            foreach (var array in arrays)
            {
                w.Int(array.Length);
                foreach (uint value in array) w.Int((int)value);
            }
        }

        w.Int(blob.Count);
        w.Bytes(blob.ToArray());
        w.Align(4);
        // Keywords, the dependencies (file index and path id), no textures, then the baked flag.
        w.Int(1);
        w.Int(0x41);
        w.Int(dependencyFile == 0 ? 0 : 1);
        if (dependencyFile != 0)
        {
            w.Int(dependencyFile);
            w.Long(77);
        }

        w.Int(0);
        w.Int(1);
        return w.ToArray();
    }

    /// <summary>A subprogram: a small header, then its DXBC containers.</summary>
    private static byte[] Program(byte[] body, int hash, byte[] extra = null)
    {
        var w = new Writer();
        w.Int(hash);
        w.Int(body.Length);
        w.Bytes(body);
        if (extra != null) w.Bytes(extra);
        return w.ToArray();
    }

    /// <summary>A DXBC container whose RDEF chunk holds 12000 as data, and whose code chunk holds the immediates.</summary>
    private static byte[] CodeChunk(string codeTag)
    {
        var code = new Writer();
        code.Int(0x00050050);
        code.Int(0);
        code.Int(0x05000036);
        code.Int(0x00100012);
        code.Int(0x00004001);
        code.Float(CodeFloats[0]);
        code.Int(0x07000000);
        code.Int(0x00004001);
        code.Float(CodeFloats[1]);
        code.Int(0x0a000032);
        code.Int(0x00004002);
        for (int i = 2; i < 6; i++) code.Float(CodeFloats[i]);
        code.Int(0x00004001);
        code.Float(CodeFloats[6]);
        code.Int(0x00004002);
        code.Float(CodeFloats[7]);
        code.Float(CodeFloats[0]);
        code.Float(CodeFloats[3]);
        code.Float(CodeFloats[1]);
        code.Int(0x0100003e);
        return Container(("RDEF", Floats(12000f, 4000f)), (codeTag, code.ToArray()));
    }

    private static byte[] Container(params (string Tag, byte[] Data)[] chunks)
    {
        var w = new Writer();
        w.Bytes(Encoding.ASCII.GetBytes("DXBC"));
        w.Bytes(new byte[16]);
        w.Int(1);
        int headerSize = 32 + 4 * chunks.Length;
        int size = headerSize;
        foreach (var chunk in chunks) size += 8 + chunk.Data.Length;
        w.Int(size);
        w.Int(chunks.Length);
        int offset = headerSize;
        foreach (var chunk in chunks)
        {
            w.Int(offset);
            offset += 8 + chunk.Data.Length;
        }

        foreach (var chunk in chunks)
        {
            w.Bytes(Encoding.ASCII.GetBytes(chunk.Tag));
            w.Int(chunk.Data.Length);
            w.Bytes(chunk.Data);
        }

        byte[] result = w.ToArray();
        uint[] sum = DxbcChecksum(result);
        for (int i = 0; i < 4; i++) BitConverter.GetBytes(sum[i]).CopyTo(result, 4 + 4 * i);
        return result;
    }

    /// <summary>
    /// The DXBC checksum: MD5 rounds over the bytes after the checksum, with DXBC's own padding. The
    /// bit count leads a short last block, or fills a block of its own after a long one, and the
    /// last word is (bits / 4) | 1.
    /// </summary>
    public static uint[] DxbcChecksum(byte[] container)
    {
        var state = new uint[] { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };
        int length = container.Length - 20;
        uint bits = (uint)length * 8;
        int full = length / 64 * 64;
        for (int i = 0; i < full; i += 64) Md5Block(state, container.AsSpan(20 + i, 64));
        int rest = length - full;
        var last = new byte[64];
        int start = rest < 56 ? 4 : 0;
        container.AsSpan(20 + full, rest).CopyTo(last.AsSpan(start));
        last[start + rest] = 0x80;
        if (rest >= 56)
        {
            Md5Block(state, last);
            last = new byte[64];
        }

        BitConverter.GetBytes(bits).CopyTo(last, 0);
        BitConverter.GetBytes((bits >> 2) | 1).CopyTo(last, 60);
        Md5Block(state, last);
        return state;
    }

    private static void Md5Block(uint[] state, ReadOnlySpan<byte> block)
    {
        int[] rotations = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
        uint a = state[0], b = state[1], c = state[2], d = state[3];
        for (int i = 0; i < 64; i++)
        {
            int round = i / 16;
            uint mix = round switch
            {
                0 => (b & c) | (~b & d),
                1 => (b & d) | (c & ~d),
                2 => b ^ c ^ d,
                _ => c ^ (b | ~d),
            };
            int word = round switch { 0 => i, 1 => 5 * i + 1, 2 => 3 * i + 5, _ => 7 * i } % 16;
            uint sine = (uint)(ulong)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            uint sum = a + mix + sine + BitConverter.ToUInt32(block.Slice(word * 4, 4));
            (a, d, c) = (d, c, b);
            b += BitOperations.RotateLeft(sum, rotations[round * 4 + i % 4]);
        }

        state[0] += a;
        state[1] += b;
        state[2] += c;
        state[3] += d;
    }

    /// <summary>A valid LZ4 block made of one literal run.</summary>
    private static byte[] Lz4Literals(byte[] data)
    {
        var result = new List<byte> { (byte)(Math.Min(data.Length, 15) << 4) };
        if (data.Length >= 15)
        {
            int rest = data.Length - 15;
            for (; rest >= 255; rest -= 255) result.Add(255);
            result.Add((byte)rest);
        }

        result.AddRange(data);
        return result.ToArray();
    }

    private static byte[] Floats(params float[] values)
    {
        var w = new Writer();
        foreach (float value in values) w.Float(value);
        return w.ToArray();
    }

    private static byte[] AssetBundleObject(string name, List<(string Asset, long PathId)> container)
    {
        var w = new Writer();
        w.AlignedString(name);
        w.Int(container.Count);
        foreach (var entry in container)
        {
            w.Int(0);
            w.Long(entry.PathId);
        }

        w.Int(container.Count);
        for (int i = 0; i < container.Count; i++)
        {
            w.AlignedString(container[i].Asset);
            w.Int(i);
            w.Int(1);
            w.Int(0);
            w.Long(container[i].PathId);
        }

        w.Int(0);
        return w.ToArray();
    }

    /// <summary>A version 22 serialized file; the objects are stored in the order given, 8-byte aligned.</summary>
    private static byte[] SerializedFile(List<(int ClassId, long PathId, byte[] Data)> objects, List<string> externals)
    {
        var types = new List<int>();
        foreach (var obj in objects)
            if (!types.Contains(obj.ClassId)) types.Add(obj.ClassId);
        var meta = new Writer();
        meta.CString(UnityVersion);
        meta.Int(19);
        meta.Byte(1);
        meta.Int(types.Count);
        foreach (int classId in types)
        {
            meta.Int(classId);
            // The stripped flag, script index and 16-byte type hash are all zero here, where Unity
            // writes the hash computed for the class.
            meta.Bytes(new byte[3 + 16]);
            // A type tree of one node, no strings and no dependencies.
            meta.Int(1);
            meta.Int(0);
            meta.Bytes(new byte[32]);
            meta.Int(0);
        }

        meta.Int(objects.Count);
        long dataPosition = 0;
        var starts = new List<long>();
        foreach (var obj in objects)
        {
            starts.Add(dataPosition);
            dataPosition = (dataPosition + obj.Data.Length + 7) & ~7L;
        }

        for (int i = 0; i < objects.Count; i++)
        {
            // Table entries are aligned to 4 from the file's start, which is 48 bytes before the metadata.
            while ((48 + meta.Length) % 4 != 0) meta.Byte(0);
            meta.Long(objects[i].PathId);
            meta.Long(starts[i]);
            meta.Int(objects[i].Data.Length);
            meta.Int(types.IndexOf(objects[i].ClassId));
        }

        meta.Int(0);
        meta.Int(externals.Count);
        foreach (string external in externals)
        {
            meta.CString("");
            meta.Bytes(new byte[20]);
            meta.CString(external);
        }

        meta.Int(0);
        meta.CString("");
        long dataOffset = (48 + meta.Length + 15) & ~15L;
        var file = new byte[dataOffset + dataPosition];
        var header = new Writer();
        header.Bytes(new byte[8]);
        header.BigEndian(22, 4);
        header.Bytes(new byte[8]);
        header.BigEndian(meta.Length, 4);
        header.BigEndian(file.Length, 8);
        header.BigEndian(dataOffset, 8);
        header.Bytes(new byte[8]);
        header.ToArray().CopyTo(file, 0);
        meta.ToArray().CopyTo(file, 48);
        for (int i = 0; i < objects.Count; i++) objects[i].Data.CopyTo(file, dataOffset + starts[i]);
        return file;
    }

    /// <summary>A UnityFS bundle of the nodes' data in 4 KiB LZ4 blocks, the block info LZ4 compressed too.</summary>
    private static byte[] UnityFs(List<(string Path, byte[] Data, uint Flags)> nodes)
    {
        var data = new List<byte>();
        var info = new Writer();
        info.Bytes(new byte[16]);
        var blocks = new List<byte[]>();
        foreach (var node in nodes) data.AddRange(node.Data);
        for (int start = 0; start < data.Count; start += 4096)
            blocks.Add(data.GetRange(start, Math.Min(4096, data.Count - start)).ToArray());
        info.BigEndian(blocks.Count, 4);
        var compressedBlocks = new Writer();
        foreach (byte[] block in blocks)
        {
            // The blocks are bare literal runs even though their flags mark them LZ4HC; a decoder
            // accepts this, but Unity's compressor would make them smaller.
            byte[] lz4 = Lz4Literals(block);
            info.BigEndian(block.Length, 4);
            info.BigEndian(lz4.Length, 4);
            info.BigEndian(3, 2);
            compressedBlocks.Bytes(lz4);
        }

        info.BigEndian(nodes.Count, 4);
        long offset = 0;
        foreach (var node in nodes)
        {
            info.BigEndian(offset, 8);
            info.BigEndian(node.Data.Length, 8);
            info.BigEndian(node.Flags, 4);
            info.CString(node.Path);
            offset += node.Data.Length;
        }

        byte[] infoBytes = info.ToArray();
        byte[] infoLz4 = Lz4Literals(infoBytes);
        var file = new Writer();
        file.CString("UnityFS");
        file.BigEndian(8, 4);
        file.CString("5.x.x");
        file.CString(UnityVersion);
        int totalPosition = file.Length;
        file.BigEndian(0, 8);
        file.BigEndian(infoLz4.Length, 4);
        file.BigEndian(infoBytes.Length, 4);
        // LZ4HC block info, blocks and directory together, padding before the blocks.
        file.BigEndian(0x243, 4);
        file.Align(16);
        file.Bytes(infoLz4);
        file.Align(16);
        file.Bytes(compressedBlocks.ToArray());
        byte[] result = file.ToArray();
        for (int i = 0; i < 8; i++) result[totalPosition + i] = (byte)((long)result.Length >> (56 - 8 * i));
        return result;
    }

    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();
        public int Length => (int)_stream.Length;
        public void Byte(byte value) => _stream.WriteByte(value);
        public void Bytes(byte[] value) => _stream.Write(value);
        public void Int(int value) => Bytes(BitConverter.GetBytes(value));
        public void Long(long value) => Bytes(BitConverter.GetBytes(value));
        public void Float(float value) => Bytes(BitConverter.GetBytes(value));
        public void CString(string value) => Bytes(Encoding.UTF8.GetBytes(value + "\0"));

        public void AlignedString(string value)
        {
            Int(Encoding.UTF8.GetByteCount(value));
            Bytes(Encoding.UTF8.GetBytes(value));
            Align(4);
        }

        public void Align(int size)
        {
            while (Length % size != 0) Byte(0);
        }

        public void BigEndian(long value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) Byte((byte)(value >> (8 * i)));
        }

        public byte[] ToArray() => _stream.ToArray();
    }
}
