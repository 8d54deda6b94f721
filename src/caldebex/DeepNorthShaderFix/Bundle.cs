/*
 * Reads a UnityFS asset bundle, lets one object of its serialized file be replaced, and writes the
 * bundle back as a single uncompressed block. BundleReader parses the big-endian header, the block
 * table and the node list, then decompresses blocks on demand; BundleFile.Read pulls all
 * uncompressed data into memory. SerializedFile.Parse reads the object table from that data,
 * FindContainerPathId maps an asset path to a pathId through the AssetBundle object, and
 * ReplaceObject splices in new bytes and patches offsets and sizes. BundleFile.Write emits a
 * layout BundleReader can read back. Lz4 provides block decoding and a matching encoder, and Md5
 * provides a single-block transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace caldebex.DeepNorthShaderFix;

/// <summary>
/// Runs one MD5 block transform over 16 message words and adds the result into a four-word state in
/// place. Padding, the length suffix and the initial state are left to the caller.
/// </summary>
internal static class Md5
{
    /// <summary>
    /// Left-rotation amount for each of the 64 steps, with four values repeated through each
    /// 16-step round.
    /// </summary>
    private static readonly int[] Shifts =
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21,
    };

    private static readonly uint[] Constants = CreateConstants();

    private static uint[] CreateConstants()
    {
        var constants = new uint[64];
        for (var i = 0; i < 64; i++)
        {
            // Each constant is the integer part of |sin(i+1)| scaled by 2^32, computed once when
            // the type loads.
            constants[i] = (uint)(Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0));
        }

        return constants;
    }

    public static void Transform(uint[] state, uint[] m)
    {
        var a = state[0];
        var b = state[1];
        var c = state[2];
        var d = state[3];

        // The round function and the message word depend on which 16-step quarter i falls in. For
        // example, i = 17 uses word (5*17+1) & 15 = 6, i = 33 uses (3*33+5) & 15 = 8, and i = 50
        // uses (7*50) & 15 = 14.
        for (var i = 0; i < 64; i++)
        {
            uint f;
            int word;
            if (i < 16)
            {
                f = (b & c) | (~b & d);
                word = i;
            }
            else if (i < 32)
            {
                f = (d & b) | (~d & c);
                word = (5 * i + 1) & 15;
            }
            else if (i < 48)
            {
                f = b ^ c ^ d;
                word = (3 * i + 5) & 15;
            }
            else
            {
                f = c ^ (b | ~d);
                word = (7 * i) & 15;
            }

            // Registers rotate each step: b gains the left-rotated sum, c and d take the old b and
            // c, and a takes the old d.
            var old = d;
            d = c;
            c = b;
            var sum = a + f + Constants[i] + m[word];
            b += (sum << Shifts[i]) | (sum >> (32 - Shifts[i]));
            a = old;
        }

        // Adding instead of replacing lets consecutive blocks chain through the same state array;
        // uint addition wraps modulo 2^32.
        state[0] += a;
        state[1] += b;
        state[2] += c;
        state[3] += d;
    }
}

/// <summary>
/// One row of the object table. ByteStart is relative to the file's DataOffset, and EntryPos is
/// where the row itself begins, so ReplaceObject can patch it in place.
/// </summary>
internal sealed class SerializedObject
{
    public long PathId;
    public long ByteStart;
    public uint ByteSize;
    public int TypeIndex;
    public int ClassId;
    public int EntryPos;
}

/// <summary>The serialized file inside a UnityFS bundle: header fields, the type list, the object table
/// and the external references.</summary>
internal sealed class SerializedFile
{
    public uint Version;
    public long DataOffset;
    public List<SerializedObject> Objects = new();
    public List<string> Externals = new();

    /// <summary>
    /// Fixed header bytes that come before the metadata.
    /// </summary>
    public const int HeaderSize = 48;

    /// <summary>
    /// The metadata ends at the header size plus the big-endian 32-bit value stored at offset 20.
    /// </summary>
    public static int MetadataEnd(byte[] header)
    {
        var p = 20;
        return HeaderSize + (int)BundleReader.ReadUInt32BE(header, ref p);
    }

    private const int MinVersion = 22;
    public const int ShaderClassId = 48;
    public const int AssetBundleClassId = 142;
    private const int MonoBehaviourClassId = 114;

    /// <summary>
    /// Reads the header, then walks the metadata strictly in order, skipping type and script data
    /// it does not keep; each skip must match the layout or every later read lands wrong. Versions
    /// below MinVersion and big-endian files throw.
    /// </summary>
    public static SerializedFile Parse(byte[] b)
    {
        var file = new SerializedFile();
        var p = 8;
        file.Version = BundleReader.ReadUInt32BE(b, ref p);
        if (file.Version < MinVersion)
        {
            throw new InvalidDataException($"Unsupported serialized file version {file.Version}");
        }

        var bigEndian = b[16] != 0;
        if (bigEndian)
        {
            throw new InvalidDataException("Big endian serialized file is not supported");
        }

        p = 32;
        file.DataOffset = BundleReader.ReadInt64BE(b, ref p);
        p = HeaderSize;
        // Skips a null-terminated string and 4 bytes, then reads the flag that says whether types
        // carry a type tree.
        BundleReader.ReadString(b, ref p);
        p += 4;
        var hasTypeTree = b[p++] != 0;
        var typeCount = ReadInt32(b, ref p);
        var typeClassIds = new int[typeCount];
        for (var i = 0; i < typeCount; i++)
        {
            typeClassIds[i] = ReadInt32(b, ref p);
            p += 3;
            if (typeClassIds[i] == MonoBehaviourClassId)
            {
                p += 16;
            }

            p += 16;
            if (hasTypeTree)
            {
                var nodes = ReadInt32(b, ref p);
                var stringBytes = ReadInt32(b, ref p);
                p += nodes * 32 + stringBytes;
                var deps = ReadInt32(b, ref p);
                p += deps * 4;
            }
        }

        var count = ReadInt32(b, ref p);
        for (var i = 0; i < count; i++)
        {
            // Table rows start on 4-byte boundaries measured from the start of b.
            p = Align4(p);
            var obj = new SerializedObject { EntryPos = p };
            obj.PathId = ReadInt64(b, ref p);
            obj.ByteStart = ReadInt64(b, ref p);
            obj.ByteSize = (uint)ReadInt32(b, ref p);
            obj.TypeIndex = ReadInt32(b, ref p);
            // A type index outside the parsed type list throws, so ClassId always comes from a
            // parsed type.
            if (obj.TypeIndex < 0 || obj.TypeIndex >= typeCount)
            {
                throw new InvalidDataException("Invalid object type index");
            }

            obj.ClassId = typeClassIds[obj.TypeIndex];
            file.Objects.Add(obj);
        }

        // Script references are skipped: 4 bytes, align to 4, then 8 bytes each.
        var scriptRefs = ReadInt32(b, ref p);
        for (var i = 0; i < scriptRefs; i++)
        {
            p += 4;
            p = Align4(p);
            p += 8;
        }

        var externals = ReadInt32(b, ref p);
        // Only the second string of each external is kept; the first string and the 20 bytes after
        // it are skipped.
        for (var i = 0; i < externals; i++)
        {
            BundleReader.ReadString(b, ref p);
            p += 20;
            file.Externals.Add(BundleReader.ReadString(b, ref p));
        }

        return file;
    }

    /// <summary>
    /// Exactly one object of the class must exist; both none and several throw.
    /// </summary>
    public SerializedObject GetSingle(int classId)
    {
        SerializedObject found = null;
        foreach (var o in Objects)
        {
            if (o.ClassId == classId)
            {
                if (found != null)
                {
                    throw new InvalidDataException($"More than one object of class {classId}");
                }

                found = o;
            }
        }

        return found ?? throw new InvalidDataException($"No object of class {classId}");
    }

    /// <summary>
    /// Linear search that returns the first object with that pathId and throws when there is none.
    /// </summary>
    public SerializedObject GetByPathId(long pathId)
    {
        foreach (var o in Objects)
        {
            if (o.PathId == pathId)
            {
                return o;
            }
        }

        throw new InvalidDataException($"Object {pathId} not found");
    }

    /// <summary>Looks up the pathId that the AssetBundle object's container maps to the given asset path.</summary>
    public static long FindContainerPathId(byte[] assetBundle, string assetPath)
    {
        // assetBundle holds the object's own bytes: its name, then a preload array of 12-byte
        // entries skipped whole, then container entries of key, 8 skipped bytes, an int index and
        // a long pathId.
        var p = 0;
        ReadAlignedString(assetBundle, ref p);
        var preloads = ReadInt32(assetBundle, ref p);
        p += preloads * 12;
        var containers = ReadInt32(assetBundle, ref p);
        for (var i = 0; i < containers; i++)
        {
            var key = ReadAlignedString(assetBundle, ref p);
            p += 8;
            var index = ReadInt32(assetBundle, ref p);
            var pathId = ReadInt64(assetBundle, ref p);
            // Keys compare case-insensitively, and only entries with index 0 count. The first
            // match wins, and no match throws.
            if (index == 0 && string.Equals(key, assetPath, StringComparison.OrdinalIgnoreCase))
            {
                return pathId;
            }
        }

        throw new InvalidDataException($"{assetPath} not found in the bundle container");
    }

    /// <summary>Rebuild the serialized file with one object replaced. Shifts all data after the object and
    /// updates the object table entries and the size fields of the header.</summary>
    public static byte[] ReplaceObject(byte[] original, SerializedFile file, SerializedObject target, byte[] newObject)
    {
        // Absolute positions of the old object within the serialized file.
        var fileDataStart = file.DataOffset + target.ByteStart;
        var fileDataEnd = fileDataStart + target.ByteSize;
        var delta = newObject.Length - target.ByteSize;
        // Keep stream positions aligned for the next object in the data area.
        var padding = (delta + 7) & ~7L;

        // padding rounds delta up to a multiple of 8 and is how far everything after the object
        // moves. Replacing 100 bytes with 105 gives delta 5 and padding 8, so later data moves 8
        // bytes and the 3 bytes after the new object stay zero from the fresh array.
        var result = new byte[original.Length + padding];
        Buffer.BlockCopy(original, 0, result, 0, (int)fileDataStart);
        Buffer.BlockCopy(newObject, 0, result, (int)fileDataStart, newObject.Length);
        Buffer.BlockCopy(original, (int)fileDataEnd, result, (int)(fileDataEnd + padding), (int)(original.Length - fileDataEnd));

        // Rows are patched in result, not in file.Objects. The target's size field at +16 gets the
        // real new length, and each object stored after the target has its ByteStart at +8 moved
        // by padding. The SerializedFile keeps its old values, so parse the result again before
        // any further replacement.
        foreach (var o in file.Objects)
        {
            if (o == target)
            {
                WriteInt32(result, o.EntryPos + 16, newObject.Length);
            }
            else if (o.ByteStart > target.ByteStart)
            {
                WriteInt64(result, o.EntryPos + 8, o.ByteStart + padding);
            }
        }

        // The 64-bit big-endian value at offset 24, and the 32-bit value at offset 4 when it is
        // non-zero, both grow by padding. The value at offset 20 and DataOffset stay as they are,
        // since only the data area changes size.
        var p = 24;
        var dataSize = BundleReader.ReadInt64BE(original, ref p);
        WriteInt64BE(result, 24, dataSize + padding);
        p = 4;
        var metadataEnd = BundleReader.ReadUInt32BE(original, ref p);
        if (metadataEnd != 0)
        {
            WriteUInt32BE(result, 4, (uint)(metadataEnd + padding));
        }

        return result;
    }

    /// <summary>
    /// Reads a length-prefixed UTF-8 string, with the position padded to a 4-byte boundary
    /// afterwards.
    /// </summary>
    private static string ReadAlignedString(byte[] b, ref int pos)
    {
        var len = ReadInt32(b, ref pos);
        var s = Encoding.UTF8.GetString(b, pos, len);
        pos = Align4(pos + len);
        return s;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 13 becomes 16, and 16 stays 16.
    /// </summary>
    private static int Align4(int pos) => (pos + 3) & ~3;

    private static int ReadInt32(byte[] b, ref int pos)
    {
        var v = BitConverter.ToInt32(b, pos);
        pos += 4;
        return v;
    }

    private static long ReadInt64(byte[] b, ref int pos)
    {
        var v = BitConverter.ToInt64(b, pos);
        pos += 8;
        return v;
    }

    private static void WriteInt32(byte[] b, int pos, int v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, pos, 4);
    private static void WriteInt64(byte[] b, int pos, long v) => Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, pos, 8);

    /// <summary>
    /// Writes the most significant byte first, matching the big-endian readers in BundleReader.
    /// </summary>
    private static void WriteUInt32BE(byte[] b, int pos, uint v)
    {
        for (var i = 0; i < 4; i++)
        {
            b[pos + i] = (byte)(v >> (24 - 8 * i));
        }
    }

    private static void WriteInt64BE(byte[] b, int pos, long v)
    {
        for (var i = 0; i < 8; i++)
        {
            b[pos + i] = (byte)(v >> (56 - 8 * i));
        }
    }
}

/// <summary>
/// One file inside the bundle. Offset and Size refer to the uncompressed data spanning all blocks,
/// and flag bit 4 marks a serialized file.
/// </summary>
internal sealed class BundleNode
{
    public long Offset;
    public long Size;
    public uint Flags;
    public string Path = "";
}

/// <summary>Reads a UnityFS bundle; the block info and the blocks can be LZ4 compressed, as the flags say.</summary>
internal sealed class BundleReader : IDisposable
{
    /// <summary>
    /// The low six flag bits give the compression type of the block info; the same mask is applied
    /// to each block's own flags.
    /// </summary>
    private const uint CompressionMask = 0x3F;
    private const uint BlocksInfoAtEnd = 0x80;
    private const uint BlockInfoPaddingAtStart = 0x200;
    private const uint SerializedFileFlag = 4;

    private readonly Stream _stream;
    private readonly long[] _compressedOffsets;
    private readonly long[] _uncompressedOffsets;
    private readonly uint[] _compressedSizes;
    private readonly uint[] _uncompressedSizes;
    private readonly ushort[] _blockFlags;
    /// <summary>
    /// Index of the last decompressed block, or -1 until a block is read. Repeated reads within
    /// that block reuse _cachedData.
    /// </summary>
    private int _cachedBlock = -1;
    private byte[] _cachedData = Array.Empty<byte>();

    public uint Version { get; }
    public string UnityVersion { get; }
    public string UnityRevision { get; }
    public uint Flags { get; }
    public List<BundleNode> Nodes { get; } = new();
    public long TotalSize { get; }

    /// <summary>
    /// The header is parsed from at most this many leading bytes, so its strings must fit within
    /// them.
    /// </summary>
    private const int HeaderReadSize = 256;

    /// <summary>
    /// Parses the header, block table and node list eagerly; block data is only decompressed later,
    /// when Read asks for it.
    /// </summary>
    public BundleReader(Stream stream)
    {
        _stream = stream;
        var head = ReadAt(0, (int)Math.Min(HeaderReadSize, stream.Length));
        var p = 0;
        var signature = ReadString(head, ref p);
        if (signature != "UnityFS")
        {
            throw new InvalidDataException("Not a UnityFS bundle: " + signature);
        }

        Version = ReadUInt32BE(head, ref p);
        UnityVersion = ReadString(head, ref p);
        UnityRevision = ReadString(head, ref p);
        // Skips the 64-bit total file size.
        ReadInt64BE(head, ref p);
        var compressedInfoSize = (int)ReadUInt32BE(head, ref p);
        var uncompressedInfoSize = (int)ReadUInt32BE(head, ref p);
        Flags = ReadUInt32BE(head, ref p);
        // From version 7 on, the header is padded to a 16-byte boundary.
        if (Version >= 7)
        {
            p = Align16(p);
        }

        // With BlocksInfoAtEnd, the info fills the last compressedInfoSize bytes of the stream and
        // the blocks follow the header. Otherwise the info follows the header and the blocks
        // follow the info.
        var infoStart = (Flags & BlocksInfoAtEnd) != 0 ? stream.Length - compressedInfoSize : p;
        var infoData = Decompress(ReadAt(infoStart, compressedInfoSize), uncompressedInfoSize, Flags & CompressionMask);
        var pos = (Flags & BlocksInfoAtEnd) != 0 ? p : infoStart + compressedInfoSize;
        // Rounds the block start up to 16; for example, 100 becomes 112.
        if ((Flags & BlockInfoPaddingAtStart) != 0)
        {
            pos = (pos + 15) & ~(long)15;
        }

        // The first 16 bytes of the info are skipped before the block count.
        var q = 16;
        var blockCount = (int)ReadUInt32BE(infoData, ref q);
        _compressedOffsets = new long[blockCount];
        _uncompressedOffsets = new long[blockCount];
        _compressedSizes = new uint[blockCount];
        _uncompressedSizes = new uint[blockCount];
        _blockFlags = new ushort[blockCount];
        long co = pos, uo = 0;
        // Offsets are running sums. With two blocks of 131072 uncompressed bytes, block 1 starts
        // at 131072 in the data and at pos plus block 0's compressed size in the stream.
        for (var i = 0; i < blockCount; i++)
        {
            _uncompressedSizes[i] = ReadUInt32BE(infoData, ref q);
            _compressedSizes[i] = ReadUInt32BE(infoData, ref q);
            _blockFlags[i] = ReadUInt16BE(infoData, ref q);
            _compressedOffsets[i] = co;
            _uncompressedOffsets[i] = uo;
            co += _compressedSizes[i];
            uo += _uncompressedSizes[i];
        }

        TotalSize = uo;

        var nodeCount = (int)ReadUInt32BE(infoData, ref q);
        for (var i = 0; i < nodeCount; i++)
        {
            Nodes.Add(new BundleNode
            {
                Offset = ReadInt64BE(infoData, ref q),
                Size = ReadInt64BE(infoData, ref q),
                Flags = ReadUInt32BE(infoData, ref q),
                Path = ReadString(infoData, ref q),
            });
        }
    }

    /// <summary>
    /// Returns the first node with the serialized-file bit and throws when no node has it.
    /// </summary>
    public BundleNode GetSerializedNode()
    {
        foreach (var node in Nodes)
        {
            if ((node.Flags & SerializedFileFlag) != 0)
            {
                return node;
            }
        }

        throw new InvalidDataException("Bundle has no serialized file");
    }

    /// <summary>
    /// offset and length refer to uncompressed data, and a range may span blocks. With 131072-byte
    /// blocks, offset 131070 and length 5 copy 2 bytes from the end of block 0 and 3 from the start
    /// of block 1.
    /// </summary>
    public byte[] Read(long offset, int length)
    {
        if (offset < 0 || offset + length > TotalSize)
        {
            throw new InvalidDataException("Bundle read out of range");
        }

        var result = new byte[length];
        var block = FindBlock(offset);
        var written = 0;
        while (written < length)
        {
            var data = GetBlock(block);
            var blockStart = _uncompressedOffsets[block];
            var inBlock = (int)(offset + written - blockStart);
            var take = Math.Min(data.Length - inBlock, length - written);
            Buffer.BlockCopy(data, inBlock, result, written, take);
            written += take;
            block++;
        }

        return result;
    }

    private int FindBlock(long offset)
    {
        // Last block whose start is at or before offset.
        int lo = 0, hi = _uncompressedOffsets.Length - 1;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving when hi is lo + 1, so the loop ends.
            var mid = (lo + hi + 1) / 2;
            if (_uncompressedOffsets[mid] <= offset)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return lo;
    }

    /// <summary>
    /// Only one block is cached, and the returned array is shared; Read copies out of it and never
    /// changes it.
    /// </summary>
    private byte[] GetBlock(int index)
    {
        if (index == _cachedBlock)
        {
            return _cachedData;
        }

        var data = ReadAt(_compressedOffsets[index], (int)_compressedSizes[index]);
        _cachedData = Decompress(data, (int)_uncompressedSizes[index], _blockFlags[index] & CompressionMask);
        _cachedBlock = index;
        return _cachedData;
    }

    /// <summary>
    /// Moves the shared stream position. Stream.Read may return fewer bytes than asked, so it
    /// loops, and a zero read before length is reached throws EndOfStreamException.
    /// </summary>
    private byte[] ReadAt(long position, int length)
    {
        var buffer = new byte[length];
        _stream.Position = position;
        var total = 0;
        while (total < length)
        {
            var n = _stream.Read(buffer, total, length - total);
            if (n <= 0)
            {
                throw new EndOfStreamException();
            }

            total += n;
        }

        return buffer;
    }

    /// <summary>
    /// Type 0 returns the input array itself. Types 2 and 3 both decode as LZ4 blocks and must
    /// produce exactly uncompressedSize bytes. Any other type throws.
    /// </summary>
    private static byte[] Decompress(byte[] src, int uncompressedSize, uint compression)
    {
        switch (compression)
        {
            case 0:
                return src;
            case 2:
            case 3:
                var dst = new byte[uncompressedSize];
                var written = Lz4.Decompress(src, 0, src.Length, dst, 0, uncompressedSize);
                if (written != uncompressedSize)
                {
                    throw new InvalidDataException("LZ4 size mismatch");
                }

                return dst;
            default:
                throw new InvalidDataException("Unsupported bundle compression " + compression);
        }
    }

    private static int Align16(int pos) => (pos + 15) & ~15;

    /// <summary>
    /// Reads UTF-8 up to the zero byte and leaves pos just past it. A missing terminator runs off
    /// the array and throws IndexOutOfRangeException.
    /// </summary>
    internal static string ReadString(byte[] b, ref int pos)
    {
        var start = pos;
        while (b[pos] != 0)
        {
            pos++;
        }

        var s = Encoding.UTF8.GetString(b, start, pos - start);
        pos++;
        return s;
    }

    internal static uint ReadUInt32BE(byte[] b, ref int pos)
    {
        var v = ((uint)b[pos] << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3];
        pos += 4;
        return v;
    }

    private static ushort ReadUInt16BE(byte[] b, ref int pos)
    {
        var v = (ushort)((b[pos] << 8) | b[pos + 1]);
        pos += 2;
        return v;
    }

    /// <summary>
    /// Shifts each byte in from the right, so the first byte ends up most significant.
    /// </summary>
    internal static long ReadInt64BE(byte[] b, ref int pos)
    {
        long v = 0;
        for (var i = 0; i < 8; i++)
        {
            v = (v << 8) | b[pos + i];
        }

        pos += 8;
        return v;
    }

    /// <summary>
    /// Disposing the reader also disposes the stream it was given.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

/// <summary>A whole bundle in memory; Write rebuilds header and block table and stores the data
/// uncompressed in a single block.</summary>
internal sealed class BundleFile
{
    private const uint CompressionMask = 0x3F;
    private const uint BlocksInfoAtEnd = 0x80;
    private const uint BlocksAndDirectoryCombined = 0x40;
    private const uint BlockInfoPaddingAtStart = 0x200;

    public uint Version;
    public uint Flags;
    public string UnityVersion = "";
    public string UnityRevision = "";
    public List<BundleNode> Nodes = new();
    public byte[] Data = Array.Empty<byte>();

    /// <summary>
    /// Decompresses all blocks into Data in one read. The node objects are shared with the reader,
    /// so changing a node here also changes it there.
    /// </summary>
    public static BundleFile Read(BundleReader reader)
    {
        var file = new BundleFile
        {
            Version = reader.Version,
            UnityVersion = reader.UnityVersion,
            UnityRevision = reader.UnityRevision,
            Flags = reader.Flags,
            Data = reader.Read(0, (int)reader.TotalSize),
        };
        file.Nodes.AddRange(reader.Nodes);
        return file;
    }

    /// <summary>
    /// Nodes are written as they stand, so if Data changes size, their Offset and Size must already
    /// match the new data.
    /// </summary>
    public byte[] Write()
    {
        // Clears the compression bits and BlocksInfoAtEnd and sets 0x40, since the output puts the
        // block info right after the header with one uncompressed block. Other flags, such as
        // BlockInfoPaddingAtStart, are kept.
        var targetFlags = (Flags & ~(CompressionMask | BlocksInfoAtEnd)) | BlocksAndDirectoryCombined;

        var info = new List<byte>();
        // Sixteen zero bytes fill the place where BundleReader skips the first 16 bytes of the
        // info.
        info.AddRange(new byte[16]);
        // One block whose compressed and uncompressed sizes are both Data.Length, with block flags
        // 0 so BundleReader returns it undecoded.
        WriteUInt32BE(info, 1);
        WriteUInt32BE(info, (uint)Data.Length);
        WriteUInt32BE(info, (uint)Data.Length);
        WriteUInt16BE(info, 0);
        WriteUInt32BE(info, (uint)Nodes.Count);
        foreach (var node in Nodes)
        {
            WriteInt64BE(info, node.Offset);
            WriteInt64BE(info, node.Size);
            WriteUInt32BE(info, node.Flags);
            WriteString(info, node.Path);
        }

        var header = new List<byte>();
        WriteString(header, "UnityFS");
        WriteUInt32BE(header, Version);
        WriteString(header, UnityVersion);
        WriteString(header, UnityRevision);
        // The total size is unknown until the layout is built, so 8 zero bytes are reserved here
        // and filled in at the end.
        var sizePosition = header.Count;
        WriteInt64BE(header, 0);
        // The info is stored uncompressed, so both of its sizes are equal.
        WriteUInt32BE(header, (uint)info.Count);
        WriteUInt32BE(header, (uint)info.Count);
        WriteUInt32BE(header, targetFlags);
        // Applies the same 16-byte alignment rules BundleReader uses, so the info and the data
        // land where it looks for them.
        if (Version >= 7)
        {
            Pad16(header);
        }

        header.AddRange(info);
        if ((targetFlags & BlockInfoPaddingAtStart) != 0)
        {
            Pad16(header);
        }

        var total = (long)header.Count + Data.Length;
        var result = new byte[total];
        header.CopyTo(result);
        // Writes the total of header plus data, big-endian, into the reserved slot.
        for (var i = 0; i < 8; i++)
        {
            result[sizePosition + i] = (byte)(total >> (56 - 8 * i));
        }

        Buffer.BlockCopy(Data, 0, result, header.Count, Data.Length);
        return result;
    }

    /// <summary>
    /// Appends zeros until the length is a multiple of 16; for example, 37 bytes grows to 48.
    /// </summary>
    private static void Pad16(List<byte> list)
    {
        while ((list.Count & 15) != 0)
        {
            list.Add(0);
        }
    }

    private static void WriteString(List<byte> list, string s)
    {
        list.AddRange(Encoding.UTF8.GetBytes(s));
        list.Add(0);
    }

    private static void WriteUInt32BE(List<byte> list, uint v)
    {
        list.Add((byte)(v >> 24));
        list.Add((byte)(v >> 16));
        list.Add((byte)(v >> 8));
        list.Add((byte)v);
    }

    private static void WriteUInt16BE(List<byte> list, ushort v)
    {
        list.Add((byte)(v >> 8));
        list.Add((byte)v);
    }

    private static void WriteInt64BE(List<byte> list, long v)
    {
        for (var i = 0; i < 8; i++)
        {
            list.Add((byte)(v >> (56 - 8 * i)));
        }
    }
}

/// <summary>Plain LZ4 block compression and decompression.</summary>
internal static class Lz4
{
    /// <summary>
    /// Shortest match a sequence can encode; stored match lengths are counted from this value.
    /// </summary>
    private const int MinMatch = 4;
    private const int HashBits = 16;
    /// <summary>
    /// Offsets are stored in two bytes, so a match can reach back at most 65535 bytes.
    /// </summary>
    private const int MaxOffset = 65535;
    /// <summary>
    /// No match starts within the last 12 bytes, and none runs into the last 5, which stay
    /// literals.
    /// </summary>
    private const int LastLiterals = 5;
    private const int MatchSearchLimit = 12;

    /// <summary>
    /// Greedy single-pass compressor. The 4 bytes at each position are hashed into a table of
    /// last-seen positions, a hit is confirmed by comparing the bytes, and the match is then
    /// extended forward. Bytes between matches become the literals of the next sequence.
    /// </summary>
    public static byte[] Encode(byte[] data)
    {
        var size = data.Length;
        // Sized for input that does not compress: all literals, one extra length byte per 255 of
        // them, and 16 bytes of slack.
        var output = new byte[size + size / 255 + 16];
        var table = new int[1 << HashBits];
        // -1 marks an empty slot.
        for (var i = 0; i < table.Length; i++)
        {
            table[i] = -1;
        }

        var o = 0;
        var anchor = 0;
        var ip = 0;
        var limit = size - MatchSearchLimit;
        while (ip < limit)
        {
            var v = BitConverter.ToUInt32(data, ip);
            // Multiplicative hash whose top 16 bits pick a slot. Different words can share a slot,
            // which the byte compare below catches.
            var h = (int)((v * 2654435761u) >> (32 - HashBits));
            var candidate = table[h];
            table[h] = ip;
            // On no earlier position, one too far back to encode, or a collision, it advances one
            // byte. Positions skipped over by an accepted match are never entered in the table.
            if (candidate < 0 || ip - candidate > MaxOffset || BitConverter.ToUInt32(data, candidate) != v)
            {
                ip++;
                continue;
            }

            var length = MinMatch;
            // Stops a match 5 bytes before the end. Since ip < size - 12, maxLength is at least 8.
            var maxLength = size - LastLiterals - ip;
            while (length < maxLength && data[candidate + length] == data[ip + length])
            {
                length++;
            }

            o = WriteSequence(output, o, data, anchor, ip - anchor, ip - candidate, length);
            ip += length;
            anchor = ip;
        }

        // Whatever follows the last match is emitted as a final literal run; that is all of the
        // input when size is 12 or less. Empty input encodes to the single byte 0.
        return Finish(output, o, data, anchor, size - anchor);
    }

    /// <summary>
    /// The token's high nibble holds the literal length and its low nibble the match length minus
    /// 4, each capped at 15 with the rest in extension bytes. For example, 20 literals and a
    /// 19-byte match give token 0xFF, literal extension byte 5, the two offset bytes low first, and
    /// match extension byte 0.
    /// </summary>
    private static int WriteSequence(byte[] output, int o, byte[] data, int literalStart, int literalLength,
        int offset, int matchLength)
    {
        var token = o++;
        var mlCode = matchLength - MinMatch;
        var nibble = (Math.Min(literalLength, 15) << 4) | Math.Min(mlCode, 15);
        output[token] = (byte)nibble;
        o = WriteLength(output, o, literalLength);
        Buffer.BlockCopy(data, literalStart, output, o, literalLength);
        o += literalLength;
        output[o++] = (byte)offset;
        output[o++] = (byte)(offset >> 8);
        return WriteLength(output, o, mlCode);
    }

    private static byte[] Finish(byte[] output, int o, byte[] data, int literalStart, int literalLength)
    {
        // The final sequence has literals only: its low nibble is 0 and no offset follows, which
        // is where Decompress stops.
        output[o++] = (byte)(Math.Min(literalLength, 15) << 4);
        o = WriteLength(output, o, literalLength);
        Buffer.BlockCopy(data, literalStart, output, o, literalLength);
        o += literalLength;
        var result = new byte[o];
        Buffer.BlockCopy(output, 0, result, 0, o);
        return result;
    }

    /// <summary>
    /// A value of 15 or more is stored as 15 in the nibble plus bytes that sum to the rest. A value
    /// of 15 writes a single 0, and 300 writes 0xFF then 30, since 15 + 255 + 30 = 300.
    /// </summary>
    private static int WriteLength(byte[] output, int o, int length)
    {
        if (length < 15)
        {
            return o;
        }

        length -= 15;
        while (length >= 255)
        {
            output[o++] = 0xFF;
            length -= 255;
        }

        output[o++] = (byte)length;
        return o;
    }

    /// <summary>LZ4 block decompression. Returns the number of bytes written.</summary>
    public static int Decompress(byte[] src, int srcOffset, int srcLength, byte[] dst, int dstOffset, int dstLength)
    {
        // Reads sequences until the input is used up. Each literal run and match is checked
        // against both buffers before copying, and an out-of-range one throws
        // InvalidDataException.
        var ip = srcOffset;
        var iend = srcOffset + srcLength;
        var op = dstOffset;
        var oend = dstOffset + dstLength;
        while (ip < iend)
        {
            var token = src[ip++];
            var literalLength = token >> 4;
            if (literalLength == 15)
            {
                int b;
                do
                {
                    b = src[ip++];
                    literalLength += b;
                } while (b == 255);
            }

            if (ip + literalLength > iend || op + literalLength > oend)
            {
                throw new InvalidDataException("LZ4 literal out of range");
            }

            Buffer.BlockCopy(src, ip, dst, op, literalLength);
            ip += literalLength;
            op += literalLength;
            // Input that ends right after literals is the last sequence, which has no offset or
            // match.
            if (ip >= iend)
            {
                break;
            }

            var offset = src[ip] | (src[ip + 1] << 8);
            ip += 2;
            var matchLength = token & 0xF;
            if (matchLength == 15)
            {
                int b;
                do
                {
                    b = src[ip++];
                    matchLength += b;
                } while (b == 255);
            }

            matchLength += MinMatch;
            // Rejects offset 0, a match that reaches before dstOffset, and a match that would run
            // past oend.
            var match = op - offset;
            if (offset == 0 || match < dstOffset || op + matchLength > oend)
            {
                throw new InvalidDataException("LZ4 match out of range");
            }

            // Copying byte by byte lets a match overlap its own output: offset 1 with length 10
            // repeats the previous byte ten times.
            for (var i = 0; i < matchLength; i++)
            {
                dst[op++] = dst[match++];
            }
        }

        // BundleReader.Decompress compares this count with the size it expects.
        return op - dstOffset;
    }
}
